/*
 * Implements a horn item. Right-click plays a short gathering call and Shift+right-click plays a
 * longer alarm, each configured under the item's signals attribute. Interaction start stamps three
 * values on the entity's attributes on each side: when the blow began, its kind and the time
 * before which a new blow is refused. Blowing reads that stamp to keep the hold and the
 * third-person animation alive for the signal's animation length. Only the server then runs Blow,
 * which applies a second per-player cooldown in a static map, schedules delayed sound blasts and
 * sends a chat line to nearby players.
 */
using System.Collections.Generic;
using LHCore;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace ElbeVan;

/// <summary>
/// Боевой рог. ПКМ = сбор. Шифт+ПКМ = тревога «Нас атакуют!», дольше и суровее.
/// Звук — из «sounds/item/horn-*», подпись — языковой ключ, параметры сигналов — в атрибутах предмета.
/// </summary>
public class ItemWarHorn : Item
{
    /// <summary>
    /// Server-side time of the last accepted blow per player UID, shared by every horn instance; it
    /// gives Blow its own cooldown, separate from the entity attribute stamps.
    /// </summary>
    static readonly Dictionary<string, long> lastBlow = new();
    /// <summary>
    /// Map size at which Prune starts evicting entries.
    /// </summary>
    private const int MaxPlayers = 512;
    static long lastPrune;
    /// <summary>
    /// Entity attribute keys: start time of the current blow (0 means none), whether it is the
    /// alarm, and the time before which a new blow is refused.
    /// </summary>
    const string AtKey = "lhhornAt", KindKey = "lhhornAlarm", ReadyKey = "lhhornReady";

    /// <summary>
    /// Returns the call or alarm block of the signals attribute, or null when the item has no
    /// attributes.
    /// </summary>
    JsonObject Sig(bool alarm) => Attributes?["signals"]?[alarm ? "alarm" : "call"];

    /// <summary>
    /// When the signal block is missing entirely the fallback is 3.6 seconds even for the alarm;
    /// the 6.2 default applies only when the block exists without animSeconds.
    /// </summary>
    float AnimSeconds(bool alarm) => Sig(alarm)?["animSeconds"].AsFloat(alarm ? 6.2f : 3.6f) ?? 3.6f;

    /// <summary>Сейчас трубит: метка времени на сущности не старше длины анимации сигнала.</summary>
    bool Blowing(Entity byEntity, out bool alarm)
    {
        alarm = false;
        if (byEntity == null || api == null) return false;
        long at = byEntity.Attributes.GetLong(AtKey);
        if (at <= 0) return false;
        alarm = byEntity.Attributes.GetBool(KindKey);
        // Example: stamp at 10000 ms, now 13000 ms, a call with the default 3.6 s gives age 3000 <
        // 3600, so still blowing; a negative age counts as not blowing.
        long age = api.World.ElapsedMilliseconds - at;
        return age >= 0 && age < AnimSeconds(alarm) * 1000f;
    }

    public override string GetHeldTpUseAnimation(ItemSlot activeHotbarSlot, Entity byEntity)
    {
        // Null means no special animation when not blowing; during a blow the name comes from the
        // signal's anim key.
        if (!Blowing(byEntity, out bool a)) return null;
        return Sig(a)?["anim"].AsString(a ? "lhhorn-alarm" : "lhhorn-call") ?? "lhhorn-call";
    }

    public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel,
                                             EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
    {
        if (!firstEvent) return;
        var player = (byEntity as EntityPlayer)?.Player;
        if (player == null) return;
        // Set before any early return, so a held horn never runs the default action, even during
        // cooldown.
        handling = EnumHandHandling.PreventDefaultAction;
        try
        {
            if (Blowing(byEntity, out _)) return;        // уже трубит — удержание ведёт OnHeldInteractStep
            // Shift chooses the alarm; an entity without controls always blows the call.
            bool alarm = byEntity.Controls != null && byEntity.Controls.ShiftKey;
            var sig = Sig(alarm);
            if (sig == null || !sig.Exists) return;
            long now = api.World.ElapsedMilliseconds;
            // ReadyKey reads 0 until the first blow, so the first use always passes.
            if (now < byEntity.Attributes.GetLong(ReadyKey)) return;     // ещё не остыл

            // Next-ready time, for example an alarm with the default 10 s at now 50000 gives
            // 60000.
            byEntity.Attributes.SetLong(ReadyKey, now + (long)(sig["cooldown"].AsFloat(alarm ? 10f : 6f) * 1000f));
            byEntity.Attributes.SetLong(AtKey, now);                     // с этого момента идёт анимация
            byEntity.Attributes.SetBool(KindKey, alarm);

            // The client only stamps attributes for the animation and hold; sound and chat come
            // from the server alone.
            if (api.Side == EnumAppSide.Server) Blow(player, byEntity, alarm);
        }
        catch (System.Exception ex)
        {
            api.Logger.Warning("[elbevan] рог: {0}", ex.Message);
        }
    }

