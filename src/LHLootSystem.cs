/*
 * Runs the server side of searching a bound or shackled player: access checks, three view
 * inventories mapped onto the captive's real character, backpack and remaining own inventories,
 * and the client dialog. Open only sends a layout; the client's PacketOpen then registers the
 * looter and opens the views. Later packets carry view*Band+clickId and are routed to that view. A
 * 250 ms tick drops looters who lost reach or rights, ends sessions whose captive is gone, and
 * re-sends the layout when bag or loose counts change, otherwise marking changed real slots dirty.
 * Sessions are keyed by the captive's entity id and shared by all its looters.
 */
using System;
using System.Collections.Generic;
using LHCore.Ui;
using LHCore;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Client;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace ElbeVan;

/// <summary>
/// Обыск пленного: связанного или закованного игрока. Снапшота нет — три вьюшки-инвентаря
/// поверх его настоящих инвентарей:
///   • «снаряжение» — character (только чтение);
///   • «сумки» — бэкпэк;
///   • «добыча» — хотбар, рука, сетка крафта и прочие собственные инвентари игрока.
/// Всё, что делается во вьюшке, делается прямо в реальном слоте.
/// </summary>
public class LHLootSystem : ModSystem
{
    public const string Channel = "lhinsignia-loot";
    /// <summary>
    /// Open and close ids lie above every routed id for the three views (at most 2*4096+4095 =
    /// 12287), so they never collide with clicks.
    /// </summary>
    public const int PacketOpen = 1000000, PacketClose = 1000001;
    /// <summary>
    /// Example: click id 7 in the bags view is sent as 1*4096+7 = 4103; the server recovers view
    /// 4103/4096 = 1 and click 4103%4096 = 7. Click ids must stay below 4096.
    /// </summary>
    public const int Band = 4096;            // packetId = view*Band + clickId
    public const int ViewGear = 0, ViewBags = 1, ViewLoose = 2;
    /// <summary>
    /// Compared as a squared distance; open searches get 0.5 extra slack so small movements do not
    /// close them at once.
    /// </summary>
    public const double MaxDist = 3.0;

    ICoreServerAPI sapi;
    ICoreClientAPI capi;

    // entityId цели → сессия
    readonly Dictionary<long, Session> sessions = new();

    /// <summary>
    /// Take skips stacks marked lhlocked, and the LockedClick handler set in GetSession reacts to a
    /// locked hood.
    /// </summary>
    public static bool IsLocked(ItemStack s) => s != null && s.Attributes?.GetBool("lhlocked") == true;
    public static bool CanBeLooted(Entity e) => LHBindSystem.IsBound(e) || LHShackleSystem.IsShackled(e);

    /// <summary>Обыскивать может связавший; иначе — ведущий на поводке; закованного — ещё заковавший или владелец ключа от замка.</summary>
    public static bool MaySearch(IPlayer looter, Entity target)
    {
        var p = looter?.Entity;
        if (p == null || target == null || p == target || !CanBeLooted(target)) return false;
        var w = target.WatchedAttributes;
        string uid = looter.PlayerUID;
        if (LHBindSystem.IsBound(target) && w.GetString(LHBindSystem.TiedKey) == uid) return true;
        // Bound but not shackled: apart from the binder, only the current leash holder may search,
        // matched by entity id.
        if (!LHShackleSystem.IsShackled(target)) return LHBindSystem.LeashedBy(target) == p.EntityId;
        if (w.GetString(LHShackleSystem.ShackledByKey) == uid || LHBindSystem.LeashedBy(target) == p.EntityId) return true;
        return HasKey(looter, w.GetString(LHShackleSystem.LockAttr));
    }

    static bool HasKey(IPlayer p, string lockId)
    {
        if (string.IsNullOrEmpty(lockId) || p?.InventoryManager == null) return false;
        // Keys count only in the hotbar, backpack and mouse cursor slot; a key anywhere else is
        // ignored.
        foreach (var cls in new[] { GlobalConstants.hotBarInvClassName, GlobalConstants.backpackInvClassName, GlobalConstants.mouseCursorInvClassName })
        {
            IInventory inv;
            // Any exception while looking up an inventory class skips that class.
            try { inv = p.InventoryManager.GetOwnInventory(cls); } catch { continue; }
            if (inv == null) continue;
            foreach (var slot in inv)
                if (slot?.Itemstack?.Collectible is ItemLHShackleKey && ItemLHShackles.LockOf(slot.Itemstack) == lockId) return true;
        }
        return false;
    }

