/*
 * Content of one wanted poster and the ways it moves: as a tree attribute under TreeKey on an item
 * stack or block entity, and as a WantedSetPacket over the network. Portrait parts are kept as a
 * dictionary but stored and sent as one sorted string through EncodeParts and DecodeParts.
 * Sanitize brings lengths, bounties, coin codes and yaw into range. Amount and CoinName build
 * reward text, preferring lhcoins translations over this mod's fallback keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProtoBuf;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;

namespace ElbeVan.Wanted;

/// <summary>Содержание постера «Разыскивается»: кого ищут и за что. Один и тот же
/// набор ложится и на бумагу в руке, и на стену: в предмет оно пишется атрибутом
/// и живёт со стэком.</summary>
public class WantedData
{
    /// <summary>Имя атрибута с данными постера.</summary>
    public const string TreeKey = "lhwanted";
    /// <summary>Допустимые коды монет.</summary>
    public static readonly string[] Coins = { "gold", "silver", "copper" };
    /// <summary>
    /// Length limits in characters; Clip cuts to these, and MaxReward bounds each bounty.
    /// </summary>
    public const int MaxName = 40;
    public const int MaxCrime = 140;
    public const int MaxBy = 60;
    public const int MaxReward = 1000000;

    /// <summary>Части собранного портрета.</summary>
    public Dictionary<string, string> Parts = new Dictionary<string, string>();

    /// <summary>Части одной строкой, по ключам в порядке Ordinal.</summary>
    public string PartsKey => EncodeParts(Parts);

    public string Name = "";

    public string Crime = "";

    public string By = "";

    public int Alive;

    public int Dead;

    public string AliveCoin = "silver";

    public string DeadCoin = "silver";

    /// <summary>
    /// Default yaw of −π/2 radians; FromTree and Sanitize fall back to the same value.
    /// </summary>
    public float Yaw = (float)-Math.PI / 2;

    public static string EncodeParts(Dictionary<string, string> parts)
    {
        // Ordinal sorting makes equal parts always give the same string, which the portrait cache
        // and the entity's change check rely on; e.g. {hair=b, eyes=a} becomes "eyes=a;hair=b".
        return string.Join(";", parts.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + "=" + p.Value));
    }

    public static Dictionary<string, string> DecodeParts(string s)
    {
        var r = new Dictionary<string, string>();
        if (string.IsNullOrEmpty(s))
        {
            return r;
        }

        // Splits on ; and then at the first =, so a value may contain = but not ;.
        foreach (string kv in s.Split(';'))
        {
            int i = kv.IndexOf('=');
            // Entries with an empty key or value, such as "=x" or "a=", are dropped; a repeated
            // key keeps its last value.
            if (i > 0 && i < kv.Length - 1)
            {
                r[kv.Substring(0, i)] = kv.Substring(i + 1);
            }
        }

        return r;
    }

    /// <summary>
    /// True for any stack that has the attribute, even if every field is empty.
    /// </summary>
    public static bool IsFilled(ItemStack stack) => stack?.Attributes?.HasAttribute(TreeKey) == true;

    public static WantedData From(ItemStack stack) => FromTree(stack?.Attributes);

    public static WantedData FromTree(ITreeAttribute root)
    {
        // A null root or no sub-tree gives null, meaning blank; missing fields take the defaults
        // below.
        if (root?[TreeKey] is not ITreeAttribute tree)
        {
            return null;
        }

        return new WantedData
        {
            Parts = DecodeParts(tree.GetString("parts", null)),
            Name = tree.GetString("name", ""),
            Crime = tree.GetString("crime", ""),
            By = tree.GetString("by", ""),
            Alive = tree.GetInt("alive", 0),
            Dead = tree.GetInt("dead", 0),
            AliveCoin = tree.GetString("aliveCoin", "silver"),
            DeadCoin = tree.GetString("deadCoin", "silver"),
            Yaw = tree.GetFloat("yaw", (float)-Math.PI / 2)
        };
    }

    public void WriteTo(ITreeAttribute root)
    {
        // A new sub-tree replaces any earlier one under TreeKey; null strings are written as
        // empty.
        var tree = new TreeAttribute();
        tree.SetString("parts", PartsKey);
        tree.SetString("name", Name ?? "");
        tree.SetString("crime", Crime ?? "");
        tree.SetString("by", By ?? "");
        tree.SetInt("alive", Alive);
        tree.SetInt("dead", Dead);
        tree.SetString("aliveCoin", AliveCoin);
        tree.SetString("deadCoin", DeadCoin);
        tree.SetFloat("yaw", Yaw);
        root[TreeKey] = tree;
    }

    /// <summary>Приводит данные к допустимым: длины строк, суммы, коды монет и угол.</summary>
    public void Sanitize()
    {
        Name = Clip(Name, MaxName);
        Crime = Clip(Crime, MaxCrime);
        By = Clip(By, MaxBy);
        // Negative bounties become 0 and anything over MaxReward becomes MaxReward.
        Alive = Math.Clamp(Alive, 0, MaxReward);
        Dead = Math.Clamp(Dead, 0, MaxReward);
        if (Array.IndexOf(Coins, AliveCoin) < 0)
        {
            AliveCoin = "silver";
        }

        if (Array.IndexOf(Coins, DeadCoin) < 0)
        {
            DeadCoin = "silver";
        }

        // NaN or infinity is reset first, because the remainder below would stay NaN.
        if (float.IsNaN(Yaw) || float.IsInfinity(Yaw))
        {
            Yaw = (float)-Math.PI / 2;
        }

        // Wraps into −π..π; e.g. 4 radians becomes 4 − 2π ≈ −2.28.
        Yaw = (float)Math.IEEERemainder(Yaw, 2 * Math.PI);
    }

    private static string Clip(string s, int max)
    {
        // Line breaks become spaces and the ends are trimmed before the cut, so the limit counts
        // the cleaned text.
        s = (s ?? "").Replace('\n', ' ').Replace('\r', ' ').Trim();
        return s.Length <= max ? s : s.Substring(0, max);
    }

    /// <summary>Перевод из lhcoins, если он есть, иначе запасной ключ.</summary>
    public static string CoinLang(string lhcoinsKey, string fallbackKey)
    {
        return Lang.HasTranslation(lhcoinsKey, true, false) ? Lang.Get(lhcoinsKey) : Lang.Get(fallbackKey);
    }

    public static string CoinName(string coin) => CoinLang("lhcoins:item-coin-" + coin, "elbevan:wanted-coin-" + coin);

    /// <summary>Число цифрами и имя монеты во множественном числе по правилу языка.
    /// Формы через |: единственное, род. ед. и род. мн.</summary>
    public static string Amount(int n, string coin)
    {
        // The translation holds the forms separated by |.
        string[] parts = CoinLang("lhcoins:coin-" + coin + "-plural", "elbevan:wanted-coin-" + coin + "-plural").Split('|');
        int cls;
        if (Lang.CurrentLocale == "ru" || Lang.CurrentLocale == "uk")
        {
            // Russian and Ukrainian choose by the last two digits: 11–14 take form 2; otherwise a
            // last digit of 1 takes form 0, 2–4 take form 1 and the rest form 2. E.g. 21 → 0, 23 →
            // 1, 112 → 2.
            int m = Math.Abs(n) % 100, m10 = m % 10;
            cls = (m >= 11 && m <= 14) ? 2 : (m10 == 1 ? 0 : (m10 >= 2 && m10 <= 4 ? 1 : 2));
        }
        else
        {
            // Exactly 1 takes form 0, any other number form 2.
            cls = (n == 1) ? 0 : 2;
        }

        // Missing forms fall back to the last one given, so a two-form "coin|coins" still works
        // with form 2.
        string form = parts.Length > cls ? parts[cls] : parts[parts.Length - 1];
        return n + " " + form;
    }

    /// <summary>
    /// The packet carries parts as the encoded string; no sanitizing happens in either direction
    /// here.
    /// </summary>
    public WantedSetPacket ToPacket() => new WantedSetPacket
    {
        Parts = PartsKey,
        Name = Name,
        Crime = Crime,
        By = By,
        Alive = Alive,
        Dead = Dead,
        AliveCoin = AliveCoin,
        DeadCoin = DeadCoin,
        Yaw = Yaw
    };

    public static WantedData FromPacket(WantedSetPacket p) => new WantedData
    {
        Parts = DecodeParts(p.Parts),
        Name = p.Name,
        Crime = p.Crime,
        By = p.By,
        Alive = p.Alive,
        Dead = p.Dead,
        AliveCoin = p.AliveCoin,
        DeadCoin = p.DeadCoin,
        Yaw = p.Yaw
    };
}

/// <summary>Пакет «Разыскивается»: все публичные поля сериализуются.</summary>
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class WantedSetPacket
{
    /// <summary>
    /// Field tags are implicit, so client and server need identical public fields.
    /// </summary>
    public string Parts;
    public string Name;
    public string Crime;
    public string By;
    public int Alive;
    public int Dead;
    public string AliveCoin;
    public string DeadCoin;
    public float Yaw;
}