    // Удержание длится, пока идёт анимация сигнала.
    public override bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity,
                                            BlockSelection blockSel, EntitySelection entitySel)
    {
        // Returning false ends the hold once the stamped animation time has passed.
        return Blowing(byEntity, out bool _);
    }

    public override bool OnHeldInteractCancel(float secondsUsed, ItemSlot slot, EntityAgent byEntity,
                                              BlockSelection blockSel, EntitySelection entitySel,
                                              EnumItemUseCancelReason cancelReason)
    {
        // A mouse release mid-signal is refused so the animation plays out; any other cancel
        // reason goes through.
        if (cancelReason == EnumItemUseCancelReason.ReleasedMouse && Blowing(byEntity, out _)) return false;
        // Иначе — сразу отпускаем и гасим метку.
        if (byEntity != null) byEntity.Attributes.SetLong(AtKey, 0);
        return true;
    }

    void Blow(IPlayer player, EntityAgent byEntity, bool alarm)
    {
        var sig = Attributes?["signals"]?[alarm ? "alarm" : "call"];
        if (sig == null || !sig.Exists) return;

        long now = api.World.ElapsedMilliseconds;
        string uid = player.PlayerUID ?? "?";
        // Cooldown keyed by UID; players without a UID all share the "?" entry.
        if (lastBlow.TryGetValue(uid, out var last)
            && now - last < (long)(sig["cooldown"].AsFloat(alarm ? 10f : 6f) * 1000f)) return;
        lastBlow[uid] = now;
        Prune(now);

        var snd = new AssetLocation(sig["sound"].AsString("lhinsignia:sounds/item/horn-call"));
        float range = sig["range"].AsFloat(128), volume = sig["volume"].AsFloat(1f);
        // At least one blast, even if blasts is zero or negative.
        int blasts = System.Math.Max(1, sig["blasts"].AsInt(2));
        float gap = sig["gap"].AsFloat(1.05f);

        var pos = byEntity.Pos;
        float lead = sig["lead"].AsFloat(0.4f);
        for (int i = 0; i < blasts; i++)
        {
            // Blast i fires at lead + gap·i seconds; the defaults give 0.4 s and 1.45 s.
            float t = lead + gap * i;
            try
            {
                api.World.RegisterCallback(_ =>
                {
                    try { Blast(snd, pos, range, volume); } catch { /* ушёл из мира */ }
                }, (int)(t * 1000));
            }
            catch { /* мир выгрузили — сигнал потерялся */ }
        }

        // No message key means sound only.
        string msg = sig["message"].AsString(null);
        if (msg == null) return;
        float msgRange = sig["messageRange"].AsFloat(96);
        foreach (var p in api.World.AllOnlinePlayers)
        {
            if (p is not IServerPlayer sp || sp.Entity == null) continue;
            // Distance is measured from the horn's position with a default radius of 96 blocks,
            // independent of the sound range.
            if (sp.Entity.Pos.DistanceTo(pos.XYZ) > msgRange) continue;
            // Each recipient gets the text in their own language, with the blower's name as
            // argument.
            sp.SendMessage(GlobalConstants.GeneralChatGroup,
                           Lang.GetL(sp.LanguageCode, msg, player.PlayerName ?? "?"),
                           EnumChatType.Notification);
        }
    }

    // Мир мог выгрузиться между сигналами; упавший вызов не несёт ничего, кроме потери звука.
    void Blast(AssetLocation snd, EntityPos pos, float range, float volume) =>
        api.World.PlaySoundAt(snd, pos.X, pos.Y + 1.2, pos.Z, null, true, range, volume);

    static void Prune(long now)
    {
        // Не чаще раза в минуту и только при переполнении: выкидываем тех, кто не трубил пять минут.
        if (lastBlow.Count < MaxPlayers || now - lastPrune < 60000) return;
        // Stamped before eviction, so the next prune waits a full minute.
        lastPrune = now;
        var stale = new List<string>();
        foreach (var kv in lastBlow)
            if (now - kv.Value > 300000) stale.Add(kv.Key);
        foreach (var uid in stale) lastBlow.Remove(uid);
        // If too many entries are still recent, the whole map is dropped and per-player cooldowns
        // reset for everyone.
        if (lastBlow.Count >= MaxPlayers) lastBlow.Clear();
    }

    /// <summary>
    /// Both hints use right click; the second adds Shift for the alarm.
    /// </summary>
    public override WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot) => new[]
    {
        new WorldInteraction { ActionLangCode = "lhinsignia:heldhelp-horn-call", MouseButton = EnumMouseButton.Right },
        new WorldInteraction { ActionLangCode = "lhinsignia:heldhelp-horn-alarm", MouseButton = EnumMouseButton.Right, HotKeyCode = "shift" }
    };
}

public class LHWarHornSystem : ModSystem
{
    public override void Start(ICoreAPI api)
    {
        // Registered on both sides, so client and server both create ItemWarHorn for this item
        // class.
        api.RegisterItemClass("LHInsignia.WarHorn", typeof(ItemWarHorn));
        // The lhhorn code matches the prefix of the default animation names lhhorn-call and
        // lhhorn-alarm.
        LHOwnAnimSyncSystem.Register("lhhorn");
    }
}
