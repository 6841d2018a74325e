/*
 * Protobuf contracts for evidence traces: EvMark holds one trace with its location, victim, wound
 * and weapon, and EvRec groups marks under a name.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace ElbeVan.Evidence;

/// <summary>Один сохранившийся след. Время — и реальное (RealTime, переживает рестарт), и игровое.</summary>
[ProtoContract]
public class EvMark
{
    [ProtoMember(1)] public string Kind;
    [ProtoMember(2)] public long HotUntilMs;           // конец "горячей" фазы, по реальным часам сервера
    [ProtoMember(3)] public double ColdUntilDay;       // конец видимости, игровые дни
    [ProtoMember(4)] public string VictimUid;
    [ProtoMember(5)] public string VictimName;
    [ProtoMember(6)] public string Wound;
    [ProtoMember(7)] public string Weapon;
    [ProtoMember(8)] public int X;
    [ProtoMember(9)] public int Y;
    [ProtoMember(10)] public int Z;
    [ProtoMember(11)] public double GameDay;           // когда случилось
    [ProtoMember(12)] public long RealMs;              // когда записано, реальные мс эпохи
    [ProtoMember(13)] public string Material;
    [ProtoMember(14)] public string Fabric;
    public bool IsHot(long nowMs) => nowMs < HotUntilMs;
    /// <summary>
    /// With HotUntilMs 1000, now 1500, day 3 and ColdUntilDay 4, a mark is no longer hot but still
    /// alive.
    /// </summary>
    public bool IsAlive(long nowMs, double day) => IsHot(nowMs) || day < ColdUntilDay;
}

[ProtoContract]
public class EvRec
{
    [ProtoMember(1)] public string Name;
    /// <summary>
    /// The initializer keeps Marks non-null, since protobuf-net writes nothing for an empty list.
    /// </summary>
    [ProtoMember(2)] public List<EvMark> Marks = [];
    public EvRec() { }
}

[ProtoContract]
public class EvSelfMsg
{
    [ProtoMember(1)] public int Hot;
    [ProtoMember(2)] public int Cold;
    [ProtoMember(3)] public long HotLeftMs;
    [ProtoMember(4)] public long HotTotalMs;
}
