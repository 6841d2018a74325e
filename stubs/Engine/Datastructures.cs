// Stand-in for the game engine's API, namespace Vintagestory.API.Datastructures: only the members the mod calls; the host (stubs/Host) gives them their behaviour.
namespace Vintagestory.API.Datastructures
{
	public partial class BoolRef
	{
		public bool value { get; set; }
	}

	public partial class JsonObject
	{
		public JsonObject[] AsArray() => throw new NotImplementedException();
		public T[] AsArray<T>(T[] defaultValue, string defaultDomain) => throw new NotImplementedException();
		public bool AsBool(bool defaultValue) => throw new NotImplementedException();
		public double AsDouble(double defaultValue) => throw new NotImplementedException();
		public float AsFloat(float defaultValue) => throw new NotImplementedException();
		public int AsInt(int defaultValue) => throw new NotImplementedException();
		public string AsString(string defaultValue = default) => throw new NotImplementedException();
		public bool Exists { get; set; }
		public JsonObject this[string key] { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
	}

	public partial class TreeAttribute : ITreeAttribute
	{
		public bool GetBool(string key, bool defaultValue = default) => throw new NotImplementedException();
		public byte[] GetBytes(string key, byte[] defaultValue = default) => throw new NotImplementedException();
		public ItemStack GetItemstack(string key, ItemStack defaultValue = default) => throw new NotImplementedException();
		public double GetDouble(string key, double defaultValue) => throw new NotImplementedException();
		public float GetFloat(string key, float defaultValue = default) => throw new NotImplementedException();
		public int GetInt(string key, int defaultValue = default) => throw new NotImplementedException();
		public long GetLong(string key, long defaultValue = default) => throw new NotImplementedException();
		public string GetString(string key, string defaultValue = default) => throw new NotImplementedException();
		public ITreeAttribute GetTreeAttribute(string key) => throw new NotImplementedException();
		public bool HasAttribute(string key) => throw new NotImplementedException();
		public void MarkPathDirty(string path) => throw new NotImplementedException();
		public void RemoveAttribute(string key) => throw new NotImplementedException();
		public void SetBool(string key, bool value) => throw new NotImplementedException();
		public void SetBytes(string key, byte[] value) => throw new NotImplementedException();
		public void SetDouble(string key, double value) => throw new NotImplementedException();
		public void SetFloat(string key, float value) => throw new NotImplementedException();
		public void SetInt(string key, int value) => throw new NotImplementedException();
		public void SetItemstack(string key, ItemStack itemstack) => throw new NotImplementedException();
		public void SetLong(string key, long value) => throw new NotImplementedException();
		public void SetString(string key, string value) => throw new NotImplementedException();
		public IAttribute this[string key] { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
	}

}
