/*
 * Registers a seal item and a mark behaviour that is attached to every unstackable collectible,
 * then runs two server flows over one network channel. For sealing, the client names an inventory
 * slot in a SealActMsg, and the server checks the held seal's owner, spends one wax, binds the
 * seal on first use and writes or releases the mark. For filing, a sneaking right-click sends a
 * start message. The server keeps one session per player, advances it on key messages and on a 100
 * ms tick, and pushes state messages that the client draws as a HUD panel. Server state (files,
 * fsapi) and client state (capi, dlg, cli, cliAt) sit in the same instance but are only touched on
 * their own side.
 */
using System.Collections.Generic;
using OpenTK.Mathematics;
using Gui.Rendering.Text;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Layout;
using LHCore;
using LHCore.Ui;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace ElbeVan.Evidence;

/// <summary>
/// Guild seal: lets the holder mark unstackable items with their own name, spending one piece of wax per mark.
/// <para>The seal binds to the first player who uses it; the mark can be released by its owner or filed off
/// with a filer held in the left hand, over a sequence of arrow keys.</para>
/// </summary>
public class LHSealSystem : ModSystem
{
    /// <summary>
    /// One channel carries all four message types, and Start registers them identically on both
    /// sides.
    /// </summary>
    public const string Channel = "lhseal";

    ICoreClientAPI capi;
    SealDialog dlg;

    /// <summary>
    /// Steps is the sequence length, and StepMs is the time allowed per step before FileTick counts
    /// it as a mistake.
    /// </summary>
    public const int Steps = 8;
    public const int StepMs = 1400;
    /// <summary>
    /// Reaching MaxErrors ends the session and scratches the mark. A key pressed sooner than
    /// MinStepMs after the previous step is ignored rather than counted.
    /// </summary>
    public const int MaxErrors = 3;
    public const int MinStepMs = 700;

    public override void Start(ICoreAPI api)
    {
        api.RegisterItemClass("LHInsignia.Seal", typeof(ItemLHSeal));
        api.RegisterCollectibleBehaviorClass("LHInsignia.SealMark", typeof(CollectibleBehaviorLHSealMark));
        api.Network.RegisterChannel(Channel).RegisterMessageType<SealActMsg>()
            .RegisterMessageType<SealFileStartMsg>().RegisterMessageType<SealFileKeyMsg>()
            .RegisterMessageType<SealFileStateMsg>();
    }

    /// <summary>
    /// Runs once assets are final, so every loaded collectible is seen. Only items with a code and
    /// a max stack size of 1 get the mark behaviour, and items that already have it are skipped.
    /// </summary>
    public override void AssetsFinalize(ICoreAPI api)
    {
        int n = 0;
        foreach (CollectibleObject c in api.World.Collectibles)
        {
            try
            {
                if (c?.Code == null || c.HasBehavior<CollectibleBehaviorLHSealMark>()) continue;
                if (c.MaxStackSize > 1) continue;
                // Append builds a new array, and a null behaviour list is treated as empty. A
                // failure on one collectible is logged and the loop moves on.
                c.CollectibleBehaviors = (c.CollectibleBehaviors ?? System.Array.Empty<CollectibleBehavior>()).Append<CollectibleBehavior>(new CollectibleBehaviorLHSealMark(c));
                n++;
            }
            catch (System.Exception e) { api.Logger.Warning("[elbevan] печать: {0}: {1}", c?.Code, e.Message); }
        }
        api.Logger.Notification("[elbevan] печать: отметка у {0} видов вещей", n);
    }

    public override void StartServerSide(ICoreServerAPI api)
    {
        // Exceptions from a bad packet are logged and swallowed so the handler stays registered
        // and working.
        api.Network.GetChannel(Channel).SetMessageHandler<SealActMsg>((plr, m) =>
        {
            try { Act(api, plr, m); }
            catch (System.Exception e) { api.Logger.Warning("[elbevan] печать: {0}", e); }
        });
        StartFileServer(api);
    }

    /// <summary>
    /// Say goes through LHNotice.Send on this channel, while Tell posts a localized chat
    /// notification in the player's own language. Both prefix the key with the lhinsignia domain.
    /// </summary>
    static void Say(IServerPlayer p, string key, params object[] a)
        => LHNotice.Send(p, Channel, "lhinsignia:" + key, a);