    static bool Refuse(IServerPlayer looter, Entity target)
    {
        if (MaySearch(looter, target)) return false;
        // The message tells apart "captive, but not yours to search" from "not searchable at all".
        LHNotice.Send(looter, "lhb", CanBeLooted(target) ? "lhinsignia:loot-not-yours" : "lhinsignia:loot-need-bound-hood");
        return true;
    }

    public override void Start(ICoreAPI api)
    {
        api.Network.RegisterChannel(Channel)
            .RegisterMessageType<LootLayoutMsg>()
            .RegisterMessageType<LootCloseMsg>();
    }

    public override void StartServerSide(ICoreServerAPI api)
    {
        sapi = api;
        LHLootPatches.Apply(api.Logger);
        // Exceptions are caught and logged inside the callback, so a failing tick does not throw
        // out of the listener.
        api.Event.RegisterGameTickListener(LHTicks.W("Loot:269 Tick", _ =>
        {
            try { Tick(); }
            catch (Exception ex) { api.Logger.Error("[elbevan] loot tick: {0}", ex); }
        }), 250);
        api.Event.PlayerDisconnect += plr =>
        {
            // Iterates a copy because CloseAll removes sessions. A leaving captive ends the whole
            // session; a leaving looter is only dropped, without a close packet.
            foreach (var s in new List<Session>(sessions.Values))
            {
                if (s.Owner == plr) CloseAll(s);
                else if (s.Looters.Contains(plr.PlayerUID)) CloseFor(plr, s, false);
            }
        };
    }

    static IInventory Own(IServerPlayer p, string cls)
    {
        try { return p?.InventoryManager?.GetOwnInventory(cls); } catch { return null; }
    }

    /// <summary>
    /// The first 4 backpack slots are the bags themselves, so the content count is Count-4, clamped
    /// to 0..256 to fit the Bags view. Example: 44 slots give 40.
    /// </summary>
    static int BagContents(Session s)
        => Math.Clamp((Own(s.Owner, GlobalConstants.backpackInvClassName)?.Count ?? 0) - InventoryLHLoot.BagSlots, 0, 256);

    /// <summary>Пересобрать список слотов «добычи» из реального состояния игрока: каждый слот
    /// привязан к своему инвентарю, так что положенный предмет сразу лежит у игрока. Кроме хотбара
    /// входят рука, сетка крафта и прочие собственные инвентари игрока.</summary>
    static void RebuildLoose(Session s)
    {
        var l = s.LooseMap;
        l.Clear();
        var p = s.Owner;
        var hb = Own(p, GlobalConstants.hotBarInvClassName);
        if (hb != null)
        {
            // Hotbar slots 0–9 always enter; higher hotbar slots enter only if they are offhand
            // slots.
            for (int i = 0, n = Math.Min(10, hb.Count); i < n; i++) l.Add((hb, i));
            for (int i = 10; i < hb.Count; i++)
                if (hb[i] is ItemSlotOffhand) l.Add((hb, i));
        }
        var mouse = Own(p, GlobalConstants.mouseCursorInvClassName);
        if (mouse != null && mouse.Count > 0) l.Add((mouse, 0));
        var craft = Own(p, GlobalConstants.craftingInvClassName);
        if (craft != null)
            for (int i = 0; i < craft.Count; i++)
                if (!(craft[i] is ItemSlotOutput)) l.Add((craft, i));
        // прочие собственные инвентари игрока (например, из модов)
        var skip = new HashSet<string> { GlobalConstants.characterInvClassName, GlobalConstants.hotBarInvClassName, GlobalConstants.backpackInvClassName,
            GlobalConstants.mouseCursorInvClassName, GlobalConstants.craftingInvClassName, GlobalConstants.creativeInvClassName,
            GlobalConstants.groundInvClassName };
        try
        {
            foreach (var inv in p.InventoryManager.Inventories.Values)
            {
                string cls = inv?.ClassName;
                if (cls == null || skip.Contains(cls) || cls.StartsWith("lhloot", StringComparison.Ordinal)) continue;
                // Only the instance GetOwnInventory returns for that class counts, and adding the
                // class to skip keeps a second inventory of the same class out.
                if (!ReferenceEquals(Own(p, cls), inv)) continue; // только собственный инвентарь игрока этого класса
                skip.Add(cls);
                // Stops at 64 because the Loose view has 64 slots; the trim below also covers
                // lists that were already past 64 from hotbar and crafting.
                for (int i = 0; i < inv.Count && l.Count < InventoryLHLoot.LooseCap; i++) l.Add((inv, i));
            }
        }
        catch { }
        if (l.Count > InventoryLHLoot.LooseCap) l.RemoveRange(InventoryLHLoot.LooseCap, l.Count - InventoryLHLoot.LooseCap);
    }

