// Stand-in for the game engine's API, namespace Vintagestory.API.Util: only the members the mod calls; the host (stubs/Host) gives them their behaviour.
namespace Vintagestory.API.Util
{
	public static partial class ArrayExtensions
	{
		public static T[] Append<T>(this T[] array, params T[] value) => throw new NotImplementedException();
	}

	public static partial class SerializerUtil
	{
		public static T Deserialize<T>(byte[] data) => throw new NotImplementedException();
		public static byte[] Serialize<T>(T data) => throw new NotImplementedException();
	}

}
