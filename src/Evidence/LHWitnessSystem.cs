/*
 * Records witnessed crimes and poisonings as evidence marks, and lets a player question a nearby
 * witness who can consent to hand over testimony. A client hotkey sends the aimed-at entity id to
 * the server. The server's Ask either treats the press as consent to a pending question or stores
 * a timed offer keyed by the witness and notifies them. Consent copies each of the witness's
 * witness marks to the asker as testimony marks and messages both players. Crime descriptions are
 * stored as language-neutral keys and rendered in each reader's language through WhatText and
 * WoundText.
 */
using System;
using System.Collections.Generic;
using System.Text;
using LHCore.Ui;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace ElbeVan.Evidence;

// Свидетели: кто видел преступление, хранит улику-свидетельство. Спросить его
// можно только вживую, нажатием клавиши; спрошенный соглашается тем же нажатием,
// и спрашивающий получает его показания.
public class LHWitnessSystem : ModSystem
{
    /// <summary>
    /// Start registers this channel and its message types on both sides, and the server and client
    /// handlers below attach to that registration.
    /// </summary>
    public const string Channel = "lhinsignia-witness";
    public const string HotKey = "lhinsigniawitness";
    // Виды улик.
    public const string WitnessKind = "witness";
    public const string TestimonyKind = "testimony";
    // Дистанции: спросить можно вплотную, увидеть — в пределах прямой видимости.
    private const double AskDist = 5;
    /// <summary>
    /// Distances are compared squared, so a witness must be within 14 blocks of the crime block's
    /// centre, which is 196 in squared terms.
    /// </summary>
    private const double SeeDist = 14;
    // Время, за которое свидетель может согласиться.
    private const long OfferMs = 12000;
    /// <summary>
    /// Real-time hours a mark stays hot: 3.5 * 3600000 = 12600000 ms added to the current time.
    /// </summary>
    private const double HotHours = 3.5;

    private ICoreServerAPI sapi;
    private ICoreClientAPI capi;
    /// <summary>
    /// Pending questions are keyed by the questioned witness's UID, so a new question to the same
    /// witness replaces the older one. Entries are dropped on consent, on the witness's disconnect,
    /// or when the witness presses the key after expiry.
    /// </summary>
    private readonly Dictionary<string, Offer> offers = new();

    private class Offer
    {
        public IServerPlayer From;
        public long UntilMs;
    }

    public override void Start(ICoreAPI api)
    {
        api.Network.RegisterChannel(Channel)
            .RegisterMessageType<WitnessAskMsg>()
            .RegisterMessageType<WitnessOfferMsg>();
    }

    public override void StartServerSide(ICoreServerAPI api)
    {
        sapi = api;
        api.Network.GetChannel(Channel).SetMessageHandler<WitnessAskMsg>(
            (p, m) => Guard(() => this.Ask(p, m)));
        // Only the disconnecting player's own pending question is removed; questions they put to
        // others stay in the dictionary.
        api.Event.PlayerDisconnect += p => offers.Remove(p.PlayerUID);

        // Команда для чтения собранных показаний.
        api.ChatCommands.Create("lhtestimony")
            .WithDescription(Lang.Get("lhinsignia:witness-cmd-desc"))
            .HandleWith(args =>
            {
                // Only a player caller can read testimony; console or other callers get an error.
                if (args.Caller?.Player is not IServerPlayer p)
                    return TextCommandResult.Error(Lang.Get("lhinsignia:witness-only-player"));
                // TestimonyText returns null when the player holds no testimony marks, and that
                // null selects the "none" message.
                return TextCommandResult.Success(TestimonyText(p)
                    ?? Lang.GetL(p.LanguageCode, "lhinsignia:witness-none"));
            });
    }

    // Сбой обработки не должен рушить сетевой обработчик.
    private void Guard(System.Action a)
    {
        // Exceptions are logged at warning level with their full text and are not rethrown.
        try { a(); }
        catch (Exception e) { sapi.Logger.Warning("[elbevan] свидетельства: {0}", e); }
    }

