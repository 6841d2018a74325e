// Stand-in for the game engine's host: reads a mod folder's assets (item and block types with variant groups, entity patches, lang files) and builds each side's items and blocks from them.
using Newtonsoft.Json.Linq;

namespace GameHost
{
	/// <summary>One type file (item, block) after its variant groups are expanded: one entry per variant.</summary>
	public class HostVariant
	{
		public string Domain;
		public string Code;
		public Dictionary<string, string> Variant = new();
		/// <summary>The type's JSON with every "xxxByType" resolved for this variant.</summary>
		public JObject Json;
	}

	/// <summary>The asset files of the mod folder, parsed once and shared by all sides.</summary>
	public class HostAssets
	{
		static readonly JsonLoadSettings LoadSettings = new() { CommentHandling = CommentHandling.Ignore };
		public List<HostVariant> ItemTypes { get; } = new();
		public List<HostVariant> BlockTypes { get; } = new();
		/// <summary>Patch operations by target file ("domain:path"), in load order.</summary>
		public List<(string File, JObject Op)> Patches { get; } = new();

		static JToken Parse(string file) => JToken.Parse(File.ReadAllText(file), LoadSettings);

		/// <summary>Reads assets/&lt;domain&gt;/{itemtypes,blocktypes,patches,lang} under the mod folder; lang entries go to <see cref="Lang"/>.</summary>
		public static HostAssets Read(string modFolder, ILogger logger)
		{
			var a = new HostAssets();
			string root = System.IO.Path.Combine(modFolder, "assets");
			if (!Directory.Exists(root)) return a;
			foreach (string domainDir in Directory.GetDirectories(root).OrderBy(d => d, StringComparer.Ordinal))
			{
				string domain = System.IO.Path.GetFileName(domainDir);
				foreach (var (file, json) in Files(domainDir, "itemtypes", logger)) a.ItemTypes.AddRange(Expand(domain, (JObject)json));
				foreach (var (file, json) in Files(domainDir, "blocktypes", logger)) a.BlockTypes.AddRange(Expand(domain, (JObject)json));
				foreach (var (file, json) in Files(domainDir, "patches", logger))
					foreach (JObject op in json is JArray arr ? arr.OfType<JObject>() : new[] { (JObject)json })
						a.Patches.Add((((string)op["file"] ?? "").Contains(':') ? (string)op["file"] : "game:" + (string)op["file"], op));
				foreach (var (file, json) in Files(domainDir, "lang", logger))
					Lang.Load(System.IO.Path.GetFileNameWithoutExtension(file), domain, ((JObject)json).Properties().Select(p => new KeyValuePair<string, string>(p.Name, (string)p.Value)));
			}
			return a;
		}

