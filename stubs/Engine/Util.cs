// Stand-in for the game engine's API, namespace Vintagestory.API.Util: only the members the mod calls; the host (stubs/Host) gives them their behaviour.
namespace Vintagestory.API.Util
{
	public static partial class ArrayExtensions
	{
		/// <summary>A new array: the array's elements (none for null) followed by the values.</summary>
		public static T[] Append<T>(this T[] array, params T[] value) => (array ?? Array.Empty<T>()).Concat(value ?? Array.Empty<T>()).ToArray();
	}

	/// <summary>protobuf-net serialization of message and save data.</summary>
	public static partial class SerializerUtil
	{
		public static T Deserialize<T>(byte[] data)
		{
			using var ms = new MemoryStream(data ?? Array.Empty<byte>());
			return ProtoBuf.Serializer.Deserialize<T>(ms);
		}
		/// <summary>Serializes by the value's runtime type, so a value typed as object serializes too.</summary>
		public static byte[] Serialize<T>(T data)
		{
			using var ms = new MemoryStream();
			ProtoBuf.Meta.RuntimeTypeModel.Default.Serialize(ms, data);
			return ms.ToArray();
		}
	}

}
