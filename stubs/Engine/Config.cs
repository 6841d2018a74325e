// Stand-in for the game engine's API, namespace Vintagestory.API.Config: only the members the mod calls; the host (stubs/Host) gives them their behaviour.
namespace Vintagestory.API.Config
{
	public static partial class Lang
	{
		public static string CurrentLocale { get; set; }
		public static string Get(string key, params object[] args) => throw new NotImplementedException();
		public static string GetL(string langcode, string key, params object[] args) => throw new NotImplementedException();
		public static bool HasTranslation(string key, bool findWildcarded, bool logErrors) => throw new NotImplementedException();
	}

	public static partial class RuntimeEnv
	{
		public static float GUIScale { get; set; }
	}

}