    Session GetSession(EntityPlayer target)
    {
        // An existing session is reused only while its owner still controls this entity; otherwise
        // a new one replaces it under the same key.
        if (sessions.TryGetValue(target.EntityId, out var s))
            if (s.Owner?.Entity == target) return s;
        var owner = target.Player as IServerPlayer;
        if (owner == null) return null;
        s = new Session { Target = target, Owner = owner, LastActiveMs = sapi.World.ElapsedMilliseconds };
        // The gear view's size is fixed at creation: the character inventory's count, 15 if it is
        // missing, and at least 1.
        int gearSlots = Math.Max(1, Own(owner, GlobalConstants.characterInvClassName)?.Count ?? 15);
        // Each Map looks the real inventory up again on every call instead of keeping a reference.
        s.Gear = new InventoryLHLoot(InventoryLHLoot.GearCls, target.EntityId, sapi, gearSlots, true)
        {
            Map = i => (Own(owner, GlobalConstants.characterInvClassName), i)
        };
        // Room for the 4 bag slots plus the largest content count BagContents can report (256).
        s.Bags = new InventoryLHLoot(InventoryLHLoot.BagCls, target.EntityId, sapi,
            InventoryLHLoot.BagCap, false)
        {
            Map = i => (Own(owner, GlobalConstants.backpackInvClassName), i)
        };
        // Map reads LooseMap live, so RebuildLoose re-points the view at once; indexes past the
        // list map to (null, -1).
        s.Loose = new InventoryLHLoot(InventoryLHLoot.LooseCls, target.EntityId, sapi, InventoryLHLoot.LooseCap, false)
        {
            Map = i => i < s.LooseMap.Count ? s.LooseMap[i] : (null, -1)
        };
        // When the clicked real slot holds a locked hood, the hood system takes it off the
        // captive.
        void LockedClick(IPlayer plr, ItemSlot real)
        {
            if (real?.Itemstack?.Collectible is ItemLHHood && IsLocked(real.Itemstack))
                sapi.ModLoader.GetModSystem<LHHoodSystem>(true)?.TakeOff(owner, false);
        }
        s.Gear.LockedClick = s.Bags.LockedClick = s.Loose.LockedClick = LockedClick;
        RebuildLoose(s);
        sessions[target.EntityId] = s;
        return s;
    }

    static bool InReach(IServerPlayer looter, Entity target, double slack = 0)
        => looter?.Entity != null && target != null
        && looter.Entity.Pos.Dimension == target.Pos.Dimension
        && looter.Entity.Pos.SquareDistanceTo(target.Pos) <= (MaxDist + slack) * (MaxDist + slack);

    /// <summary>Открыть обыск: проверить право и дистанцию, отправить смотрящему разметку.</summary>
    public void Open(IServerPlayer looter, EntityPlayer target)
    {
        if (sapi == null || target == null || looter?.Entity == target) return;
        if (Refuse(looter, target)) return;
        if (!InReach(looter, target)) return;
        var s = GetSession(target);
        if (s == null) return;
        // Refreshing LastActiveMs restarts the 10 s grace that Tick gives a session without looters,
        // leaving time for the client's PacketOpen.
        s.LastActiveMs = sapi.World.ElapsedMilliseconds;
        RebuildLoose(s);
        sapi.Network.GetChannel(Channel).SendPacket(Layout(s), looter);
    }