    static void Tell(IServerPlayer p, string key, params object[] a)
        => p.SendMessage(GlobalConstants.GeneralChatGroup, Lang.GetL(p.LanguageCode, "lhinsignia:" + key, a), EnumChatType.Notification);

    static void Act(ICoreServerAPI api, IServerPlayer plr, SealActMsg m)
    {
        // The inventory class must be listed in SealMark.InvClasses, and it is then looked up
        // among the player's own inventories.
        if (plr?.Entity == null || m == null || System.Array.IndexOf(SealMark.InvClasses, m.Inv) < 0) return;
        var held = plr.InventoryManager.ActiveHotbarSlot;
        var inv = plr.InventoryManager.GetOwnInventory(m.Inv);
        if (inv == null || m.Slot < 0 || m.Slot >= inv.Count) return;
        var slot = inv[m.Slot];
        var st = slot?.Itemstack;
        // The target must not be the seal's own slot. Its code must also still match what the
        // client sent, so a stack swapped before the packet arrives is left untouched.
        if (slot == held || !SealMark.Sealable(st) || st.Collectible.Code.ToString() != m.Code) return;
        var seal = held?.Itemstack;
        if (seal?.Collectible is not ItemLHSeal) return;
        string owner = seal.Attributes.GetString(ItemLHSeal.OwnerKey);
        // An unbound seal (owner null) may be used by anyone, while a bound one only by its owner.
        if (owner != null && owner != plr.PlayerUID) { Say(plr, "seal-err-notowner"); return; }
        string cur = SealMark.ActiveUid(st);
        if (m.Act == "release")
        {
            // Only the player's own active mark can be released, and any other case returns
            // silently.
            if (cur != plr.PlayerUID) return;
            SealMark.Release(st);
            slot.MarkDirty();
            Tell(plr, "seal-ok-off", st.GetName());
            return;
        }
        if (m.Act != "seal") return;
        // Re-sealing an item that already carries the player's own mark is allowed and spends wax
        // again.
        if (cur != null && cur != plr.PlayerUID) { Say(plr, "seal-err-foreign", SealMark.Name(st)); return; }
        ItemSlot waxSlot = null;
        // Only the first slot returned by WaxSlots is used, and exactly one piece is taken from
        // it.
        foreach (var s in SealMark.WaxSlots(plr)) { waxSlot = s; break; }
        if (waxSlot == null) { Say(plr, "seal-err-nowax"); return; }
        waxSlot.TakeOut(1);
        waxSlot.MarkDirty();
        // On first use the seal binds to whoever stamps with it, and the owner name is stored
        // alongside the UID.
        if (owner == null)
        {
            seal.Attributes.SetString(ItemLHSeal.OwnerKey, plr.PlayerUID);
            seal.Attributes.SetString(ItemLHSeal.OwnerNameKey, plr.PlayerName);
            held.MarkDirty();
            Tell(plr, "seal-ok-bound");
        }
        // The mark records UID, name and the time from LHEvidenceSystem.NowMs.
        SealMark.Put(st, plr.PlayerUID, plr.PlayerName, LHEvidenceSystem.NowMs);
        slot.MarkDirty();
        api.World.PlaySoundAt(new AssetLocation("game:sounds/effect/stonecrush"), plr.Entity, null, true, 8, 0.3f);
        Tell(plr, "seal-ok-on", st.GetName());
    }

    public override void StartClientSide(ICoreClientAPI api)
    {
        capi = api;
        StartFileClient(api);
    }

    /// <summary>Opens the seal window in the requested mode, or switches the already open one to that mode.</summary>
    public void OpenDialog(SealDialog.Mode mode)
    {
        // capi is set only in StartClientSide, so on the server this does nothing.
        if (capi == null) return;
        if (dlg?.IsOpened() == true)
        {
            // Asking for the mode already shown keeps the window, and a different mode closes it
            // and opens a new one.
            if (dlg.Kind == mode) return;
            dlg.TryClose();
        }
        dlg = new SealDialog(capi, mode);
        dlg.TryOpen();
    }

