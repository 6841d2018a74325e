using Cairo;
using Gui.Core.Layout;
using Gui.Rendering.Text;
using Gui.Widgets.Animations;
using Gui.Widgets.Framework;
using Gui.Widgets.Inventory;
using Gui.Widgets.Layout;
using OpenTK.Mathematics;
using ProtoBuf;
using SkiaSharp;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace ElbeVan.Evidence
{
	public partial class EvInspectMsg
	{
		public long TargetId { get; set; }
		public string Text { get; set; }
	}

	public partial class EvInspectReq
	{
		public long TargetId { get; set; }
	}

	public static partial class LHEvidenceClientSystem
	{
		public static void RequestInspect(long targetId) => throw new NotImplementedException();
	}

	public static partial class LHEvidenceDowned
	{
		public static void Apply(ICoreServerAPI api) => throw new NotImplementedException();
	}

	public static partial class LHHotMark
	{
		public static void Mark(IServerPlayer player, string kind) => throw new NotImplementedException();
		public static void StartServer(ICoreServerAPI api) => throw new NotImplementedException();
	}

	public partial class WitnessAskMsg
	{
		public long TargetId { get; set; }
	}

	public partial class WitnessOfferMsg
	{
		public string FromName { get; set; }
		public int Seconds { get; set; }
	}

}