    static LootLayoutMsg Layout(Session s)
        => new LootLayoutMsg { TargetId = s.Target.EntityId, GearCount = s.Gear.Count, BagContents = BagContents(s), LooseUsed = s.LooseMap.Count };

    public bool OnClientPacket(IServerPlayer looter, EntityPlayer target, int packetid, byte[] data)
    {
        if (sapi == null || looter == null || target == null) return false;
        sessions.TryGetValue(target.EntityId, out var s);
        // Close is handled before any rights check, so a registered looter can always leave.
        if (packetid == PacketClose)
        {
            if (s?.Looters.Contains(looter.PlayerUID) == true) CloseFor(looter, s, false);
            return true;
        }
        // Any packet other than open needs an existing session with this looter already
        // registered; otherwise it is rejected.
        if (packetid != PacketOpen && s == null || (packetid != PacketOpen && !s.Looters.Contains(looter.PlayerUID))) return false;
        // Rights and reach (0.5 slack) are rechecked on every packet. A failing registered looter
        // is closed with notice; anyone else just gets a close message so their dialog goes away.
        if (s == null || !MaySearch(looter, target) || !InReach(looter, target, 0.5))
        {
            if (s?.Looters.Contains(looter.PlayerUID) == true) CloseFor(looter, s, true);
            else sapi.Network.GetChannel(Channel).SendPacket(new LootCloseMsg { TargetId = target.EntityId }, looter);
            return true;
        }
        if (packetid == PacketOpen)
        {
            s.Looters.Add(looter.PlayerUID);
            looter.InventoryManager.OpenInventory(s.Gear);
            looter.InventoryManager.OpenInventory(s.Bags);
            looter.InventoryManager.OpenInventory(s.Loose);
            // Records the counts just sent, so Tick re-sends the layout only when they change.
            s.SentBags = BagContents(s); s.SentLoose = s.LooseMap.Count;
            ForceDirty(s);
            sapi.World.Logger.Audit("{0} opened search of {1}", looter.PlayerName, s.Owner.PlayerName);
            return true;
        }
        int view = packetid / Band;
        var inv = view == ViewGear ? s.Gear : view == ViewBags ? s.Bags : view == ViewLoose ? s.Loose : null;
        if (inv == null) return false;
        // The view's own network util applies the click. Afterwards view slots, the looter's mouse
        // slot and the captive's inventory are marked dirty so both sides see the result.
        try { inv.InvNetworkUtil.HandleClientPacket(looter, packetid % Band, data); }
        catch (Exception ex) { sapi.Logger.Warning("[elbevan] loot packet: {0}", ex.Message); }
        ForceDirty(s);
        try { looter.InventoryManager.MouseItemSlot?.MarkDirty(); } catch { }
        OwnerDirty(s);
        return true;
    }

    /// <summary>Пометить путь «inventory» у обыскиваемого, чтобы изменения его инвентаря разошлись клиентам.</summary>
    static void OwnerDirty(Session s)
    {
        try { s.Owner.Entity?.WatchedAttributes.MarkPathDirty("inventory"); } catch { }
    }

    /// <summary>Пометить все видимые слоты вьюшек грязными, чтобы смотрящие получили текущее состояние.</summary>
    static void ForceDirty(Session s)
    {
        for (int i = 0; i < s.Gear.Count; i++) s.Gear.MarkSlotDirty(i);
        // Only the 4 bag slots plus the current content slots are marked, not all 260.
        int bags = InventoryLHLoot.BagSlots + BagContents(s);
        for (int i = 0; i < bags; i++) s.Bags.MarkSlotDirty(i);
        for (int i = 0; i < s.LooseMap.Count; i++) s.Loose.MarkSlotDirty(i);
    }

