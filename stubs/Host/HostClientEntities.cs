// Stand-in for the game engine's client entity parts: each client copy of an animated entity gets its animation manager (bookkeeping of the animations running, no shapes) and its own client properties with a shape renderer; the local player's camera position follows its eyes.
namespace Vintagestory.API.Common
{
	public partial class AnimationMetaData
	{
		/// <summary>Starts with empty per-element weights and blend modes, which callers fill in.</summary>
		public AnimationMetaData()
		{
			ElementWeight = new Dictionary<string, float>();
			ElementBlendMode = new Dictionary<string, EnumAnimationBlendMode>();
		}
	}
}

namespace Vintagestory.API.Common.Entities
{
	public partial class EntityProperties
	{
		/// <summary>A copy for one entity, so its client properties (renderer) are its own.</summary>
		internal EntityProperties HostCopy() => (EntityProperties)MemberwiseClone();
	}

	public partial class EntityClientProperties
	{
		internal EntityClientProperties HostCopy() => (EntityClientProperties)MemberwiseClone();
	}
}

namespace GameHost
{
	/// <summary>The animations running on one client entity, by code; nothing is posed, as no shapes are loaded.</summary>
	public class HostAnimationManager : IAnimationManager
	{
		/// <summary>The running animations by code (the meta's Code, or its Animation when it has none).</summary>
		public Dictionary<string, AnimationMetaData> ActiveAnimationsByAnimCode { get; } = new();
		public IAnimator Animator { get; } = new HostAnimator();

		public bool IsAnimationActive(params string[] anims) => anims.Any(a => a != null && ActiveAnimationsByAnimCode.ContainsKey(a));

		/// <summary>Starts the animation; false when it has no code or already runs.</summary>
		public bool TryStartAnimation(AnimationMetaData animdata)
		{
			string code = animdata?.Code ?? animdata?.Animation;
			return code != null && ActiveAnimationsByAnimCode.TryAdd(code, animdata);
		}

		public void StopAnimation(string code) { if (code != null) ActiveAnimationsByAnimCode.Remove(code); }
	}

	/// <summary>An animator without a shape: it knows no attachment points.</summary>
	public class HostAnimator : IAnimator
	{
		public AttachmentPointAndPose GetAttachmentPointPose(string code) => null;
	}

	public partial class ClientApi
	{
		/// <summary>
		/// The engine's client entity setup, run at the start of each client step: every animated copy gets an animation
		/// manager and its own client properties with a shape renderer; the local player's camera sits at its eyes.
		/// </summary>
		internal void PrepareEntities()
		{
			foreach (var e in World.Entities.Values)
			{
				if (e is not EntityAgent) continue;
				e.AnimManager ??= new HostAnimationManager();
				// The eyes sit at the player's eye height above the feet.
				e.LocalEyePos ??= new Vec3d(0, 1.7, 0);
				if (e.Properties != null && (e.Properties.Client?.Renderer as EntityShapeRenderer)?.Entity != e)
				{
					var props = e.Properties.HostCopy();
					props.Client = props.Client?.HostCopy() ?? new EntityClientProperties();
					props.Client.Renderer = new EntityShapeRenderer(e);
					e.Properties = props;
				}
			}
			if (World.Player?.Entity is EntityPlayer me && me.Pos != null)
				me.CameraPos = new Vec3d(me.Pos.X, me.Pos.Y + (me.LocalEyePos?.Y ?? 1.7), me.Pos.Z);
		}
	}
}
