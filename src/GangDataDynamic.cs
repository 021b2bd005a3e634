/*
 * Loads gang definitions at startup from a gang folder chosen by developer mode, then answers
 * lookups over them. It finds gangs by name, relationship-group hash, alias or blip color, and
 * tests which gang a ped, the player or two peds belong to. The static constructor fills Gangs
 * first, then a name-keyed dictionary, then AllGangs from the named properties, and that order
 * must hold. A second class forwards every IGangData call to GangDataStatic, so callers can work
 * through the interface with loosely typed gang values.
 */
using GTA;
using GTA.Native;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

/// <summary>
/// Static data class containing gang hash, name, and vehicle color information.
/// </summary>
public static class GangDataDynamic
{
    public static List<Gang> Gangs;
    /// <summary>
    /// Reads the gang's entry under GangVehicleColors and turns a comma list into colors, skipping
    /// blank and non-integer parts. For example, " 12, x,,5" gives colors 12 and 5, and a missing
    /// entry falls back to "0", which gives the single color 0.
    /// </summary>
    private static List<GTA.VehicleColor> GetVehicleColorsFromConfig(string gangName)
    {
        // Reads the string value from the config
        string colorString = Config.RawScriptSettings.GetValue<string>(
            "GangVehicleColors",
            gangName,
            "0" // Default value if not found
        );

        if (string.IsNullOrWhiteSpace(colorString))
            return new List<GTA.VehicleColor>();

        // Correctly parses the comma-separated integer string
        return colorString.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(s => s.Trim())
                        .Where(s => int.TryParse(s, out _))
                        .Select(s => (GTA.VehicleColor)int.Parse(s))
                        .ToList();
    }

    /// <summary>
    /// Keyed by exact gang name. ToDictionary throws if two loaded gangs share a name, so names
    /// must be unique.
    /// </summary>
    private static Dictionary<string, Gang> gangDictionary;

    /// <summary>
    /// Each named property indexes the dictionary directly, so it throws KeyNotFoundException when
    /// no loaded gang has that exact name.
    /// </summary>
    public static Gang Vagos => gangDictionary["Vagos"];

    public static Gang Ballas => gangDictionary["Ballas"];

    public static Gang Families => gangDictionary["Families"];

    public static Gang Lost => gangDictionary["Lost"];

    public static Gang Varrios => gangDictionary["Varrios"];

    public static Gang Marabunta => gangDictionary["Marabunta"];

    public static Gang Triad => gangDictionary["Triad"];

    public static Gang Kkangpae => gangDictionary["Kkangpae"];

    public static Gang Madrazo => gangDictionary["Madrazo"];

    public static Gang Armenian => gangDictionary["Armenian"];

    public static Gang Rednecks => gangDictionary["Rednecks"];

    public static Gang Default => gangDictionary["Default"];

    public enum GangAttribute
    {
        Name, Hash, Alias, Color
    }
    /// <summary>
    /// Built in the static constructor from six named gangs only, not from every loaded gang.
    /// </summary>
    public static List<Gang> AllGangs;

    /// <summary>
    /// Scans the loaded gangs in order and returns the first match, or null when nothing loaded or
    /// nothing matches.
    /// </summary>
    public static Gang FindGangBy(GangAttribute attribute, object value)
    {
        if (Gangs == null)
            return null;

        foreach (Gang gang in Gangs)
        {
            switch (attribute)
            {
                case GangAttribute.Name:
                    // Name comparison ignores case. A value that is not a string becomes null and
                    // never matches.
                    if (gang.Name.ToLower().Equals((value as string)?.ToLower())) return gang;
                    break;
                case GangAttribute.Hash:
                    if (gang.Hash.Equals(value)) return gang;
                    break;
                case GangAttribute.Alias:
                    // Gangs without an alias are skipped by the null check.
                    if (gang.Alias?.ToLower().Equals((value as string)?.ToLower()) == true) return gang;
                    break;
                case GangAttribute.Color:
                    if (gang.blipColor.Equals(value)) return gang;
                    break;
            }
        }
        return null;
    }

    /// <summary>
    /// Resolves through GangData's FindGangBy using the ped's relationship group, and yields null
    /// when that group belongs to no gang.
    /// </summary>
    public static Gang GetPedGang(Ped p)
    {
        return GangData.FindGangBy(GangAttribute.Hash, p.RelationshipGroup);
    }
    /// <summary>
    /// Returns false when either the NPC or the player is in no known gang; otherwise both lookups
    /// must return the same gang object.
    /// </summary>
    public static bool IsPedAndPlayerSameGang(Ped npc)
    {
        Gang npcGang = GangData.FindGangBy(GangAttribute.Hash, npc.RelationshipGroup);
        if (npcGang == null) return false;

        Gang playerGang = GangData.FindGangBy(GangAttribute.Hash, Game.Player.Character.RelationshipGroup);
        return playerGang != null && npcGang == playerGang;
    }