    /// <summary>
    /// All mark reads and writes in this class go through the evidence mod system returned here.
    /// </summary>
    private static LHEvidenceSystem Ev(ICoreServerAPI api) =>
        api.ModLoader.GetModSystem<LHEvidenceSystem>(true);

    // Отравление оставляет на самой жертве улику с названием яда.
    public const string PoisonKind = "poison";

    /// <summary>
    /// The mark goes to the victim's own evidence, with the victim as VictimUid and the poison name
    /// in Weapon. No mark is added when the entity, the name or the evidence system is missing. The
    /// hot deadline is in real milliseconds, while the cold deadline is in game days (TotalDays +
    /// 21).
    /// </summary>
    public static void Poison(IServerPlayer victim, string poisonName)
    {
        if (victim?.Entity == null || string.IsNullOrEmpty(poisonName)) return;
        var ev = victim.Entity.Api?.ModLoader.GetModSystem<LHEvidenceSystem>(true);
        if (ev == null) return;
        long now = LHEvidenceSystem.NowMs;
        ev.AddMark(victim, new EvMark
        {
            Kind = PoisonKind, HotUntilMs = now + (long)(HotHours * 3600000L),
            ColdUntilDay = victim.Entity.Api.World.Calendar.TotalDays + ColdDays,
            VictimUid = victim.PlayerUID, VictimName = victim.PlayerName, Weapon = poisonName,
            X = victim.Entity.Pos.AsBlockPos.X, Y = victim.Entity.Pos.AsBlockPos.Y, Z = victim.Entity.Pos.AsBlockPos.Z,
            GameDay = victim.Entity.Api.World.Calendar.TotalDays, RealMs = now,
        });
    }

    // Каждый игрок в сети рядом с местом, кто видит действующего, получает
    // улику-свидетельство.
    public static void Saw(ICoreServerAPI api, EntityPlayer actor, EntityPlayer victim,
        string what, string wound, BlockPos pos)
    {
        // A null victim is allowed and gives empty victim fields in the marks.
        if (api == null || actor == null || pos == null) return;
        var ev = Ev(api);
        if (ev == null) return;
        long now = LHEvidenceSystem.NowMs;
        double day = api.World.Calendar.TotalDays;
        foreach (var pl in api.World.AllOnlinePlayers)
        {
            if (pl is not IServerPlayer spl) continue;
            var e = spl.Entity;
            // The actor and the victim never witness their own act.
            if (e == null || e == actor || e == victim) continue;
            // The player's position is measured to the block centre, pos plus 0.5 on each axis. A
            // player 10 blocks away gives 100, which is under 196, so they pass on to the sight
            // check.
            if (e.Pos.SquareDistanceTo(pos.ToVec3d().Add(0.5, 0.5, 0.5)) > SeeDist * SeeDist) continue;
            // The sight check runs from this player's eye to the actor. If it fails, the player
            // gets no mark.
            if (!LHSight.Clear(api.World, LHSight.Eye(e), actor)) continue;
            // Формулировка убийства хранится языком-нейтральным ключом, не готовой
            // строкой: показание тому, кого допрашивают, читается на его языке.
            ev.AddMark(spl, new EvMark
            {
                Kind = WitnessKind, HotUntilMs = now + (long)(HotHours * 3600000L),
                ColdUntilDay = day + ColdDays,
                VictimUid = victim?.PlayerUID ?? "",
                VictimName = (victim?.Player as IServerPlayer)?.PlayerName ?? victim?.GetName() ?? "",
                Wound = wound ?? "", Weapon = what ?? "",
                X = pos.X, Y = pos.Y, Z = pos.Z,
                GameDay = day, RealMs = now,
            });
        }
    }

    /// <summary>
    /// Game days a mark stays usable, added to Calendar.TotalDays.
    /// </summary>
    private const double ColdDays = 21;