    /// <summary>
    /// This is the client-side sender. capi is null on the server, so there it does nothing, which
    /// keeps it apart from the server-side Send overload.
    /// </summary>
    public void Send(string act, string inv, int slot, string code)
        => capi?.Network.GetChannel(Channel).SendPacket(new SealActMsg { Act = act, Inv = inv, Slot = slot, Code = code });

    // ---------------------------------------------------------------------
    // FILING OFF. A marked item in the active hotbar slot and a filer in the left hand: the mark is filed off
    // over a sequence of arrow keys. Only a sequence without mistakes cleans the mark (SealMark.FileClean);
    // a few mistakes leave traces, too many mistakes or an abort scratch it. One session per player.
    // ---------------------------------------------------------------------
    const string WalkCode = "lhsealfile";
    /// <summary>
    /// Indexed by the direction numbers 0 to 3 that OnKeyDown produces and that Seq holds.
    /// </summary>
    static readonly string[] Arrows = { "↑", "→", "↓", "←" };

    class FileSess
    {
        public int Slot;                  // where the marked item was when it began — the session is over the moment it shifts
        public ItemStack Target;          // and the very same stack — no swaps
        public int[] Seq;                 // the sequence the keys must repeat
        public int Idx, Errors, ErrMask;  // the mask is for the view
        public long StepStart;
        public Vec3d Start;               // the player must not move off this spot
    }

    /// <summary>
    /// Keyed by player UID, so a player can have at most one session.
    /// </summary>
    readonly Dictionary<string, FileSess> files = new Dictionary<string, FileSess>();
    ICoreServerAPI fsapi;
    SealFileStateMsg cli;     // the view's state, or null
    long cliAt;               // when it arrived

    void StartFileServer(ICoreServerAPI api)
    {
        fsapi = api;
        var ch = api.Network.GetChannel(Channel);
        ch.SetMessageHandler<SealFileStartMsg>((plr, m) => Guard(() => FileStart(plr, m)));
        ch.SetMessageHandler<SealFileKeyMsg>((plr, m) => Guard(() => FileKey(plr, m)));
        // The tick resolution of 100 ms bounds how late a timeout is noticed.
        api.Event.RegisterGameTickListener(LHTicks.W("SealFile:71 Guard", f => Guard(FileTick)), 100);
        // A disconnect drops the session without Finish, so the filer takes no wear and the mark
        // stays unchanged. The walkspeed modifier is cleared on the next join instead.
        api.Event.PlayerDisconnect += p => files.Remove(p.PlayerUID);
        api.Event.PlayerNowPlaying += p => LHStats.RemoveIfPresent(p.Entity, "walkspeed", WalkCode); // reconnect — no leftover slowdown
    }

    /// <summary>
    /// Keeps an exception in one handler or tick from escaping into the game loop, and logs it
    /// instead.
    /// </summary>
    void Guard(System.Action a)
    {
        try { a(); }
        catch (System.Exception e) { fsapi?.Logger.Warning("[elbevan] спиливание печати: {0}", e); }
    }

    /// <summary>The single set of conditions for filing off a mark: the marked item is in the active hotbar slot,
    /// a filer is in the left hand, and the player is alive, neither bound nor shackled.</summary>
    public static bool CanStartFile(IPlayer plr)
    {
        var ent = plr?.Entity;
        var st = plr?.InventoryManager?.ActiveHotbarSlot?.Itemstack;
        // The item must actually carry a mark (non-null Uid). Both the client click handler and
        // FileStart use this same check.
        if (ent == null || !ent.Alive || !SealMark.Sealable(st) || SealMark.Uid(st) == null) return false;
        if (!SealMark.IsFiler(ent.LeftHandItemSlot?.Itemstack?.Collectible)) return false;
        return !LHBindSystem.IsBound(ent) && !LHShackleSystem.IsShackled(ent);
    }