    /// <summary>
    /// Both peds must resolve, and to the same gang instance.
    /// </summary>
    public static bool IsPedAndPedSameGang(Ped npc1, Ped npc2)
    {
        Gang gang1 = GangData.FindGangBy(GangAttribute.Hash, npc1.RelationshipGroup);
        if (gang1 == null) return false;

        Gang gang2 = GangData.FindGangBy(GangAttribute.Hash, npc2.RelationshipGroup);

        return gang2 != null && gang1 == gang2;
    }

    /// <summary>
    /// Membership means only that the ped's relationship group equals some loaded gang's hash.
    /// </summary>
    public static bool IsPedGangMember(Ped npc)
    {
        foreach (var gang in Gangs)
        {
            if (npc.RelationshipGroup == gang.Hash) return true;
        }
        return false;
    }

    public static bool IsPedAndGangSame(Ped npc, Gang gang)
    {
        Gang npcGang = FindGangBy(GangAttribute.Hash, npc.RelationshipGroup);
        return npcGang != null && npcGang == gang;
    }

    /// <summary>
    /// Counts a ped as police when it sits in any police vehicle or its relationship group hashes
    /// to COP or ARMY. The vehicle check runs first and short-circuits the hash lookups.
    /// </summary>
    public static bool IsPedCop(Ped npc)
    {
        return SafeNative.Call<bool>(Hash.IS_PED_IN_ANY_POLICE_VEHICLE, npc)
        || npc.RelationshipGroup == SafeNative.Call<int>(Hash.GET_HASH_KEY, "COP")
        || npc.RelationshipGroup == SafeNative.Call<int>(Hash.GET_HASH_KEY, "ARMY");
    }
    /// <summary>
    /// Uses an exact, case-sensitive name match, unlike FindGangBy. With no match it returns a
    /// default RelationshipGroup instead of null.
    /// </summary>
    public static RelationshipGroup HashByName(string gangName)
    {
        foreach (var gang in Gangs)
        {
            if (gang.Name.Equals(gangName)) return gang.Hash;
        }
        return new RelationshipGroup();
    }

    /// <summary>
    /// Here, as in HudColorByHash, null signals a group that belongs to no loaded gang.
    /// </summary>
    public static string NameByHash(RelationshipGroup hash)
    {
        foreach (var gang in Gangs)
        {
            if (gang.Hash.Equals(hash)) return gang.Name;
        }
        return null;
    }

    public static int? HudColorByHash(RelationshipGroup hash)
    {
        foreach (var gang in Gangs)
        {
            if (gang.Hash.Equals(hash)) return gang.HudColor;
        }
        return null;
    }
    /// <summary>
    /// The dictionary needs Gangs, and AllGangs reads the named properties, which need the
    /// dictionary.
    /// </summary>
    static GangDataDynamic()
    {
        // Load dynamic gangs from folder
        Gangs = GangLoader.LoadAllFrom(Config.DevMode ? "scripts/HoodcoreDev/Gangs" : "scripts/Hoodcore/Gangs");

        // Build name-to-gang dictionary for fast lookups
        gangDictionary = Gangs?.ToDictionary(g => g.Name, g => g);

        // Fill AllGangs with expected static-equivalent gangs
        AllGangs = new List<Gang>
        {
            Ballas,
            Families,
            Vagos,
            Marabunta,
            Lost,
            Triad
        };
    }
}
public class GangDataStaticAdapter : IGangData
{
    /// <summary>
    /// Builds a new boxed copy of the list on every read, so changes to it do not reach
    /// GangDataStatic.Gangs.
    /// </summary>
    public List<object> Gangs => GangDataStatic.Gangs.Cast<object>().ToList();

    /// <summary>
    /// attr must hold a GangDataStatic.GangAttribute value, since it is cast before the call.
    /// </summary>
    public dynamic FindGangBy(object attr, object val) => GangDataStatic.FindGangBy((GangDataStatic.GangAttribute)attr, val);
    public dynamic GetPedGang(Ped p) => GangDataStatic.GetPedGang(p);
    public bool IsPedAndPlayerSameGang(Ped npc) => GangDataStatic.IsPedAndPlayerSameGang(npc);
    public bool IsPedAndPedSameGang(Ped npc1, Ped npc2) => GangDataStatic.IsPedAndPedSameGang(npc1, npc2);
    public bool IsPedGangMember(Ped npc) => GangDataStatic.IsPedGangMember(npc);
    /// <summary>
    /// The dynamic gang argument binds at runtime, so it must be a type that
    /// GangDataStatic.IsPedAndGangSame accepts.
    /// </summary>
    public bool IsPedAndGangSame(Ped npc, dynamic gang) =>
        GangDataStatic.IsPedAndGangSame(npc, gang);
    public bool IsPedCop(Ped npc) => GangDataStatic.IsPedCop(npc);
    public RelationshipGroup HashByName(string gangName) => GangDataStatic.HashByName(gangName);
    public string NameByHash(RelationshipGroup hash) => GangDataStatic.NameByHash(hash);
    public int? HudColorByHash(RelationshipGroup hash) => GangDataStatic.HudColorByHash(hash);
}