		static IEnumerable<(string, JToken)> Files(string domainDir, string category, ILogger logger)
		{
			string dir = System.IO.Path.Combine(domainDir, category);
			if (!Directory.Exists(dir)) yield break;
			foreach (string file in Directory.GetFiles(dir, "*.json", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
			{
				JToken json = null;
				try { json = Parse(file); }
				catch (Exception e) { logger.Error("Asset {0} unreadable: {1}", file, e.Message); }
				if (json != null) yield return (file, json);
			}
		}

		/// <summary>One entry per combination of the variant groups' states, in the game's order (first group outermost), filtered by allowedVariants / skipVariants.</summary>
		internal static IEnumerable<HostVariant> Expand(string domain, JObject type)
		{
			string baseCode = (string)type["code"];
			var combos = new List<(string Code, Dictionary<string, string> Variant)> { (baseCode, new Dictionary<string, string>()) };
			foreach (JObject group in (type["variantgroups"] as JArray ?? new JArray()).OfType<JObject>())
			{
				string groupCode = (string)group["code"];
				var states = (group["states"] as JArray ?? new JArray()).Select(s => (string)s).ToList();
				combos = combos.SelectMany(c => states.Select(s => (c.Code + "-" + s, new Dictionary<string, string>(c.Variant) { [groupCode] = s }))).ToList();
			}
			var allowed = (type["allowedVariants"] as JArray)?.Select(t => (string)t).ToList();
			var skip = (type["skipVariants"] as JArray)?.Select(t => (string)t).ToList();
			foreach (var (code, variant) in combos)
			{
				if (allowed != null && !allowed.Any(w => WildcardMatch(w, code, domain))) continue;
				if (skip != null && skip.Any(w => WildcardMatch(w, code, domain))) continue;
				var json = (JObject)Resolve(type.DeepClone(), code, domain, variant);
				yield return new HostVariant { Domain = domain, Code = code, Variant = variant, Json = json };
			}
		}

		/// <summary>Resolves "xxxByType" (first matching wildcard key wins) and "{group}" placeholders, at every level.</summary>
		static JToken Resolve(JToken token, string code, string domain, Dictionary<string, string> variant)
		{
			if (token is JObject obj)
			{
				foreach (var prop in obj.Properties().ToList())
				{
					if (prop.Name.EndsWith("ByType", StringComparison.Ordinal) && prop.Value is JObject byType)
					{
						prop.Remove();
						var hit = byType.Properties().FirstOrDefault(p => WildcardMatch(p.Name, code, domain));
						if (hit != null) obj[prop.Name.Substring(0, prop.Name.Length - 6)] = Resolve(hit.Value.DeepClone(), code, domain, variant);
					}
					else prop.Value = Resolve(prop.Value, code, domain, variant);
				}
				return obj;
			}
			if (token is JArray arr) { for (int i = 0; i < arr.Count; i++) arr[i] = Resolve(arr[i], code, domain, variant); return arr; }
			if (token.Type == JTokenType.String)
			{
				string s = (string)token;
				foreach (var kv in variant) s = s.Replace("{" + kv.Key + "}", kv.Value);
				return new JValue(s);
			}
			return token;
		}

		/// <summary>The game's wildcard match: "*" matches anything, "@" starts a regex; a pattern without a domain matches the code's path.</summary>
		internal static bool WildcardMatch(string pattern, string code, string domain)
		{
			if (pattern.Contains(':'))
			{
				int i = pattern.IndexOf(':');
				if (pattern.Substring(0, i) != domain) return false;
				pattern = pattern.Substring(i + 1);
			}
			if (pattern.StartsWith("@")) return System.Text.RegularExpressions.Regex.IsMatch(code, "^(" + pattern.Substring(1) + ")$");
			string regex = "^" + string.Join(".*", pattern.Split('*').Select(System.Text.RegularExpressions.Regex.Escape)) + "$";
			return System.Text.RegularExpressions.Regex.IsMatch(code, regex, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
		}

		/// <summary>Applies the patches aimed at one file to its JSON: add (with "-" appending to an array), addmerge, replace, remove.</summary>
		internal void ApplyPatches(string file, JObject json, ILogger logger)
		{
			foreach (var (target, op) in Patches.Where(p => p.File == file))
			{
				try
				{
					string[] path = ((string)op["path"]).Trim('/').Split('/');
					JToken parent = json;
					for (int i = 0; i < path.Length - 1; i++)
					{
						JToken next = parent is JArray pa ? pa[int.Parse(path[i])] : parent[path[i]];
						if (next == null) { next = new JObject(); ((JObject)parent)[path[i]] = next; }
						parent = next;
					}
					string last = path[^1];
					string kind = ((string)op["op"] ?? "add").ToLowerInvariant();
					JToken value = op["value"]?.DeepClone();
					if (parent is JArray arr)
					{
						if (kind == "remove") arr.RemoveAt(int.Parse(last));
						else if (last == "-") arr.Add(value);
						else if (kind == "replace") arr[int.Parse(last)] = value;
						else arr.Insert(int.Parse(last), value);
					}
					else if (kind == "remove") ((JObject)parent).Remove(last);
					else if (kind == "addmerge" && parent[last] is JArray existing && value is JArray more) foreach (var v in more) existing.Add(v);
					else ((JObject)parent)[last] = value;
				}
				catch (Exception e) { logger.Error("Patch {0} on {1} failed: {2}", op["path"], file, e.Message); }
			}
		}
	}
}
