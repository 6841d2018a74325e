/*
 * The client half of the lhevidence channel. The loot window's evidence tab asks for a read-out
 * of its target; the reply goes to the open loot window with that target. The player's own
 * evidence status (hot and cold counts, time until the freshest mark cools) shows on the HUD while
 * there is any. Several clients may share one process, so each keeps its own state and the static
 * request goes out through the client whose loot window shows that target.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Gui.Widgets.Framework;
using LHCore.Ui;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace ElbeVan.Evidence;

/// <summary>Client: inspect requests and replies, and the own-evidence HUD panel.</summary>
public class LHEvidenceClientSystem : ModSystem
{
    static readonly List<LHEvidenceClientSystem> clients = new List<LHEvidenceClientSystem>();
    /// <summary>The loot system keeps its open window private; this reads it.</summary>
    static readonly FieldInfo LootDlg = typeof(LHLootSystem).GetField("dlg", BindingFlags.Instance | BindingFlags.NonPublic);

    ICoreClientAPI capi;
    IClientNetworkChannel ch;
    EvSelfMsg self;
    long selfAtMs;

    public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Client;

    public override void StartClientSide(ICoreClientAPI api)
    {
        capi = api;
        // LHEvidenceSystem.Start registers the channel and its types on this side too.
        ch = api.Network.GetChannel(LHEvidenceSystem.Channel)
            ?? api.Network.RegisterChannel(LHEvidenceSystem.Channel)
                .RegisterMessageType<EvSelfMsg>().RegisterMessageType<EvInspectReq>().RegisterMessageType<EvInspectMsg>();
        ch.SetMessageHandler<EvSelfMsg>(OnSelf);
        ch.SetMessageHandler<EvInspectMsg>(OnInspect);
        LhHud.Add(api, SelfPanel, 7);
        lock (clients) clients.Add(this);
    }

    public override void Dispose()
    {
        lock (clients) clients.Remove(this);
    }

    /// <summary>
    /// Asks the server for the read-out of the searched player. Sent by every client whose open
    /// loot window shows that target (a focused one wins when there are several).
    /// </summary>
    public static void RequestInspect(long targetId)
    {
        var open = new List<LHEvidenceClientSystem>();
        lock (clients)
            foreach (var c in clients)
                if (c.OpenLoot(targetId) != null) open.Add(c);
        var focused = open.FindAll(c => c.OpenLoot(targetId).focused);
        foreach (var c in focused.Count > 0 ? focused : open)
            c.ch.SendPacket(new EvInspectReq { TargetId = targetId });
    }

    GuiDialogLHLoot OpenLoot(long targetId)
    {
        var loot = capi.ModLoader.GetModSystem<LHLootSystem>();
        var dlg = loot == null ? null : LootDlg?.GetValue(loot) as GuiDialogLHLoot;
        return dlg != null && dlg.TargetId == targetId && dlg.IsOpened() ? dlg : null;
    }

    void OnInspect(EvInspectMsg m)
    {
        if (m == null) return;
        OpenLoot(m.TargetId)?.ShowEvidence(m.Text ?? "");
    }

    void OnSelf(EvSelfMsg m)
    {
        self = m;
        selfAtMs = capi.World.ElapsedMilliseconds;
    }

    /// <summary>Hidden while the player has no evidence on them; the hot time counts down locally.</summary>
    Widget SelfPanel()
    {
        var s = self;
        if (s == null || s.Hot + s.Cold <= 0) return null;
        const float Wd = 320f;
        var lines = new List<Widget>
        {
            HudPanel.Line(Lang.Get("lhinsignia:evid-self-title"), HudPanel.Title(s.Hot > 0 ? Pal.Danger : null), Wd),
            W.Rule(Wd),
            HudPanel.Line(Lang.Get("lhinsignia:evid-self-counts", s.Hot, s.Cold), T.Centered(T.Body(14f, Pal.Parchment)), Wd),
        };
        if (s.Hot > 0)
        {
            long left = Math.Max(0, s.HotLeftMs - (capi.World.ElapsedMilliseconds - selfAtMs));
            float frac = s.HotTotalMs > 0 ? Math.Clamp(left / (float)s.HotTotalMs, 0f, 1f) : 0f;
            long min = (left + 59999) / 60000;
            lines.Add(new Tube(frac, Pal.Danger, Wd, 2f));
            lines.Add(HudPanel.Line(Lang.Get("lhinsignia:evid-self-left", min / 60, min % 60), T.Centered(T.Body(13f, Pal.ParchmentDim)), Wd));
        }
        return HudPanel.Action(W.ColC(6, lines.ToArray()));
    }
}