    void FileStart(IServerPlayer plr, SealFileStartMsg m)
    {
        // A second start while a session exists is ignored.
        if (plr?.Entity == null || files.ContainsKey(plr.PlayerUID) || !CanStartFile(plr)) return;
        var inv = plr.InventoryManager;
        // The slot number must equal the server's active slot, so switching the hotbar before the
        // packet arrives rejects the start.
        if (m == null || m.Slot != inv.ActiveHotbarSlotNumber) return;
        var rnd = fsapi.World.Rand;
        var seq = new int[Steps];               // the start is random, but it is never the same one twice in a row
        // Adding 1 to 3 modulo 4 always changes the direction, for example a previous value of 3
        // with Next(3) returning 1 gives (3+1+1)%4 = 1.
        for (int i = 0; i < Steps; i++) seq[i] = i == 0 ? rnd.Next(4) : (seq[i - 1] + 1 + rnd.Next(3)) % 4;
        var s = new FileSess
        {
            Slot = inv.ActiveHotbarSlotNumber, Target = inv.ActiveHotbarSlot.Itemstack,
            Seq = seq, StepStart = fsapi.World.ElapsedMilliseconds, Start = plr.Entity.Pos.XYZ,
        };
        files[plr.PlayerUID] = s;
        LHStats.SetIfChanged(plr.Entity, "walkspeed", WalkCode, -1f);   // you cannot walk while you are filing
        Send(plr, s, true);
    }

    void FileKey(IServerPlayer plr, SealFileKeyMsg m)
    {
        if (plr == null || m == null || !files.TryGetValue(plr.PlayerUID, out var s)) return;
        if (!StillValid(plr, s)) { Finish(plr, s, true); return; }
        if (fsapi.World.ElapsedMilliseconds - s.StepStart < MinStepMs) return;   // too early
        // Idx is always below Steps here, because Step finishes the session as soon as Idx reaches
        // Steps.
        Step(plr, s, m.Dir == s.Seq[s.Idx]);
    }

    void Step(IServerPlayer plr, FileSess s, bool ok)
    {
        var ent = plr.Entity;
        if (ok) fsapi.World.PlaySoundAt(new AssetLocation("game:sounds/effect/woodgrind"), ent, null, true, 10, 0.25f);
        else
        {
            s.Errors++;
            // Sets one bit per failed step, so mistakes at steps 1 and 4 give the mask 0b10010 =
            // 18.
            s.ErrMask |= 1 << s.Idx;
            fsapi.World.PlaySoundAt(new AssetLocation("game:sounds/tool/breakreinforced"), ent, null, true, 10, 0.35f);
        }
        s.Idx++;
        // Restarting the step clock here serves both the MinStepMs check and the FileTick timeout.
        s.StepStart = fsapi.World.ElapsedMilliseconds;
        // Three mistakes end the session even in mid-sequence. Otherwise the new state is sent so
        // the client restarts its stripe.
        if (s.Errors >= MaxErrors || s.Idx >= Steps) Finish(plr, s, false);
        else Send(plr, s, true);
    }

    /// <summary>The file session is held only while the starting conditions are held: the marked item is at hand, the filer
    /// is in the left hand, the player is alive and playing, and they have not moved off the spot.</summary>
    bool StillValid(IServerPlayer plr, FileSess s)
    {
        var ent = plr.Entity;
        if (ent == null || !ent.Alive || plr.ConnectionState != EnumClientState.Playing) return false;
        var inv = plr.InventoryManager;
        if (inv.ActiveHotbarSlotNumber != s.Slot || inv.ActiveHotbarSlot.Itemstack != s.Target) return false;
        if (!SealMark.IsFiler(ent.LeftHandItemSlot?.Itemstack?.Collectible)) return false;
        // The squared distance of 2.25 allows the player 1.5 blocks from the starting point.
        return ent.Pos.XYZ.SquareDistanceTo(s.Start) < 2.25;
    }

    void FileTick()
    {
        if (files.Count == 0) return;
        long now = fsapi.World.ElapsedMilliseconds;
        // Iterates a copy, because Remove and Finish change the dictionary during the loop.
        foreach (var kv in new List<KeyValuePair<string, FileSess>>(files))
        {
            if (fsapi.World.PlayerByUid(kv.Key) is not IServerPlayer plr) { files.Remove(kv.Key); continue; }
            var s = kv.Value;
            if (!StillValid(plr, s)) { Finish(plr, s, true); continue; }
            // The timeout fires after StepMs + 150 = 1550 ms and advances the step as a mistake. A
            // player who stays idle is scratched after three timeouts, about 4.65 s.
            if (now - s.StepStart > StepMs + 150) Step(plr, s, false);   // the step timed out — a mistake
        }
    }