    void CloseFor(IServerPlayer looter, Session s, bool notify)
    {
        try
        {
            looter.InventoryManager.CloseInventory(s.Gear);
            looter.InventoryManager.CloseInventory(s.Bags);
            looter.InventoryManager.CloseInventory(s.Loose);
        }
        catch { }
        s.Looters.Remove(looter.PlayerUID);
        // No close packet goes to a looter who is no longer playing.
        if (notify && looter.ConnectionState == EnumClientState.Playing)
            sapi.Network.GetChannel(Channel).SendPacket(new LootCloseMsg { TargetId = s.Target.EntityId }, looter);
    }

    void CloseAll(Session s)
    {
        // Iterates a copy because CloseFor removes uids from Looters.
        foreach (var uid in new List<string>(s.Looters))
            if (sapi.World.PlayerByUid(uid) is IServerPlayer p) CloseFor(p, s, true);
        sessions.Remove(s.Target.EntityId);
    }

    void Tick()
    {
        if (sessions.Count == 0) return;
        long now = sapi.World.ElapsedMilliseconds;
        foreach (var s in new List<Session>(sessions.Values))
        {
            var target = s.Target;
            // The session ends if the captive is dead, disconnected, now controls a different
            // entity, or is no longer bound or shackled.
            if (target == null || !target.Alive || s.Owner.ConnectionState != EnumClientState.Playing
                || s.Owner.Entity != target || !CanBeLooted(target)) { CloseAll(s); continue; }
            foreach (var uid in new List<string>(s.Looters))
                if (sapi.World.PlayerByUid(uid) is not IServerPlayer l || l.ConnectionState != EnumClientState.Playing) s.Looters.Remove(uid);
                else if (!InReach(l, target, 0.5) || !MaySearch(l, target)) CloseFor(l, s, true);
            // While looters remain, LastActiveMs follows now, so an emptied session survives 10 s
            // after the last activity before removal.
            if (s.Looters.Count == 0) { if (now - s.LastActiveMs > 10_000) sessions.Remove(target.EntityId); continue; }
            s.LastActiveMs = now;
            // состав хоттара/бэкпэка мог измениться — переразметить и перерисовать размер
            RebuildLoose(s);
            int bags = BagContents(s);
            // A changed bag or loose count means new slot counts, so every looter gets the new
            // layout and all slots are re-sent; otherwise only changed slots are marked.
            if (bags != s.SentBags || s.LooseMap.Count != s.SentLoose)
            {
                s.SentBags = bags; s.SentLoose = s.LooseMap.Count;
                var layout = Layout(s);
                foreach (var uid in s.Looters)
                    if (sapi.World.PlayerByUid(uid) is IServerPlayer p)
                        sapi.Network.GetChannel(Channel).SendPacket(layout, p);
                ForceDirty(s);
            }
            else
            {
                Compare(s, "g", s.Gear, s.Gear.Count);
                Compare(s, "b", s.Bags, InventoryLHLoot.BagSlots + bags);
                Compare(s, "l", s.Loose, s.LooseMap.Count);
            }
        }
    }

    static void Compare(Session s, string tag, InventoryLHLoot view, int count)
    {
        for (int i = 0; i < count; i++)
        {
            var st = view.Real(i)?.Itemstack;
            string key = tag + i;
            int size = st?.StackSize ?? 0;
            // Keys look like "b12". A slot is re-sent when its stack reference or size differs
            // from the last seen; a stack dropping from 5 to 3 keeps its reference but still
            // counts as changed. On the first pass Last is empty, so every slot is marked.
            if (s.Last.TryGetValue(key, out var last) && ReferenceEquals(last.stack, st) && last.size == size) continue;
            s.Last[key] = (st, size);
            view.MarkSlotDirty(i); // реальный слот изменился — переслать смотрящим
        }
    }

