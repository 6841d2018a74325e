/*
 * Network message naming a seal action on one inventory slot, serialized by protobuf-net from its
 * public fields.
 */
using ProtoBuf;

namespace ElbeVan.Evidence;

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class SealActMsg
{
    public string Act;
    public string Inv;
    public int Slot;
    public string Code;
}
