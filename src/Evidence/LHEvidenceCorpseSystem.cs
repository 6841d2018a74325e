/*
 * Carries fight evidence from a player's death onto the corpse entity that appears afterwards.
 * Expect stores a CorpseEv under the victim's UID. OnSpawn waits for a dead:playercorpse entity
 * whose ownerUID matches, copies the evidence into a watched tree attribute and marks that
 * attribute dirty. On the client, EntityBehaviorLHEvCorpse reads the tree back into info text and
 * resolves weapon and clothing names from the current world. When assets are finalized, every
 * wearable item gets the blood-stain tooltip behavior.
 */
using LHCore;
using System;
using System.Collections.Generic;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace ElbeVan.Evidence;

// улики на трупе: боезнак раны, орудие, окровавленная одежда
public class CorpseEv
{
    public string Wound;         // боезнак раны
    public string Weapon;        // код орудия
    public string WeaponName;
    public bool Bronze;
    public byte[] FabricBytes;   // окровавленная одежда, сериализованный ItemStack
    public string FabricName;
    public string FabricSlot;
    public string FabricCode;
    public long ExpiresMs;       // после этого срока ожидание трупа отбрасывается
}

// ждёт появления трупа игрока и записывает на него улики
public class LHEvidenceCorpseSystem : ModSystem
{
    /// <summary>
    /// Key of the watched tree on the corpse, which the client behavior reads with the same key.
    /// </summary>
    public const string AttrKey = "lhevCorpse";
    private ICoreServerAPI sapi;
    /// <summary>
    /// Holds one pending record per victim UID, in memory only, and a newer Expect for the same
    /// player overwrites it.
    /// </summary>
    private readonly Dictionary<string, CorpseEv> pending = new();

    public override void Start(ICoreAPI api)
    {
        api.RegisterCollectibleBehaviorClass("LHInsignia.BloodStain", typeof(CollectibleBehaviorLHBlood));
        api.RegisterEntityBehaviorClass("lhevcorpse", typeof(EntityBehaviorLHEvCorpse));
    }

    public override void AssetsFinalize(ICoreAPI api)
    {
        int n = 0;
        foreach (CollectibleObject coll in api.World.Collectibles)
        {
            try
            {
                // Skips non-wearables and items that already have the behavior, so no item gets it
                // twice.
                if (coll?.Code == null || !BloodStain.IsWearable(coll) || coll.HasBehavior<CollectibleBehaviorLHBlood>()) continue;
                // Appends to the existing behavior array, or to an empty one when there is none.
                coll.CollectibleBehaviors = (coll.CollectibleBehaviors ?? Array.Empty<CollectibleBehavior>()).Append(new CollectibleBehaviorLHBlood(coll));
                n++;
            }
            catch (Exception e) { api.Logger.Warning("[elbevan] улики, одежда: {0}: {1}", coll?.Code, e.Message); }
        }
        api.Logger.Notification("[elbevan] улики: пятна крови у {0} видов одежды", n);
    }

    public override void StartServerSide(ICoreServerAPI api)
    {
        sapi = api;
        api.Event.OnEntitySpawn += OnSpawn;
    }

    // ожидание трупа жертвы; просроченные ожидания вычищаются
    public void Expect(string victimUid, CorpseEv ev)
    {
        if (victimUid == null || ev == null) return;
        long now = LHEvidenceSystem.NowMs;
        ev.ExpiresMs = now + 3 * 3_600_000L;   // ждём три часа
        // Pruning runs only when new evidence arrives, and stale keys are collected first because
        // the dictionary can't change while it is being enumerated.
        if (pending.Count > 0)
        {
            List<string> stale = null;
            foreach (KeyValuePair<string, CorpseEv> p in pending)
                if (p.Value.ExpiresMs < now) (stale ??= new List<string>()).Add(p.Key);
            if (stale != null) foreach (string k in stale) pending.Remove(k);
        }
        pending[victimUid] = ev;   // свежие улики заменяют прежние
    }

