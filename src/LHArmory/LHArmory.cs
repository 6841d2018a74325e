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

namespace LHArmory
{
	public partial class ItemLHWeapon : Item
	{
	}

	public static partial class LHArmorPatches
	{
		public static int ArmorTierAt(EntityPlayer target, int arg2) => throw new NotImplementedException();
		public static double HeightScale(Entity e) => throw new NotImplementedException();
	}

	public static partial class LHArmoryHooks
	{
		public static Func<EntityPlayer, float, DamageSource, double, float> AccessoryArmor { get; set; }
	}

}
