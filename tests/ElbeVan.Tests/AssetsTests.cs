/*
 * Data check of assets/ against the mod's source: every class the code registers is used by some
 * asset, and every lang key the code names literally is in the lang file of its domain.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace ElbeVan.Tests;

/// <summary>
/// Reads the mod folder straight from disk: asset JSON through System.Text.Json and the src C#
/// files as plain text for regex scans, so the check never loads the host or the mod.
/// </summary>
public class AssetsTests
{
    /// <summary>
    /// Asset JSON may hold comments and trailing commas; without these options JsonDocument.Parse
    /// throws on such files and the test fails before checking anything.
    /// </summary>
    static readonly JsonDocumentOptions Opts = new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };

    /// <summary>
    /// Collects the JSON files under assets/&lt;domain&gt;/&lt;sub&gt; for every domain folder;
    /// domains without that subfolder are dropped by the Directory.Exists filter, and only files
    /// directly in it are read, not nested folders.
    /// </summary>
    static IEnumerable<JsonElement> Docs(string root, string sub) =>
        Directory.GetDirectories(Path.Combine(root, "assets")).Select(dom => Path.Combine(dom, sub)).Where(Directory.Exists)
            .SelectMany(dir => Directory.GetFiles(dir, "*.json"))
            .SelectMany(f =>
            {
                var e = JsonDocument.Parse(File.ReadAllText(f), Opts).RootElement;
                // A root array contributes each element as its own type document; any other root
                // counts as a single document.
                return e.ValueKind == JsonValueKind.Array ? e.EnumerateArray().ToArray() : new[] { e };
            });

    /// <summary>
    /// Gives null when the property is missing or is not a string, so absent fields land as null in
    /// the sets built from it instead of throwing.
    /// </summary>
    static string Str(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>Item and block codes with their variant groups expanded, domain-qualified.</summary>
    static IEnumerable<string> Codes(string root) =>
        Directory.GetDirectories(Path.Combine(root, "assets")).SelectMany(dom => new[] { "itemtypes", "blocktypes" }
            .Select(s => Path.Combine(dom, s)).Where(Directory.Exists).SelectMany(dir => Directory.GetFiles(dir, "*.json"))
            .SelectMany(f =>
            {
                var e = JsonDocument.Parse(File.ReadAllText(f), Opts).RootElement;
                var codes = new List<string> { Str(e, "code") };
                // Each variant group multiplies the list: every code so far gets each of the
                // group's states appended after "-", in group order. For code "c" with groups
                // ["a","b"] then ["x"], the list becomes c-a, c-b, then c-a-x, c-b-x.
                if (e.TryGetProperty("variantgroups", out var groups))
                    foreach (var g in groups.EnumerateArray())
                        codes = codes.SelectMany(c => g.GetProperty("states").EnumerateArray().Select(s => c + "-" + s.GetString())).ToList();
                // Each code is prefixed with its domain folder's name, e.g. "lhinsignia:c-a-x", to
                // match the literal keys scanned from the source.
                return codes.Select(c => Path.GetFileName(dom) + ":" + c);
            }));

    [Fact]
    public void AssetsUseEveryRegisteredClassAndHoldEveryLangKeyTheCodeNames()
    {
        string root = HostTests.ModFolder();
        // Keyed by bare file name, so the board scan below can pick files by name; two source
        // files of the same name in different folders would make ToDictionary throw.
        var src = Directory.GetFiles(Path.Combine(root, "src"), "*.cs", SearchOption.AllDirectories)
            .ToDictionary(f => Path.GetFileName(f), File.ReadAllText);
        string all = string.Join("\n", src.Values);
        // Captures the string literal passed first to Register<kind>Class(. Because "Class(" must
        // follow the kind directly, "Block" does not also match RegisterBlockEntityClass or
        // RegisterBlockBehaviorClass.
        IEnumerable<string> Registered(string kind) =>
            Regex.Matches(all, "Register" + kind + @"Class\(""([^""]+)""").Select(m => m.Groups[1].Value).Distinct();

        var types = Docs(root, "itemtypes").Concat(Docs(root, "blocktypes")).ToList();
        var classes = types.Select(t => Str(t, "class")).ToHashSet();
        var entityClasses = types.Select(t => Str(t, "entityClass")).ToHashSet();
        var blockBehaviors = types.Where(t => t.TryGetProperty("behaviors", out _))
            .SelectMany(t => t.GetProperty("behaviors").EnumerateArray().Select(b => Str(b, "name"))).ToHashSet();
        // Entity behaviours are not declared in item or block types, so they are looked up in
        // patch files as each patch's value.code; GetProperty throws on a patch without a value.
        var entityBehaviors = Docs(root, "patches").Select(p => Str(p.GetProperty("value"), "code")).ToHashSet();

        var missing = Registered("Item").Concat(Registered("Block")).Where(c => !classes.Contains(c))
            .Concat(Registered("BlockEntity").Where(c => !entityClasses.Contains(c)))
            .Concat(Registered("BlockBehavior").Where(c => !blockBehaviors.Contains(c)))
            .Concat(Registered("EntityBehavior").Where(c => !entityBehaviors.Contains(c)));
        Assert.Empty(missing);

        // Bare keys of a domain's en.json get "<domain>:" in front, while keys already holding ':'
        // are kept unchanged.
        var lang = Directory.GetDirectories(Path.Combine(root, "assets"))
            .Where(d => File.Exists(Path.Combine(d, "lang", "en.json")))
            .SelectMany(d => JsonDocument.Parse(File.ReadAllText(Path.Combine(d, "lang", "en.json")), Opts).RootElement
                .EnumerateObject().Select(p => p.Name.Contains(':') ? p.Name : Path.GetFileName(d) + ":" + p.Name))
            .ToHashSet();
        // Literal strings that are item or block codes look like keys, so these codes are dropped
        // from the key list below.
        var codes = Codes(root).ToHashSet();

        // Keys named with their domain, and bare keys of the lhinsignia families passed to the
        // helpers that add the domain; prefixes (ending in '-') and item codes are not keys.
        var keys = Regex.Matches(all, @"""((?:lhinsignia|lhcoins|elbevan|lhcore):[a-z0-9-]*[a-z0-9])""").Select(m => m.Groups[1].Value)
            .Concat(Regex.Matches(all, @"""((?:bind|tug|lead|loot|hood|sap|shackles|shacklekey|restrained|seal|sealmark|witness|evid|punish|brand|board|cage|acc|heldhelp)-[a-z0-9-]*[a-z0-9])""")
                .Select(m => "lhinsignia:" + m.Groups[1].Value))
            .Where(k => !codes.Contains(k)).ToList();
        // Keys named by the assets: the horn's chat messages, and the board keys every board's msg prefix gets.
        keys.AddRange(types.Where(t => t.TryGetProperty("attributes", out var a) && a.TryGetProperty("signals", out _))
            .SelectMany(t => t.GetProperty("attributes").GetProperty("signals").EnumerateObject().Select(s => Str(s.Value, "message")))
            .Where(k => k != null));
        // Every string passed second to a Say(x, "key") call in these two files, plus
        // "term-title", is a board key; each one becomes "lhinsignia:<msg>-<key>" for every type
        // with attributes.lhboard. For msg "m" and Say(p, "locked") the expected key is
        // "lhinsignia:m-locked".
        var boardKeys = Regex.Matches(src["BlockPillory.cs"] + src["LHPillorySystem.cs"], @"Say\([\w.]+, ""([a-z-]+)""")
            .Select(m => m.Groups[1].Value).Append("term-title");
        foreach (var t in types)
            if (t.TryGetProperty("attributes", out var a) && a.TryGetProperty("lhboard", out var b))
                keys.AddRange(boardKeys.Select(k => "lhinsignia:" + Str(b, "msg") + "-" + k));

        // Distinct, so a key named in several places is reported only once.
        var absent = keys.Distinct().Where(k => !lang.Contains(k)).ToList();
        Assert.Empty(absent);
    }
}
