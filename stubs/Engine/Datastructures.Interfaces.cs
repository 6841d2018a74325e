// Stand-in for the game engine's API (its interfaces), namespace Vintagestory.API.Datastructures: only the members the mod calls; the host (stubs/Host) gives them their behaviour.
namespace Vintagestory.API.Datastructures
{
	public interface IAttribute
	{
	}

	public interface ITreeAttribute : IAttribute
	{
		bool GetBool(string key, bool defaultValue = default);
		byte[] GetBytes(string key, byte[] defaultValue = default);
		double GetDouble(string key, double defaultValue);
		float GetFloat(string key, float defaultValue);
		int GetInt(string key, int defaultValue);
		ItemStack GetItemstack(string key, ItemStack defaultValue = default);
		long GetLong(string key, long defaultValue = default);
		string GetString(string key, string defaultValue = default);
		ITreeAttribute GetTreeAttribute(string key);
		bool HasAttribute(string key);
		void RemoveAttribute(string key);
		void SetBool(string key, bool value);
		void SetFloat(string key, float value);
		void SetInt(string key, int value);
		void SetItemstack(string key, ItemStack itemstack);
		void SetLong(string key, long value);
		void SetString(string key, string value);
		IAttribute this[string key] { get; set; }
	}
}