    /// <summary>
    /// Handles every hotkey press from the client, and the same key both asks and consents, so the
    /// order of checks below decides which. TargetId 0 means nothing was aimed at.
    /// </summary>
    private void Ask(IServerPlayer asker, WitnessAskMsg m)
    {
        if (asker?.Entity == null || m == null) return;
        Entity target = m.TargetId == 0 ? null : sapi.World.GetEntityById(m.TargetId);

        // Просроченный вопрос к спрашивающему снимается.
        if (offers.TryGetValue(asker.PlayerUID, out var heOwes) && LHEvidenceSystem.NowMs > heOwes.UntilMs)
            offers.Remove(asker.PlayerUID);

        // Если спрашивающему самому задан вопрос, нажатие — согласие, когда прицел
        // пуст или направлен на того, кто спросил.
        if (offers.TryGetValue(asker.PlayerUID, out var current) && LHEvidenceSystem.NowMs <= current.UntilMs)
        {
            // If the presser aims at any other player, the press falls through and becomes a new
            // question to that player instead of consent.
            var aimed = target as EntityPlayer;
            if (aimed == null || aimed == current.From?.Entity)
            {
                Consent(asker);
                return;
            }
        }

        // Спросить можно только игрока в прицеле, не себя.
        if (target is not EntityPlayer tgt
            || tgt.Player is not IServerPlayer witness || tgt == asker.Entity)
            return;

        // Targets farther than 5 blocks are ignored silently. At 6 blocks the squared distance is
        // 36, which exceeds 25.
        if (asker.Entity.Pos.SquareDistanceTo(tgt.Pos) > AskDist * AskDist) return;

        // Storing the offer under the witness's UID overwrites any earlier pending question from
        // another asker.
        offers[witness.PlayerUID] = new Offer { From = asker, UntilMs = LHEvidenceSystem.NowMs + OfferMs };
        // Only the witness receives the offer; the asker gets nothing until consent.
        sapi.Network.GetChannel(Channel).SendPacket(
            new WitnessOfferMsg { FromName = asker.PlayerName, Seconds = (int)(OfferMs / 1000) }, witness);
    }

    /// <summary>
    /// The offer is removed before it is checked, so an expired or orphaned offer is also used up
    /// by this press.
    /// </summary>
    private void Consent(IServerPlayer witness)
    {
        if (!offers.TryGetValue(witness.PlayerUID, out var o)) return;
        offers.Remove(witness.PlayerUID);
        // Nothing is handed over once the asker's entity is gone.
        if (LHEvidenceSystem.NowMs > o.UntilMs || o.From?.Entity == null) return;

        var ev = Ev(sapi);
        var sb = new StringBuilder();
        long now = LHEvidenceSystem.NowMs;
        // Only WitnessKind marks are shared; poison and testimony marks the witness holds are not
        // passed on.
        foreach (var mark in ev.MarksOf(witness.PlayerUID))
        {
            if (mark.Kind != WitnessKind) continue;
            // Lines are rendered in the asker's language, because the asker is the one who reads
            // them.
            string lc = o.From.LanguageCode;
            var line = "- " + WhatText(lc, mark.Weapon) + WoundText(lc, mark.Wound)
                + (string.IsNullOrEmpty(mark.VictimName) ? "" : " — " + mark.VictimName)
                + ", " + Lang.GetL(lc, mark.IsHot(now) ? "lhinsignia:witness-fresh" : "lhinsignia:witness-old");
            // Each mark also becomes a testimony mark for the asker. The witness is stored in
            // VictimUid and VictimName, the original hot and cold deadlines are kept, and only
            // RealMs is reset to now.
            sb.AppendLine(line);
            // Показание становится уликой спрашивающего; запись свидетеля остаётся при нём.
            ev.AddMark(o.From, new EvMark
            {
                Kind = TestimonyKind, HotUntilMs = mark.HotUntilMs, ColdUntilDay = mark.ColdUntilDay,
                VictimUid = witness.PlayerUID, VictimName = witness.PlayerName,
                Wound = mark.Wound ?? "", Weapon = mark.Weapon ?? "",
                X = mark.X, Y = mark.Y, Z = mark.Z, GameDay = mark.GameDay, RealMs = now,
            });
        }

        // An empty builder means the witness holds no witness marks, so the asker gets a "nothing"
        // message instead of a list.
        string testimony = sb.Length == 0
            ? Lang.GetL(o.From.LanguageCode, "lhinsignia:witness-nothing", witness.PlayerName)
            : Lang.GetL(o.From.LanguageCode, "lhinsignia:witness-testimony-head", witness.PlayerName) + "\n" + sb;
        o.From.SendMessage(GlobalConstants.GeneralChatGroup, testimony, EnumChatType.Notification);

        // The witness is told who received their testimony.
        witness.SendMessage(GlobalConstants.GeneralChatGroup,
            Lang.GetL(witness.LanguageCode, "lhinsignia:witness-revealed", o.From.PlayerName),
            EnumChatType.Notification);
    }

