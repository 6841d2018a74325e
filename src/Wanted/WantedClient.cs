/*
 * Client side of wanted posters: it registers the network channel, keeps at most one poster dialog
 * open and shares built portraits between posters. Portraits are counted by key: each
 * AcquirePortrait needs one ReleasePortrait with the same key, and the last release disposes the
 * portrait. Dispose closes the dialog, frees every cached portrait whatever its count and clears
 * the painter's paper cache.
 */
using System.Collections.Generic;
using Vintagestory.API.Client;

namespace ElbeVan.Wanted;

/// <summary>Клиентская обвязка «Разыскивается»: канал, кэш портретов, открытый диалог.</summary>
public class WantedClient
{
    public const string Channel = "lhcoins-wanted";

    private readonly ICoreClientAPI capi;

    private readonly IClientNetworkChannel channel;

    private GuiDialog openDialog;

    /// <summary>Сборка портрета дорогая, а один и тот же портрет могут показывать сразу несколько постеров:
    /// один портрет на набор частей, ссылки на него считаются.</summary>
    private readonly Dictionary<string, (Portrait portrait, int refs)> cache = new Dictionary<string, (Portrait portrait, int refs)>();

    public WantedClient(ICoreClientAPI capi)
    {
        this.capi = capi;
        // Only WantedSetPacket is registered, so Send carries nothing else.
        channel = capi.Network.RegisterChannel(Channel).RegisterMessageType<WantedSetPacket>();
    }

    /// <summary>Отправляет постер на сервер.</summary>
    public void Send(WantedData data) => channel.SendPacket(data.ToPacket());

    /// <summary>
    /// On a cache hit, parts are ignored and only the count goes up; e.g. two posters with one key
    /// build once and end with refs 2. A failed build caches nothing, so the next call tries again.
    /// </summary>
    public Portrait AcquirePortrait(string key, Dictionary<string, string> parts)
    {
        if (cache.TryGetValue(key, out var entry))
        {
            cache[key] = (entry.portrait, entry.refs + 1);
            return entry.portrait;
        }

        Portrait portrait = Portrait.Build(capi, parts);
        if (portrait == null)
        {
            return null;
        }

        cache[key] = (portrait, 1);
        return portrait;
    }

    public void ReleasePortrait(string key)
    {
        if (!cache.TryGetValue(key, out var entry))
        {
            return;
        }

        // A count of 1 disposes and removes the portrait; an unknown key is ignored.
        if (entry.refs <= 1)
        {
            entry.portrait.Dispose();
            cache.Remove(key);
            return;
        }

        cache[key] = (entry.portrait, entry.refs - 1);
    }

    public void OpenEditor()
    {
        // The previous dialog is closed first, so the editor and the viewer are never open
        // together.
        openDialog?.TryClose();
        openDialog = new GuiDialogWantedEditor(capi, this);
        openDialog.TryOpen();
    }

    public void OpenView(WantedData data)
    {
        if (data == null)
        {
            return;
        }

        openDialog?.TryClose();
        openDialog = new GuiDialogWantedView(capi, this, data);
        openDialog.TryOpen();
    }

    public void Dispose()
    {
        openDialog?.TryClose();
        foreach (var entry in cache.Values)
        {
            entry.portrait.Dispose();
        }

        cache.Clear();
        PosterPainter.DisposeCache();
    }
}
