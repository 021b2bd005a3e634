/*
 * Defines the Gang record and a static GangData facade that forwards every gang query to an
 * IGangData implementation chosen at run time. The facade starts with GangDataStaticAdapter, and
 * UseStatic or UseDynamic swap in a new adapter for all later calls. GangDataDynamicAdapter
 * forwards each call to GangDataDynamic and hands gangs back as object; the facade casts them back
 * to Gang, so the active implementation must return Gang instances or null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using BlipColor = GTA.BlipColor;
using VehicleHash = GTA.VehicleHash;
using VehicleColor = GTA.VehicleColor;
using PedHash = GTA.PedHash;
using RelationshipGroup = GTA.RelationshipGroup;
using Relationship = GTA.Relationship;

// Shared helper type (must be public)
public class Gang
{
    /// <summary>
    /// Hash, the gang's relationship group, acts as its identity, both in SetRelationship's self
    /// check and as the key of other gangs' Relationships.
    /// </summary>
    public string Name { get; set; }
    public string Alias { get; set; }
    public BlipColor blipColor { get; set; }
    public int HudColor { get; set; }
    public RelationshipGroup Hash { get; set; }
    public List<string> MemberVoicePool { get; set; }
    public List<PedHash> MembersPool { get; set; }
    public List<VehicleHash> VehiclesPool { get; set; }
    public List<VehicleColor> VehicleColors { get; set; }
    public string VehicleColorKeyword { get; set; }
    public Dictionary<RelationshipGroup, Relationship> Relationships { get; set; }
    public bool ForcePedVoice { get; set; }

    /// <summary>
    /// The lists are stored as given, not copied, so later changes by the caller show up in the
    /// gang; Relationships always starts empty.
    /// </summary>
    public Gang(string name, string alias, RelationshipGroup hash, List<PedHash> members, List<VehicleHash> vehicles, List<VehicleColor> vehicleColors, string vehicleColorKeyword, BlipColor color, int hudColor, List<string> memberVoicePool, bool forcePedVoice = false)
    {
        Name = name;
        Alias = alias;
        Hash = hash;
        MembersPool = members;
        VehiclesPool = vehicles;
        VehicleColors = vehicleColors;
        VehicleColorKeyword = vehicleColorKeyword;
        blipColor = color;
        HudColor = hudColor;
        Relationships = new Dictionary<RelationshipGroup, Relationship>();
        MemberVoicePool = memberVoicePool;
        ForcePedVoice = forcePedVoice;
    }

    /// <summary>
    /// Ignores a null gang or one sharing this relationship group, and a repeated call for the same
    /// gang overwrites the earlier value. Only this gang's map changes, so a mutual relationship
    /// needs a call on each side.
    /// </summary>
    public void SetRelationship(Gang otherGang, Relationship relationship)
    {
        if (otherGang == null || otherGang.Hash == this.Hash) return;
        Relationships[otherGang.Hash] = relationship;
    }

    /// <summary>
    /// An empty MembersPool makes the draw return 0, which then throws on indexing.
    /// </summary>
    public PedHash GetRandomMemberHash()
    {
        return MembersPool[Util.RandomInt(MembersPool.Count)];
    }
}

// Adapter for GangDataDynamic.
public class GangDataDynamicAdapter : IGangData
{
    /// <summary>
    /// Builds a new list on every access, so callers get a copy rather than the underlying
    /// collection.
    /// </summary>
    public List<object> Gangs => GangDataDynamic.Gangs.Cast<object>().ToList();
    /// <summary>
    /// attr must be a GangDataDynamic.GangAttribute, otherwise the cast throws
    /// InvalidCastException.
    /// </summary>
    public object FindGangBy(object attr, object val) => GangDataDynamic.FindGangBy((GangDataDynamic.GangAttribute)attr, val);
    public object GetPedGang(Ped p) => GangDataDynamic.GetPedGang(p);
    public bool IsPedAndPlayerSameGang(Ped npc) => GangDataDynamic.IsPedAndPlayerSameGang(npc);
    public bool IsPedAndPedSameGang(Ped npc1, Ped npc2) => GangDataDynamic.IsPedAndPedSameGang(npc1, npc2);
    public bool IsPedGangMember(Ped npc) => GangDataDynamic.IsPedGangMember(npc);
    public bool IsPedAndGangSame(Ped npc, dynamic gang) => GangDataDynamic.IsPedAndGangSame(npc, gang);
    public bool IsPedCop(Ped npc) => GangDataDynamic.IsPedCop(npc);
    public RelationshipGroup HashByName(string gangName) => GangDataDynamic.HashByName(gangName);
    public string NameByHash(RelationshipGroup hash) => GangDataDynamic.NameByHash(hash);
    public int? HudColorByHash(RelationshipGroup hash) => GangDataDynamic.HudColorByHash(hash);
}

// Static facade choosing implementation.
public static class GangData
{
    /// <summary>
    /// Every facade member reads this field afresh, so a switch by UseStatic or UseDynamic applies
    /// to the very next call.
    /// </summary>
    private static IGangData _impl = new GangDataStaticAdapter(); // Default to static (original) implementation.
    public static void UseStatic()  => _impl = new GangDataStaticAdapter();
    public static void UseDynamic() => _impl = new GangDataDynamicAdapter();

    // Delegates
    public static List<Gang> Gangs => _impl.Gangs.Cast<Gang>().ToList();
    public static Gang FindGangBy(object attr, object val) => (Gang)_impl.FindGangBy(attr, val);
    public static Gang GetPedGang(Ped p) => (Gang)_impl.GetPedGang(p);
    public static bool IsPedAndPlayerSameGang(Ped npc) => _impl.IsPedAndPlayerSameGang(npc);
    public static bool IsPedAndPedSameGang(Ped npc1, Ped npc2) => _impl.IsPedAndPedSameGang(npc1, npc2);
    public static bool IsPedGangMember(Ped npc) => _impl.IsPedGangMember(npc);
    /// <summary>
    /// gang is dynamic, so this call binds at run time and passes the argument through unchanged.
    /// </summary>
    public static bool IsPedAndGangSame(Ped npc, dynamic gang) => _impl.IsPedAndGangSame(npc, gang);
    public static bool IsPedCop(Ped npc) => _impl.IsPedCop(npc);
    public static RelationshipGroup HashByName(string name) => _impl.HashByName(name);
    public static string NameByHash(RelationshipGroup hash) => _impl.NameByHash(hash);
    public static int? HudColorByHash(RelationshipGroup hash) => _impl.HudColorByHash(hash);
}