    private void OnSpawn(Entity e)
    {
        try
        {
            // Returns at once when nothing is pending or when the spawned entity is not a player
            // corpse.
            if (pending.Count == 0 || e?.Code == null || e.Code.Domain != "dead" || e.Code.Path != "playercorpse") return;
            string uid = e.WatchedAttributes.GetString("ownerUID");
            if (uid == null || !pending.TryGetValue(uid, out CorpseEv ev)) return;
            // The entry is removed before the expiry check, so an expired record is discarded
            // either way.
            pending.Remove(uid);
            if (ev.ExpiresMs < LHEvidenceSystem.NowMs) return;
            TreeAttribute d = new TreeAttribute();
            // Null fields become defaults: Bare for the wound and empty strings elsewhere, which
            // the client treats as absent.
            d.SetString("wound", ev.Wound ?? Wounds.Bare);
            d.SetString("weapon", ev.Weapon ?? "");
            d.SetString("wname", ev.WeaponName ?? "");
            d.SetBool("bronze", ev.Bronze);
            // Clothing keys are written only when fabric bytes exist, and without them the client
            // stops after the weapon line.
            if (ev.FabricBytes != null)
            {
                d.SetBytes("fabric", ev.FabricBytes);
                d.SetString("fname", ev.FabricName ?? "");
                d.SetString("fslot", ev.FabricSlot ?? "");
            }
            // время записи улик
            d.SetLong("at", LHEvidenceSystem.NowMs);
            e.WatchedAttributes[AttrKey] = d;
            // отправить клиентам
            e.WatchedAttributes.MarkPathDirty(AttrKey);
        }
        catch (Exception ex) { sapi.Logger.Warning("[elbevan] улики, труп: {0}", ex.Message); }
    }
}

public class EntityBehaviorLHEvCorpse : EntityBehavior
{
    public EntityBehaviorLHEvCorpse(Entity entity) : base(entity) { }

    public override string PropertyName() => "lhevcorpse";

    public override void GetInfoText(StringBuilder infotext)
    {
        ITreeAttribute d = entity.WatchedAttributes.GetTreeAttribute(LHEvidenceCorpseSystem.AttrKey);
        // Only the client builds this text, and the server returns without output.
        if (d == null || entity.Api is not ICoreClientAPI) return;

        string wound = d.GetString("wound", Wounds.Bare);
        // The language key is built from the wound code, so stab gives lhinsignia:evid-wound-stab.
        string line = Lang.Get("lhinsignia:evid-wound-" + wound);
        if (d.GetBool("bronze")) line += Lang.Get("lhinsignia:evid-wound-bronze");
        infotext.AppendLine(Lang.Get("lhinsignia:evid-corpse-wound", line));

        // Unarmed wounds get no weapon-family line.
        if (wound != Wounds.Bare) infotext.AppendLine(Lang.Get("lhinsignia:evid-corpse-family", Lang.Get("lhinsignia:evid-family-" + wound)));

        string wn = WeaponName(d.GetString("weapon", ""), d.GetString("wname", ""));
        if (wn != "") infotext.AppendLine(Lang.Get("lhinsignia:evid-corpse-weapon", wn));

        byte[] bytes = d.GetBytes("fabric");
        if (bytes == null) return;
        string fn = FabricName(bytes, d.GetString("fname", ""));
        string slot = d.GetString("fslot", "");
        // When a slot is stored, its lower-cased name picks the slot key; otherwise the generic
        // wording is used.
        infotext.AppendLine(slot != "" ? Lang.Get("lhinsignia:evid-corpse-fabric-slot", fn, Lang.Get("lhinsignia:evid-slot-" + slot.ToLowerInvariant()))
                                       : Lang.Get("lhinsignia:evid-corpse-fabric-like", fn));
    }

    private string WeaponName(string code, string fallback)
    {
        try
        {
            if (code == "") return fallback;
            AssetLocation loc = new AssetLocation(code);
            // Tries the code as an item first, then as a block.
            CollectibleObject obj = entity.World.GetItem(loc) ?? (CollectibleObject)entity.World.GetBlock(loc);
            if (obj != null) return new ItemStack(obj).GetName();
        }
        catch { }
        // Also reached when the code no longer resolves, so the name stored with the evidence is
        // still shown.
        return fallback;
    }

    private string FabricName(byte[] bytes, string fallback)
    {
        try
        {
            ItemStack it = new ItemStack(bytes);
            // Rebuilds the stack from its serialized bytes, and if it can't resolve in this world
            // the stored name is used.
            if (it.ResolveBlockOrItem(entity.World)) return it.GetName();
        }
        catch { }
        return fallback;
    }
}
