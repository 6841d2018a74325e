/*
 * Debris blocks record when they were made and remove themselves after four hours. The block can't
 * be placed by hand. When broken, it drops itself with the break time copied onto the stack, and
 * both the held stack and the block entity show the material and the elapsed time. The block
 * entity checks every thirty seconds on the server and saves its time under the tree key at.
 */
using LHCore;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace ElbeVan.Evidence;

// осколки разбитого блока: помнят время ломки и через несколько часов исчезают
public class BlockLHDebris : Block
{
    /// <summary>
    /// Falls back to wood when the block has no material variant.
    /// </summary>
    public string Mat => Variant["material"] ?? "wood";

    public override bool TryPlaceBlock(IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack,
                                       BlockSelection blockSel, ref string failureCode)
    {
        failureCode = "__ignore__";
        return false;
    }

    public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer,
                                         float dropQuantityMultiplier = 1)
    {
        // время ломки переносим в выпавший стак
        ItemStack d = new ItemStack(this);
        // The time is zero when there is no debris block entity, and then the stack gets no time
        // attribute.
        long at = (world.BlockAccessor.GetBlockEntity(pos) as BELHDebris)?.AtMs ?? 0L;
        if (at > 0) d.Attributes.SetLong(BELHDebris.AtKey, at);
        return new[] { d };
    }

    public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
    {
        base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
        long at = inSlot?.Itemstack?.Attributes?.GetLong(BELHDebris.AtKey) ?? 0L;
        if (at <= 0) return;
        dsc.AppendLine(Lang.Get("lhinsignia:evid-debris-held", LHEvidenceSystem.MatName(Lang.CurrentLocale, Mat),
            LHEvidenceSystem.AgoText(Lang.CurrentLocale, LHEvidenceSystem.NowMs - at)));
    }
}

// блок-сущность осколков: время ломки и уборка по истечении Hours часов
public class BELHDebris : BlockEntity
{
    public const string AtKey = "lhdebrisAt";
    public const double Hours = 4.0;
    public long AtMs;

    public override void Initialize(ICoreAPI api)
    {
        base.Initialize(api);
        if (api.Side == EnumAppSide.Server)
            RegisterGameTickListener(LHTicks.W("EvidenceBreak:183 Check", Check), 30_000);
    }

    /// <summary>
    /// MarkDirty makes the new time get saved and sent to clients.
    /// </summary>
    public void Refresh(long now)
    {
        AtMs = now;
        MarkDirty();
    }

    private void Check(float dt)
    {
        if (AtMs <= 0) { Refresh(LHEvidenceSystem.NowMs); return; }   // без времени ломки отсчёт начинается сейчас
        // Example: four hours is 14 400 000 ms, so debris made at time 0 is removed by the first
        // check after 14 400 000.
        if (LHEvidenceSystem.NowMs - AtMs > Hours * 3_600_000)
            Api.World.BlockAccessor.SetBlock(0, Pos);
    }

    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);
        tree.SetLong("at", AtMs);
    }

    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
    {
        base.FromTreeAttributes(tree, worldForResolving);
        AtMs = tree.GetLong("at");
    }

    public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
    {
        base.GetBlockInfo(forPlayer, dsc);
        // Debris with no time yet shows no extra line.
        if (AtMs <= 0) return;
        string mat = (Block as BlockLHDebris)?.Mat;
        dsc.AppendLine(Lang.Get("lhinsignia:evid-debris-info", LHEvidenceSystem.MatName(Lang.CurrentLocale, mat),
            LHEvidenceSystem.AgoText(Lang.CurrentLocale, LHEvidenceSystem.NowMs - AtMs)));
    }
}
