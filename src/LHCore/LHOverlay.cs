/*
 * Client screen overlays. LHOverlay keeps, per client, one Ortho renderer that eases the screen
 * effect levels of ScreenFx toward their targets and draws them as tinted full-screen quads, and
 * draws the hold ring while Hold is above zero. LHOverlayHud lets a system draw its own overlay
 * (the hood's sack) in the same stage; Sack draws through whichever client is rendering.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace LHCore
{
	/// <summary>
	/// Screen effect levels 0..1 by slot, written by the systems each tick (14 knock-out dark,
	/// 16 heat, 17 burn flash, 18 strain pulse, 19 bind hold) and drawn by LHOverlay.
	/// </summary>
	public static class ScreenFx
	{
		public const int Slots = 24;
		public static float[] Target { get; } = new float[Slots];

		/// <summary>Colour of each slot's quad (r, g, b, alpha at level 1).</summary>
		internal static readonly float[][] Tint = Build();

		static float[][] Build()
		{
			var t = new float[Slots][];
			for (int i = 0; i < Slots; i++) t[i] = new[] { 0f, 0f, 0f, 0.6f };
			t[14] = new[] { 0f, 0f, 0f, 0.92f };      // knocked out: near black
			t[16] = new[] { 0.85f, 0.25f, 0.05f, 0.35f };   // heat
			t[17] = new[] { 1f, 0.85f, 0.6f, 0.55f };  // burn flash
			t[18] = new[] { 0.6f, 0.05f, 0.05f, 0.4f };   // strain pulse
			t[19] = new[] { 0.2f, 0.12f, 0.05f, 0.3f };   // held by a rope
			return t;
		}
	}

	/// <summary>The client overlays: hold ring, screen effects and the sack over the eyes.</summary>
	public static class LHOverlay
	{
		/// <summary>Progress of a press-and-hold action, 0..1; 0 hides the ring.</summary>
		public static float Hold { get; set; }

		static readonly Dictionary<ICoreClientAPI, OverlayState> states = new Dictionary<ICoreClientAPI, OverlayState>();
		/// <summary>The client whose overlay frame is being drawn, for Sack.</summary>
		[ThreadStatic] internal static ICoreClientAPI Drawing;

		/// <summary>Safe to call many times: each client gets its renderer and textures once.</summary>
		public static void Init(ICoreClientAPI capi) => StateOf(capi);

		internal static OverlayState StateOf(ICoreClientAPI capi)
		{
			if (capi == null) return null;
			lock (states)
			{
				if (states.TryGetValue(capi, out var st)) return st;
				st = new OverlayState(capi);
				states[capi] = st;
				capi.Event.LeaveWorld += () => Release(capi);
				return st;
			}
		}

		static void Release(ICoreClientAPI capi)
		{
			OverlayState st;
			lock (states)
			{
				if (!states.TryGetValue(capi, out st)) return;
				states.Remove(capi);
			}
			st.Dispose();
		}

		/// <summary>Drops every client's overlay; does nothing where none was made (the server).</summary>
		public static void Dispose()
		{
			List<OverlayState> all;
			lock (states)
			{
				all = new List<OverlayState>(states.Values);
				states.Clear();
			}
			foreach (var st in all) st.Dispose();
			if (all.Count > 0) Hold = 0;
		}

		/// <summary>Draws the sack weave over the whole frame in the given light tint.</summary>
		public static void Sack(float width, float height, Vec4f tint)
		{
			OverlayState st = StateOf(Drawing);
			if (st == null)
			{
				lock (states) { if (states.Count == 1) foreach (var s in states.Values) st = s; }
			}
			st?.DrawSack(width, height, tint);
		}

		internal sealed class OverlayState : IRenderer
		{
			const int Dots = 32;
			readonly ICoreClientAPI capi;
			readonly LoadedTexture white, sack;
			readonly float[] level = new float[ScreenFx.Slots];
			internal readonly List<IRenderer> huds = new List<IRenderer>();

			public OverlayState(ICoreClientAPI capi)
			{
				this.capi = capi;
				white = new LoadedTexture(capi) { Width = 1, Height = 1 };
				capi.Render.LoadOrUpdateTextureFromRgba(new[] { -1 }, false, 0, ref white);
				sack = new LoadedTexture(capi) { Width = 64, Height = 64 };
				capi.Render.LoadOrUpdateTextureFromRgba(Weave(64), true, 0, ref sack);
				capi.Event.RegisterRenderer(this, EnumRenderStage.Ortho, "lhoverlay");
			}

			public double RenderOrder => 1.0;
			public int RenderRange => 0;

			public void OnRenderFrame(float dt, EnumRenderStage stage)
			{
				float w = capi.Render.FrameWidth, h = capi.Render.FrameHeight;
				// Levels ease toward their targets at 6 per second, so a flash fades over a few frames.
				float k = Math.Min(1f, dt * 6f);
				for (int i = 0; i < level.Length; i++)
				{
					level[i] += (Math.Clamp(ScreenFx.Target[i], 0f, 1f) - level[i]) * k;
					if (level[i] < 0.003f) continue;
					float[] c = ScreenFx.Tint[i];
					capi.Render.Render2DTexture(white.TextureId, 0, 0, w, h, 60, new Vec4f(c[0], c[1], c[2], c[3] * level[i]));
				}
				float hold = Math.Clamp(Hold, 0f, 1f);
				if (hold <= 0) return;
				// The ring: lit dots clockwise from the top, one per 1/32 of the hold.
				float r = Math.Min(w, h) * 0.045f, dot = Math.Max(3f, r * 0.16f);
				int lit = (int)Math.Ceiling(hold * Dots);
				for (int i = 0; i < Dots; i++)
				{
					double a = i * 2 * Math.PI / Dots;
					float x = w / 2 + (float)Math.Sin(a) * r - dot / 2, y = h / 2 - (float)Math.Cos(a) * r - dot / 2;
					var col = i < lit ? new Vec4f(0.84f, 0.7f, 0.43f, 0.95f) : new Vec4f(0.2f, 0.17f, 0.12f, 0.5f);
					capi.Render.Render2DTexture(white.TextureId, x, y, dot, dot, 70, col);
				}
			}

			public void DrawSack(float w, float h, Vec4f tint)
				=> capi.Render.Render2DTexture(sack.TextureId, 0, 0, w, h, 50, tint);

			public void Dispose()
			{
				capi.Event.UnregisterRenderer(this, EnumRenderStage.Ortho);
				foreach (var r in huds) capi.Event.UnregisterRenderer(r, EnumRenderStage.Ortho);
				huds.Clear();
				white.Dispose();
				sack.Dispose();
			}

			/// <summary>A coarse burlap weave: dark gaps, warm threads, a few light holes.</summary>
			static int[] Weave(int n)
			{
				var px = new int[n * n];
				var rnd = new Random(7);
				for (int y = 0; y < n; y++)
					for (int x = 0; x < n; x++)
					{
						bool thread = (x % 4 != 3) || (y % 4 != 3);
						bool over = ((x / 4) + (y / 4)) % 2 == 0 ? x % 4 != 3 : y % 4 != 3;
						int v = thread ? (over ? 118 : 92) + rnd.Next(-12, 12) : 14;
						int a = thread ? 250 : (rnd.Next(9) == 0 ? 170 : 236);
						// Packed as ABGR, the order the texture upload expects.
						px[y * n + x] = (a << 24) | ((v * 55 / 100) << 16) | ((v * 78 / 100) << 8) | v;
					}
				return px;
			}
		}
	}

	/// <summary>Per-frame overlay callbacks in the Ortho stage, for overlays a system draws itself.</summary>
	public static class LHOverlayHud
	{
		public static void Open(ICoreClientAPI capi, Action<float> onFrame, double order)
		{
			if (capi == null || onFrame == null) return;
			var st = LHOverlay.StateOf(capi);
			var r = new FrameRenderer(capi, onFrame, order);
			st.huds.Add(r);
			capi.Event.RegisterRenderer(r, EnumRenderStage.Ortho, "lhoverlayhud");
		}

		sealed class FrameRenderer : IRenderer
		{
			readonly ICoreClientAPI capi;
			readonly Action<float> onFrame;

			public FrameRenderer(ICoreClientAPI capi, Action<float> onFrame, double order)
			{
				this.capi = capi;
				this.onFrame = onFrame;
				RenderOrder = order;
			}

			public double RenderOrder { get; }
			public int RenderRange => 0;

			public void OnRenderFrame(float dt, EnumRenderStage stage)
			{
				var prev = LHOverlay.Drawing;
				LHOverlay.Drawing = capi;
				try { onFrame(dt); }
				finally { LHOverlay.Drawing = prev; }
			}
		}
	}
}
