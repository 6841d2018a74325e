// Stand-in for the game engine's block type loading and land claims: the block properties it reads from block JSON (replaceable, collision box, sidesolid, sounds, material), and claim checks answered by the server's place-or-break handlers.
using Newtonsoft.Json.Linq;

namespace GameHost
{
	/// <summary>The properties the engine reads from a block type's JSON.</summary>
	public static class HostBlockTypes
	{
		/// <summary>"replaceable", "collisionbox" (null: none), "sidesolid" ("all" and then per face code), "sounds" ("place"), "blockmaterial".</summary>
		internal static void Fill(Block block, JObject json)
		{
			block.Replaceable = (int?)json["replaceable"] ?? 0;
			if (json.GetValue("collisionbox", StringComparison.OrdinalIgnoreCase)?.Type == JTokenType.Null) block.CollisionBoxes = null;
			if (json["sidesolid"] is JObject solid)
			{
				bool all = (bool?)solid["all"] ?? true;
				block.SideSolid = new bool[6];
				foreach (string face in new[] { "north", "east", "south", "west", "up", "down" })
					block.SideSolid[BlockFacing.FromCode(face).Index] = (bool?)solid[face] ?? all;
			}
			if (Enum.TryParse((string)json["blockmaterial"], true, out EnumBlockMaterial material)) block.BlockMaterial = material;
			if ((string)json["sounds"]?["place"] is string place) block.Sounds = new BlockSounds { Place = new AssetLocation(place) };
		}
	}

	/// <summary>
	/// Land claims: a player may use a place when every CanPlaceOrBreakBlock handler of the server lets them build or
	/// break there; a refusal on the server shows the claim message to the player.
	/// </summary>
	public class HostClaims : ILandClaimAPI
	{
		readonly HostWorld world;
		internal HostClaims(HostWorld world) { this.world = world; }

		public bool TryAccess(IPlayer player, BlockPos pos, EnumBlockAccessFlags accessFlag)
		{
			var host = world.Api.Host;
			if (host.Players.FirstOrDefault(p => p.PlayerUID == player?.PlayerUID) is not HostPlayer sp) return false;
			var sel = new BlockSelection { Position = pos.Copy(), Face = BlockFacing.UP, HitPosition = new Vec3d(0.5, 0.5, 0.5) };
			if (host.Server.Event.RaiseCanPlaceOrBreak(sp, sel, out string claimant)) return true;
			if (world.Side == EnumAppSide.Server) sp.ClaimRefused(claimant);
			return false;
		}
	}

	public partial class HostPlayer
	{
		internal void ClaimRefused(string claimant) => Refused(claimant);
	}
}
