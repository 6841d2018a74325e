/*
 * Holds the WantedData of a hung poster and keeps a client-side WantedRenderer in step with it.
 * Data comes from the placed item, is saved in the tree attributes and read back from them. Any
 * reload that changes a field rebuilds the renderer on the client. The renderer is disposed when
 * the block is removed or unloaded.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace ElbeVan.Wanted;

/// <summary>Сущность постера на стене: данные хранятся здесь и переживают
/// выгрузку и перезагрузку чанка.</summary>
public class BlockEntityWantedPoster : BlockEntity
{
    /// <summary>
    /// Null means a blank poster: nothing is saved and no renderer is made.
    /// </summary>
    public WantedData Data;

    private WantedRenderer renderer;

    public override void Initialize(ICoreAPI api)
    {
        base.Initialize(api);
        // FromTreeAttributes skips the renderer while Api is null, so this call builds it for data
        // loaded earlier.
        UpdateRenderer();
    }

    public override void OnBlockPlaced(ItemStack byItemStack = null)
    {
        base.OnBlockPlaced(byItemStack);
        // A blank item leaves Data as it was.
        WantedData d = WantedData.From(byItemStack);
        if (d != null)
        {
            Data = d;
            // A later sync with the same data counts as unchanged, so the renderer is built here.
            UpdateRenderer();
        }
    }

    private void UpdateRenderer()
    {
        if (Api is not ICoreClientAPI capi)
        {
            return;
        }

        // The old renderer is always disposed first, also when Data has become null.
        renderer?.Dispose();
        renderer = null;
        if (Data == null)
        {
            return;
        }

        BlockFacing f = (Block as BlockWantedPoster)?.Facing ?? BlockFacing.NORTH;
        renderer = new WantedRenderer(capi, Pos, f, Data);
    }

    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);
        // With no data nothing is written, so FromTree reads the poster back as blank.
        Data?.WriteTo(tree);
    }

    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
    {
        base.FromTreeAttributes(tree, worldAccessForResolve);
        WantedData incoming = WantedData.FromTree(tree);
        // Every stored field is compared; Parts is compared through PartsKey, so two dictionaries
        // with the same entries count as equal. A change between null and data also counts.
        bool changed = incoming?.PartsKey != Data?.PartsKey
            || incoming?.Name != Data?.Name
            || incoming?.Crime != Data?.Crime
            || incoming?.By != Data?.By
            || incoming?.Alive != Data?.Alive
            || incoming?.Dead != Data?.Dead
            || incoming?.AliveCoin != Data?.AliveCoin
            || incoming?.DeadCoin != Data?.DeadCoin
            || incoming?.Yaw != Data?.Yaw;
        Data = incoming;
        // Rebuilds only on a real change, so resends of the same data keep the existing renderer.
        if (changed && Api != null)
        {
            UpdateRenderer();
        }
    }

    public override void OnBlockRemoved()
    {
        base.OnBlockRemoved();
        renderer?.Dispose();
        renderer = null;
    }

    public override void OnBlockUnloaded()
    {
        base.OnBlockUnloaded();
        renderer?.Dispose();
        renderer = null;
    }
}
