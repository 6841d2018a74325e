/*
 * Plays particles and sounds on every online player near the local one when a brand is heating,
 * when a brand is finished and when bonds are strained, and feeds the local player's screen
 * effects. Server code uses only the static helpers, which write a heat float and two growing
 * counters into WatchedAttributes. The client ticks every 50 ms and draws smoke while heat is
 * present. It also compares each counter with the value it last saw for that entity and plays a
 * one-off burst when the counter has gone up. For the local player, the flash and pulse levels set
 * by those bursts decay each tick and are written into ScreenFx.Target, together with heat and
 * bind progress.
 */
using System;
using System.Collections.Generic;
using LHCore;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace ElbeVan
{
    /// <summary>
    /// Видимые и слышимые следы пут и клейма: дым и искры у лица при горячем клейме,
    /// волокна и скрип верёвки у запястий при натяжении. Рисуется для каждого игрока
    /// в пределах 40 блоков; своему игроку — ещё и экранные эффекты через <see cref="ScreenFx"/>.
    /// </summary>
    public class LHRestraintFx : ModSystem
    {
        /// <summary>
        /// These keys live in WatchedAttributes, so values written on the server reach clients. The
        /// strain and brand keys hold counters that only grow, and the heat key holds a float that
        /// is absent while cold.
        /// </summary>
        public const string StrainKey = "lhstrainN";
        public const string HeatKey = "lhbrandHeat";
        public const string BrandedKey = "lhbrandN";

        private ICoreClientAPI capi;

        /// <summary>Сервер отдаёт накопленные счётчики, клиент реагирует на их рост.
        /// <c>nextCreak</c> ограничивает частоту скрипа верёвки для каждой сущности.</summary>
        private readonly Dictionary<long, int> seenStrain = new Dictionary<long, int>();
        /// <summary>
        /// Holds the last counter seen per entity id. An id seen for the first time only records a
        /// baseline, so a player who arrives with an old count plays no effect.
        /// </summary>
        private readonly Dictionary<long, int> seenBrand = new Dictionary<long, int>();
        private readonly Dictionary<long, double> nextCreak = new Dictionary<long, double>();
        /// <summary>
        /// Base creak gap in seconds. Tick adds a random 0 to 0.4, so creaks from one entity come
        /// 0.9 to 1.3 s apart.
        /// </summary>
        private const double CreakGap = 0.9;

        /// <summary>
        /// Levels for the local player only; a burst sets them to 1 and Tick decays them.
        /// </summary>
        private float burnFlash;
        private float strainPulse;
        private SimpleParticleProperties smoke, spark, fibre;
        private readonly Random rnd = new Random();
        /// <summary>
        /// One sizzle timer shared by all heated players in range, not one per entity.
        /// </summary>
        private double nextSizzle;

        /// <summary>Серверный счётчик натяжения пут: каждый вызов прибавляет единицу.</summary>
        public static void Strain(Entity e)
        {
            if (e?.World?.Side != EnumAppSide.Server) return;
            // Several calls between two client ticks raise the count by several but play only one
            // burst, because the client reacts only to the count going up.
            e.WatchedAttributes.SetInt(StrainKey, e.WatchedAttributes.GetInt(StrainKey, 0) + 1);
        }

        /// <summary>Нагрев клейма на сервере: ноль и меньше снимает ключ, мелкие изменения
        /// (меньше 0.1) при уже горячем клейме не отправляются.</summary>
        public static void BrandHeat(Entity e, float k)
        {
            if (e?.World?.Side != EnumAppSide.Server) return;
            float old = e.WatchedAttributes.GetFloat(HeatKey, 0);
            if (k <= 0)
            {
                if (old > 0) e.WatchedAttributes.RemoveAttribute(HeatKey);
                return;
            }
            // Example: old 0.5 and k 0.55 differ by 0.05 and are skipped, while old 0 and k 0.55
            // are written. A k of 0 or less removes the key only when it is present, so a cold
            // entity gets no write.
            if (Math.Abs(old - k) < 0.1f && old > 0) return;
            e.WatchedAttributes.SetFloat(HeatKey, k);
        }

        /// <summary>Клеймо поставлено: нагрев снимается, счётчик клейма растёт.</summary>
        public static void Branded(Entity e)
        {
            if (e?.World?.Side != EnumAppSide.Server) return;
            // Removing heat here stops the smoke loop on clients at the same moment the counter
            // rise plays the one-off burst.
            e.WatchedAttributes.RemoveAttribute(HeatKey);

            e.WatchedAttributes.SetInt(BrandedKey, e.WatchedAttributes.GetInt(BrandedKey, 0) + 1);
        }

        /// <summary>
        /// Only the client instance loads. The static helpers above need no instance and are called
        /// from server code.
        /// </summary>
        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Client;

        public override void StartClientSide(ICoreClientAPI api)
        {
            // Tick and Sound depend on capi. The position and velocity vectors in the particle
            // sets below are overwritten in Tick before each spawn, so one set serves every
            // player.
            capi = api;
            // Белый до серого, поднимается вверх — «пар».
            smoke = new SimpleParticleProperties
            {
                MinQuantity = 1, AddQuantity = 1,
                Color = ColorUtil.ToRgba(110, 120, 118, 122),
                MinPos = new Vec3d(), AddPos = new Vec3d(),
                MinVelocity = new Vec3f(), AddVelocity = new Vec3f(),
                LifeLength = 1.6f, addLifeLength = 1.2f,
                MinSize = 0.2f, MaxSize = 0.4f,
                GravityEffect = -0.02f,
                ParticleModel = EnumParticleModel.Quad,
                SelfPropelled = true,
                WindAffected = true,
                OpacityEvolve = EvolvingNatFloat.create(EnumTransformFunction.LINEAR, -60f),
                SizeEvolve = EvolvingNatFloat.create(EnumTransformFunction.LINEAR, 1.4f),
            };
            spark = new SimpleParticleProperties
            {
                MinQuantity = 1, AddQuantity = 2,
                Color = ColorUtil.ToRgba(255, 255, 200, 90),
                MinPos = new Vec3d(), AddPos = new Vec3d(),
                MinVelocity = new Vec3f(), AddVelocity = new Vec3f(),
                LifeLength = 0.35f, addLifeLength = 0.3f,
                MinSize = 0.08f, MaxSize = 0.14f,
                GravityEffect = 0.4f,
                ParticleModel = EnumParticleModel.Cube,
                VertexFlags = 200,
            };
            fibre = new SimpleParticleProperties
            {
                MinQuantity = 2, AddQuantity = 3,
                Color = ColorUtil.ToRgba(255, 168, 140, 92),
                MinPos = new Vec3d(), AddPos = new Vec3d(),
                MinVelocity = new Vec3f(), AddVelocity = new Vec3f(),
                LifeLength = 0.8f, addLifeLength = 0.6f,
                MinSize = 0.06f, MaxSize = 0.12f,
                GravityEffect = 0.5f,
                ParticleModel = EnumParticleModel.Cube,
                WithTerrainCollision = true,
            };
            // At 50 ms this is about 20 ticks a second, which sets how dense the continuous heat
            // smoke is.
            api.Event.RegisterGameTickListener(LHTicks.W("RestraintFx:91 Tick", Tick), 50);

            // Ушедший игрок снимает свои запомненные счётчики.
            api.Event.OnEntityDespawn += (e, _) =>
            {
                // Non-player entities never enter the dictionaries, because Tick walks only online
                // players.
                if (!(e is EntityPlayer)) return;
                seenStrain.Remove(e.EntityId);
                seenBrand.Remove(e.EntityId);
                nextCreak.Remove(e.EntityId);
            };
        }

        /// <summary>Точка перед лицом, чуть ниже глаз.</summary>
        private static Vec3d Face(Entity e)
        {
            var v = e.Pos.GetViewVector();
            // Falls back to 1.5 blocks when there is no eye position. The point lies 0.25 blocks
            // along the view direction horizontally and 0.08 below the eyes.
            double eye = e.LocalEyePos?.Y ?? 1.5;
            return e.Pos.XYZ.Add(v.X * 0.25, eye - 0.08, v.Z * 0.25);
        }

        private static Vec3d Wrists(Entity e)
        {
            // Mirrors Face: 0.25 blocks opposite the view direction and 0.95 up.
            var v = e.Pos.GetViewVector();
            // Руки заведены за спину.
            return e.Pos.XYZ.Add(-v.X * 0.25, 0.95, -v.Z * 0.25);
        }

        private void Sound(string path, Vec3d at, float vol, float range = 16f)
        {
            // Pitch is randomised, and the audible range defaults to 16 blocks.
            capi.World.PlaySoundAt(new AssetLocation(path), at.X, at.Y, at.Z, null, true, range, vol);
        }

        private void Tick(float dt)
        {
            try
            {
                var me = capi.World?.Player?.Entity;
                if (me == null) return;
                // burnFlash falls from 1 to 0 over 6 s, and strainPulse falls over 0.4 s.
                burnFlash = Math.Max(0, burnFlash - dt / 6f);
                strainPulse = Math.Max(0, strainPulse - dt * 2.5f);
                double now = capi.World.ElapsedMilliseconds / 1000.0;

                foreach (var p in capi.World.AllOnlinePlayers)
                {
                    var e = p?.Entity;
                    // Only players in the viewer's dimension within 40 blocks (squared distance
                    // 1600) are handled. Skipped players keep their old seen values, so a count
                    // that rose while they were away plays once they are back in range.
                    if (e == null || e.Pos.Dimension != me.Pos.Dimension
                        || e.Pos.SquareDistanceTo(me.Pos) > 40f * 40f) continue;
                    long id = e.EntityId;
                    var w = e.WatchedAttributes;

                    if (w.GetFloat(HeatKey, 0) > 0)
                    {
                        var f = Face(e);
                        smoke.MinPos.Set(f.X - 0.05, f.Y - 0.05, f.Z - 0.05);
                        smoke.AddPos.Set(0.1, 0.1, 0.1);
                        smoke.MinVelocity.Set(-0.04f, 0.18f, -0.04f);
                        smoke.AddVelocity.Set(0.08f, 0.12f, 0.08f);
                        capi.World.SpawnParticles(smoke);
                        // About 35% of ticks add one to three sparks on top of the smoke.
                        if (rnd.NextDouble() < 0.35)
                        {
                            spark.MinPos.Set(f.X - 0.03, f.Y - 0.03, f.Z - 0.03);
                            spark.AddPos.Set(0.06, 0.06, 0.06);
                            spark.MinVelocity.Set(-0.6f, 0.1f, -0.6f);
                            spark.AddVelocity.Set(1.2f, 0.8f, 1.2f);
                            capi.World.SpawnParticles(spark);
                        }
                        // Sizzles play at most once every 0.45 s.
                        if (now >= nextSizzle)
                        {
                            nextSizzle = now + 0.45;
                            Sound("game:sounds/sizzle", f, 0.5f);
                        }
                    }

                    int b = w.GetInt(BrandedKey, 0);
                    // Fires only when a baseline exists and the counter has grown; a jump by two
                    // still plays one burst.
                    if (seenBrand.TryGetValue(id, out int pb) && b > pb)
                    {
                        var f = Face(e);
                        for (int i = 0; i < 4; i++)
                        {
                            smoke.MinPos.Set(f.X - 0.15, f.Y - 0.10, f.Z - 0.15);
                            smoke.AddPos.Set(0.3, 0.2, 0.3);
                            smoke.MinVelocity.Set(-0.1f, 0.25f, -0.1f);
                            smoke.AddVelocity.Set(0.2f, 0.2f, 0.2f);
                            capi.World.SpawnParticles(smoke);
                        }
                        // шипение гаснущего железа и крик боли
                        Sound("game:sounds/effect/extinguish1", f, 0.9f);
                        // rnd.Next(2) is 0 or 1, which picks hurt1 or hurt2.
                        Sound("game:sounds/player/hurt" + (1 + rnd.Next(2)), f, 0.8f);
                        if (e == me) { burnFlash = 1f; capi.World.AddCameraShake(0.5f); }
                    }
                    // The baseline is written for every visited player, including on first sight.
                    seenBrand[id] = b;

                    int s = w.GetInt(StrainKey, 0);
                    if (seenStrain.TryGetValue(id, out int ps) && s > ps)
                    {
                        var wr = Wrists(e);
                        // The creak is throttled per entity, but fibres spawn on every increase.
                        if (!nextCreak.TryGetValue(id, out double nc) || now >= nc)
                        {
                            nextCreak[id] = now + CreakGap + 0.4 * rnd.NextDouble();
                            Sound("game:sounds/effect/ropestretch", wr, 0.12f + 0.08f * (float)rnd.NextDouble(), 8f);
                        }
                        fibre.MinPos.Set(wr.X - 0.12, wr.Y - 0.05, wr.Z - 0.12);
                        fibre.AddPos.Set(0.24, 0.1, 0.24);
                        fibre.MinVelocity.Set(-0.6f, 0.2f, -0.6f);
                        fibre.AddVelocity.Set(1.2f, 0.8f, 1.2f);
                        capi.World.SpawnParticles(fibre);
                        if (e == me) { strainPulse = 1f; capi.World.AddCameraShake(0.12f); }
                    }
                    seenStrain[id] = s;
                }

                var wm = me.WatchedAttributes;
                // Example: lhbindProg 0.3 and lhropeProg 0.8 give max(0.3, 0.48) = 0.48.
                float hold = Math.Max(wm.GetFloat("lhbindProg", 0), wm.GetFloat("lhropeProg", 0) * 0.6f);
                var fx = ScreenFx.Target;
                // The local player's heat, capped at 1, goes into slot 16; slots 17 and 18 take
                // the decaying flash and pulse.
                fx[16] = Math.Min(1f, wm.GetFloat(HeatKey, 0));
                // Под эффектом «brave» вспышки вдвое слабее.
                float brave = LHKeys.VervaFx(me, "brave") > 0 ? 0.5f : 1f;
                fx[17] = burnFlash * brave;
                fx[18] = strainPulse * brave;
                fx[19] = Math.Min(1f, hold);

                // While the local player's heat is above zero, about 30% of ticks add a small
                // shake.
                if (fx[16] > 0 && rnd.NextDouble() < 0.3) capi.World.AddCameraShake(0.06f);
            }
            catch (Exception) { }
        }
    }
}