    /// <summary>The file is complete: the mark is cleaned (FileClean), filed with traces (File), or — too many mistakes / an abort —
    /// scratched (Scratch). <paramref name="aborted"/> — the session was cut off (item moved, filer gone, player moved or left).</summary>
    void Finish(IServerPlayer plr, FileSess s, bool aborted)
    {
        // The session, the slowdown and the client panel are all cleared before the outcome is
        // decided, whatever that outcome is.
        files.Remove(plr.PlayerUID);
        var ent = plr.Entity;
        if (ent != null) LHStats.RemoveIfPresent(ent, "walkspeed", WalkCode);   // the slowdown goes with it
        Send(plr, s, false);
        var st = s.Target;
        // Progress counts as soon as one step was taken or one mistake made.
        bool touched = s.Idx > 0 || s.Errors > 0;
        if (aborted && !touched) return;               // aborted before the first step — no wear, no trace

        // The filer wears only in a session that actually began.
        var held = plr.InventoryManager?.ActiveHotbarSlot;
        // Compared by reference. If the item left the hand, the filer still wears but the mark is
        // not changed.
        bool same = held != null && held.Itemstack == st;   // the same stack
        var leftSlot = ent?.LeftHandItemSlot;
        // Wear applies only if a filer is still in the left hand.
        if (leftSlot?.Itemstack != null && SealMark.IsFiler(leftSlot.Itemstack.Collectible))
        {
            leftSlot.Itemstack.Collectible.DamageItem(fsapi.World, ent, leftSlot, 1, true);
            leftSlot.MarkDirty();
        }
        if (!same) return;

        string nm = st.GetName();
        string code = st.Collectible.Code.ToString();
        // An abort after progress, or three mistakes, scratches the mark. Zero mistakes cleans it,
        // and one or two leave traces.
        if (aborted || s.Errors >= MaxErrors)
        {
            SealMark.Scratch(st);
            Tell(plr, "seal-file-fail");
            fsapi.World.Logger.Audit("[elbevan] {0} сорвался, спиливая печать с {1} (ошибок {2})", plr.PlayerName, code, s.Errors);
        }
        else if (s.Errors == 0)
        {
            SealMark.FileClean(st);
            Tell(plr, "seal-file-clean", nm);
            fsapi.World.Logger.Audit("[elbevan] {0} чисто спилил печать с {1}", plr.PlayerName, code);
        }
        else
        {
            SealMark.File(st);                         // filed off, with traces
            Tell(plr, "seal-file-traces", nm, s.Errors);
            fsapi.World.Logger.Audit("[elbevan] {0} спилил печать с {1}, следы (ошибок {2})", plr.PlayerName, code, s.Errors);
        }
        // Marks the hand slot dirty so the changed mark attributes reach the client.
        held.MarkDirty();
    }

    /// <summary>
    /// Once Idx passes the end, Next falls back to 0. That only happens in the final inactive
    /// message.
    /// </summary>
    void Send(IServerPlayer plr, FileSess s, bool active)
        => fsapi.Network.GetChannel(Channel).SendPacket(new SealFileStateMsg
        {
            Active = active, Next = s.Idx < s.Seq.Length ? s.Seq[s.Idx] : 0,
            Total = s.Seq.Length, Idx = s.Idx, ErrMask = s.ErrMask, Errors = s.Errors, StepMs = StepMs,
        }, plr);

    void StartFileClient(ICoreClientAPI api)
    {
        api.Network.GetChannel(Channel).SetMessageHandler<SealFileStateMsg>(m =>
        {
            // Setting cli to null makes FilePanel return null, which removes the panel.
            cli = m != null && m.Active ? m : null;     // the view is always the latest state; Active=false — the bar is shut down
            // Arrival time on the client clock, which the stripe counts down from.
            cliAt = api.World.ElapsedMilliseconds;
        });
        api.Event.MouseDown += OnMouseDown;
        api.Event.KeyDown += OnKeyDown;
        LhHud.Add(api, FilePanel, 6);
    }

