/*
 * Protobuf contracts of the inspect read-out (on the lhevidence channel) and of questioning a
 * witness (on the witness channel). Both sides register them in the same order.
 */
using ProtoBuf;

namespace ElbeVan.Evidence;

/// <summary>Client → server: inspect the searched player with this entity id.</summary>
[ProtoContract]
public class EvInspectReq
{
    [ProtoMember(1)] public long TargetId;
}

/// <summary>Server → client: the findings on that player, as rich text.</summary>
[ProtoContract]
public class EvInspectMsg
{
    [ProtoMember(1)] public long TargetId;
    [ProtoMember(2)] public string Text;
}

/// <summary>Client → server: the witness key was pressed, aimed at this entity (0 = none).</summary>
[ProtoContract]
public class WitnessAskMsg
{
    [ProtoMember(1)] public long TargetId;
}

/// <summary>Server → witness: who asks, and how many seconds are left to agree.</summary>
[ProtoContract]
public class WitnessOfferMsg
{
    [ProtoMember(1)] public string FromName;
    [ProtoMember(2)] public int Seconds;
}
