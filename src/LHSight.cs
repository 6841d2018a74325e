/*
 * Tests whether a straight line from a point reaches a target entity without passing through
 * blocks that have collision boxes, sampling the target at 60% and 90% of its selection box
 * height.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace ElbeVan
{
    public static class LHSight
    {
        private static readonly double[] Heights = { 0.6, 0.9 };

        public static Vec3d Eye(Entity e) => e.Pos.XYZ.Add(0, e.LocalEyePos?.Y ?? 1.5, 0);

        public static bool Clear(IWorldAccessor world, Vec3d from, Entity target)
        {
            // Missing inputs and ray trace failures count as clear, and a single unobstructed
            // sample height is enough.
            if (world == null || from == null || target == null) return true;
            double boxHeight = target.SelectionBox?.Y2 ?? 1.0;
            foreach (double h in Heights)
            {
                var to = target.Pos.XYZ.Add(0, boxHeight * h, 0);
                BlockSelection bs = null;
                EntitySelection es = null;
                try
                {
                    // The entity filter rejects every entity, so other creatures never block
                    // sight.
                    world.RayTraceForSelection(from, to, ref bs, ref es,
                        (pos, block) => block?.CollisionBoxes != null && block.CollisionBoxes.Length > 0,
                        _ => false);
                }
                catch (Exception) { return true; }
                if (bs == null) return true;
            }
            return false;
        }
    }
}