    // Полученные показания — на языке читающего.
    private static string TestimonyText(IServerPlayer p)
    {
        // Lists only TestimonyKind marks. In these marks VictimName holds the witness's name, as
        // set in Consent.
        var ev = p.Entity?.Api?.ModLoader.GetModSystem<LHEvidenceSystem>(true);
        if (ev == null) return null;
        var sb = new StringBuilder();
        long now = LHEvidenceSystem.NowMs;
        foreach (var mark in ev.MarksOf(p.PlayerUID))
        {
            if (mark.Kind != TestimonyKind) continue;
            string lc = p.LanguageCode;
            sb.AppendLine("- " + mark.VictimName + ": "
                + WhatText(lc, mark.Weapon) + WoundText(lc, mark.Wound)
                + ", " + Lang.GetL(lc, mark.IsHot(now) ? "lhinsignia:witness-fresh" : "lhinsignia:witness-old"));
        }
        // Null, not an empty string, signals "no testimony" to the chat command.
        return sb.Length == 0 ? null : sb.ToString();
    }

    // Запись свидетеля хранится языком-нейтральным ключом; читается на
    // языке того, кому показывают.
    public static string What(string key, string arg = null) => "#" + key + (arg == null ? "" : "\t" + arg);

    /// <summary>
    /// Reverses What. A value starting with '#' is a key in the lhinsignia domain, with an optional
    /// argument after a tab. For example, What("k", "axe") gives "#k", a tab and "axe"; the tab is
    /// at index 2, so the key is "k" and the argument is "axe". An empty value falls back to a
    /// generic phrase, and text without '#' is shown as it is.
    /// </summary>
    private static string WhatText(string lc, string stored)
    {
        if (string.IsNullOrEmpty(stored)) return Lang.GetL(lc, "lhinsignia:witness-saw-crime");
        if (stored[0] != '#') return stored; // готовый текст
        int i = stored.IndexOf('\t');
        return i < 0
            ? Lang.GetL(lc, "lhinsignia:" + stored.Substring(1))
            : Lang.GetL(lc, "lhinsignia:" + stored.Substring(1, i - 1), stored.Substring(i + 1));
    }

    /// <summary>
    /// An empty wound gives an empty string. Otherwise the wound code is looked up under
    /// evid-wound- and put in parentheses after the description.
    /// </summary>
    private static string WoundText(string lc, string wound)
        => string.IsNullOrEmpty(wound) ? "" : " (" + Lang.GetL(lc, "lhinsignia:evid-wound-" + wound) + ")";

    public override void StartClientSide(ICoreClientAPI api)
    {
        capi = api;
        // Shows the witness a notice naming the asker and the seconds left to agree.
        api.Network.GetChannel(Channel).SetMessageHandler<WitnessOfferMsg>(m =>
        {
            if (m == null) return;
            LHCore.Ui.LHNotice.Show(capi, "lhwitnessask",
                Lang.Get("lhinsignia:witness-ask", m.FromName, m.Seconds));
        });

        // The hotkey defaults to L. Its handler returns true to mark the press as handled.
        api.Input.RegisterHotKey(HotKey, Lang.Get("lhinsignia:witness-hotkey"), GlKeys.L,
            HotkeyType.HelpAndOverlays);
        api.Input.SetHotKeyHandler(HotKey, _ =>
        {
            Press();
            return true;
        });
    }

    private void Press()
    {
        // Sends the aimed entity's id, or 0 when nothing is aimed at. The server decides whether
        // this is a question or consent.
        capi.Network.GetChannel(Channel).SendPacket(new WitnessAskMsg { TargetId = capi.World.Player?.CurrentEntitySelection?.Entity?.EntityId ?? 0 });
    }
}