    // Filing starts with the right mouse button while sneaking, under the same conditions the server checks.
    void OnMouseDown(MouseEvent e)
    {
        // The mouse must be grabbed, so clicks in open GUIs are ignored, and no start is sent
        // while a panel is shown.
        if (e.Button != EnumMouseButton.Right || capi?.Input.MouseGrabbed != true || cli != null) return;   // cli != null — already filing
        var plr = capi.World.Player;
        if (plr == null || plr.Entity?.Controls.Sneak != true || !CanStartFile(plr)) return;
        e.Handled = true;
        // The server repeats every check. This one only spares a packet the server would refuse.
        capi.Network.GetChannel(Channel).SendPacket(new SealFileStartMsg { Slot = plr.InventoryManager.ActiveHotbarSlotNumber });
    }

    void OnKeyDown(KeyEvent e)
    {
        if (cli == null || capi?.Input.MouseGrabbed != true) return;
        // Arrow keys ↑ → ↓ ← give the direction of the step.
        int dir = e.KeyCode == (int)GlKeys.Up ? 0 : e.KeyCode == (int)GlKeys.Right ? 1 : e.KeyCode == (int)GlKeys.Down ? 2 : e.KeyCode == (int)GlKeys.Left ? 3 : -1;
        if (dir < 0) return;
        e.Handled = true;   // eaten, so that the keys do nothing else while filing
        capi.Network.GetChannel(Channel).SendPacket(new SealFileKeyMsg { Dir = dir });
    }

    Widget FilePanel()
    {
        var s = cli;
        if (s == null || s.Total <= 0) return null;
        // Capped at Steps so the ErrMask bit positions stay within the drawn cells.
        int n = System.Math.Min(s.Total, Steps);
        var cells = new List<Widget>();
        for (int i = 0; i < n; i++)
        {
            // The current cell is lit, earlier ones count as done, and failed ones are picked out
            // by their ErrMask bit.
            bool lit = i == s.Idx, done = i < s.Idx, err = (s.ErrMask & (1 << i)) != 0;
            string look = lit ? "plate-lit" : done ? "plate-press" : "plate-rest";
            var col = lit ? Pal.Hex("fff3d6") : err ? Pal.Danger : done ? Pal.Muted : Pal.ParchmentDim;
            // Masking with 3 keeps the index inside Arrows.
            string t = lit ? Arrows[s.Next & 3] : done ? "·" : "";
            cells.Add(new Surface(Looks.Key(look), new Center(new Text(t, T.Plate(lit ? 22 : 17, col))),
                lit ? 50 : 42, lit ? 44 : 36));
        }
        // The stripe drains to the end of the step, counted on the client.
        float frac = GameMath.Clamp((s.StepMs - (capi.World.ElapsedMilliseconds - cliAt)) / (float)System.Math.Max(1, s.StepMs), 0f, 1f);
        // Zero errors use the dim colour, one error uses yellow, and two or more (MaxErrors - 1)
        // use the danger colour.
        var errColor = s.Errors == 0 ? Pal.ParchmentDim : s.Errors >= MaxErrors - 1 ? Pal.Danger : Pal.Hex("f0d070");
        // frac sets both the fill of the Tube and its colour, so 700 ms after a state arrives with
        // StepMs 1400 the bar is half full.
        return HudPanel.Action(W.ColC(8,
            HudPanel.Line(Lang.Get("lhinsignia:seal-file-title"), HudPanel.Title(), 420f),
            W.Rule(420f),
            new Row(AxGap: 6, items: cells),
            new Tube(frac, Pal.Mix(Pal.Danger, Pal.Hex("c8aa5a"), frac), 420f, 1f, Cap: -1, Brd: null),
            HudPanel.Line(Lang.Get("lhinsignia:seal-file-errors", s.Errors, MaxErrors), T.Centered(T.Body(15f, errColor)), 420f),
            JUi.NoteC(Lang.Get("lhinsignia:seal-file-hint"), 420f)));
    }
}