    /// <summary>
    /// Забрать всё себе: сначала слоты «добычи» задом наперёд, потом содержимое сумок бэкпэка
    /// задом наперёд, затем сами сумки. Замкнутое не берётся.
    /// </summary>
    public void LootAll(IServerPlayer looter, EntityPlayer target)
    {
        if (sapi == null || target?.Player is not IServerPlayer owner || looter?.Entity == target) return;
        if (Refuse(looter, target)) return;
        if (!InReach(looter, target)) return;
        var s = GetSession(target);
        if (s == null) return;
        RebuildLoose(s);
        int n = 0;
        // Loose slots go back to front, then backpack contents from the end down to index 4, then
        // bag slots 3..0, so bags are taken only after their contents.
        for (int i = s.LooseMap.Count - 1; i >= 0; i--) n += Take(looter, target, s.Loose.Real(i));
        var bag = Own(owner, GlobalConstants.backpackInvClassName);
        if (bag != null)
        {
            for (int i = bag.Count - 1; i >= InventoryLHLoot.BagSlots; i--) n += Take(looter, target, bag[i]);
            for (int i = Math.Min(InventoryLHLoot.BagSlots, bag.Count) - 1; i >= 0; i--) n += Take(looter, target, bag[i]);
        }
        // n counts stacks taken, including those dropped on the ground.
        if (n == 0) LHNotice.Send(looter, "lhb-empty", "lhinsignia:loot-empty");
        else sapi.World.Logger.Audit("{0} took all ({1} stacks) from bound {2}", looter.PlayerName, n, owner.PlayerName);
        OwnerDirty(s);
    }

    /// <summary>Переложить один слот обыскивающему; замкнутое не берётся.</summary>
    int Take(IServerPlayer looter, Entity target, ItemSlot slot)
    {
        if (slot == null || slot.Empty || IsLocked(slot.Itemstack)) return 0;
        // TakeOutWhole empties the real slot; a stack the looter cannot hold is spawned 0.5 above
        // the captive's position and still counts as taken.
        var st = slot.TakeOutWhole();
        if (st == null) return 0;
        slot.MarkDirty();
        // не влезло обыскивающему — бросить у цели
        if (!looter.InventoryManager.TryGiveItemstack(st, true))
            sapi.World.SpawnItemEntity(st, target.Pos.XYZ.Add(0, 0.5, 0));
        return 1;
    }

    // ====================== ВЬЮХИ-ИНВЕНТОРИ ======================

    sealed class Session
    {
        public EntityPlayer Target; public IServerPlayer Owner; public InventoryLHLoot Gear, Bags, Loose;
        public long LastActiveMs;
        /// <summary>
        /// Each entry pairs a real inventory with a slot index; the entry's position in the list is
        /// the Loose view slot.
        /// </summary>
        public readonly List<(IInventory inv, int slot)> LooseMap = new();
        public readonly HashSet<string> Looters = new();
        /// <summary>
        /// -1 never equals a real count, so the first comparison after creation sees a difference.
        /// </summary>
        public int SentBags = -1, SentLoose = -1;
        /// <summary>
        /// Last stack reference and size per view slot key, used by Compare to find changed real
        /// slots.
        /// </summary>
        public readonly Dictionary<string, (ItemStack stack, int size)> Last = new();
    }

    // ====================== КЛИЕНТ: ДИАЛОГ ======================

    public override void StartClientSide(ICoreClientAPI api)
    {
        capi = api;
        api.Network.GetChannel(Channel).SetMessageHandler<LootLayoutMsg>(OnLayout);
        api.Network.GetChannel(Channel).SetMessageHandler<LootCloseMsg>(msg =>
        {
            // Closes only when the message refers to the open dialog's target.
            if (dlg != null && dlg.TargetId == msg.TargetId) dlg.TryClose();
        });
    }

    void OnLayout(LootLayoutMsg msg)
    {
        // A layout for the open dialog's target resizes it in place; any other layout closes the
        // current dialog and opens a new one.
        if (dlg != null && dlg.IsOpened() && dlg.TargetId == msg.TargetId)
        {
            dlg.SetLayout(msg.BagContents, msg.LooseUsed);
            return;
        }
        dlg?.TryClose();
        var e = capi.World.GetEntityById(msg.TargetId);
        if (e == null) return;
        var opened = new GuiDialogLHLoot(capi, e, msg);
        dlg = opened;
        // Clears dlg only if it still points to this dialog, so closing an older dialog does not
        // drop a newer one.
        opened.OnClosed += () => { if (dlg == opened) dlg = null; };
        opened.TryOpen();
    }

    GuiDialogLHLoot dlg;
}
