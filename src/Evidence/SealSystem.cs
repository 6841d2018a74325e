/*
 * Declares protobuf-net message types for a filing step. The client sends a start slot and a
 * direction, and the state message carries the progress fields back. With ImplicitFields.AllPublic
 * every public field is serialized, so both sides must share these exact classes.
 */
using LHCore;
using LHCore.Ui;
using Gui.Widgets.Framework;
using Gui.Widgets.Layout;
using Gui.Widgets.Painting;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace ElbeVan.Evidence
{
    [ProtoBuf.ProtoContract(ImplicitFields = ProtoBuf.ImplicitFields.AllPublic)]
    public class SealFileStartMsg { public int Slot; }
    [ProtoBuf.ProtoContract(ImplicitFields = ProtoBuf.ImplicitFields.AllPublic)]
    public class SealFileKeyMsg { public int Dir; }
    [ProtoBuf.ProtoContract(ImplicitFields = ProtoBuf.ImplicitFields.AllPublic)]
    public class SealFileStateMsg
    {
        public bool Active; public int Next, Total, Idx, ErrMask, Errors, StepMs;
    }
}
