// Stand-in for the game engine's API, namespace Vintagestory.API.Config: translations per language (filled by the host from the lang files) and the runtime settings the mod reads.
namespace Vintagestory.API.Config
{
	/// <summary>Translations: language code -> "domain:key" -> text; <see cref="CurrentLocale"/> is the language of the side the host is running.</summary>
	public static partial class Lang
	{
		internal static readonly Dictionary<string, Dictionary<string, string>> ByLanguage = new();

		public static string CurrentLocale { get; set; } = "en";

		public static string Get(string key, params object[] args) => GetL(CurrentLocale, key, args);

		/// <summary>The text of the key in that language, else in English, else the key itself; args fill {0}, {1} ...</summary>
		public static string GetL(string langcode, string key, params object[] args)
		{
			if (key == null) return null;
			string text = Find(langcode ?? "en", key) ?? Find("en", key) ?? key;
			if (args == null || args.Length == 0) return text;
			try { return string.Format(text, args); }
			catch (FormatException) { return text; }
		}

		public static bool HasTranslation(string key, bool findWildcarded, bool logErrors) => Find(CurrentLocale ?? "en", key) != null || Find("en", key) != null;

		/// <summary>A key without a domain is looked up as given, then in the game domain, then in any domain.</summary>
		static string Find(string lang, string key)
		{
			if (!ByLanguage.TryGetValue(lang, out var dict)) return null;
			if (dict.TryGetValue(key, out string text)) return text;
			if (key.Contains(':')) return null;
			if (dict.TryGetValue("game:" + key, out text)) return text;
			foreach (var kv in dict)
				if (kv.Key.EndsWith(":" + key, StringComparison.Ordinal)) return kv.Value;
			return null;
		}

		/// <summary>Adds one lang file's entries for a domain; keys that already name a domain keep it.</summary>
		internal static void Load(string lang, string domain, IEnumerable<KeyValuePair<string, string>> entries)
		{
			if (!ByLanguage.TryGetValue(lang, out var dict)) ByLanguage[lang] = dict = new Dictionary<string, string>();
			foreach (var kv in entries) dict[kv.Key.Contains(':') ? kv.Key : domain + ":" + kv.Key] = kv.Value;
		}
	}

	public static partial class RuntimeEnv
	{
		public static float GUIScale { get; set; } = 1f;
	}

}
