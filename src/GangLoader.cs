/*
 * Builds the list of gangs from every .json file in a folder, and creates the folder if it is
 * missing. MiniJSON parses each file into a dictionary, which is mapped field by field into a
 * GangFile and then converted into a Gang. A file that throws anywhere is logged and left out.
 * Relationships are applied in a second pass over the same files, after all gangs exist, so a file
 * can name a gang that is defined in a file read later.
 */
using GTA;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MiniJSON;
using JsonObject = System.Collections.Generic.Dictionary<string, object>;

public static class GangLoader
{
    public static List<Gang> LoadAllFrom(string folderPath)
    {
        List<Gang> gangs = new List<Gang>();
        if (!Directory.Exists(folderPath))
            Directory.CreateDirectory(folderPath);

        // Load gangs first
        foreach (var file in Directory.GetFiles(folderPath, "*.json"))
        {
            try
            {
                string jsonString = File.ReadAllText(file);
                var data = Json.Deserialize(jsonString) as JsonObject;

                var gang = GangFile.FromDictionary(data);
                gangs.Add(gang.ToGang());
            }
            catch (Exception ex)
            {
                DebugService.PlainLog(ex.ToString(), true);
            }
        }

        // Relations must come after the loop above because a relationship needs both gangs to be
        // in the list already.
        LoadRelations(folderPath, gangs);
        return gangs;
    }

    public static void LoadRelations(string folderPath, List<Gang> gangs)
    {
        // Then apply relationships
        if (gangs?.Count > 0)
        {
            foreach (var file in Directory.GetFiles(folderPath, "*.json"))
            {
                try
                {
                    string jsonString = File.ReadAllText(file);
                    var data = Json.Deserialize(jsonString) as JsonObject;
                    var gangFile = GangFile.FromDictionary(data);

                    if (gangFile.Relationships != null)
                    {
                        foreach (var kv in gangFile.Relationships)
                        {
                            // Both gangs are found by exact, case-sensitive name; when several
                            // gangs share a name, the first one loaded wins.
                            var currentGang = gangs.FirstOrDefault(g => g.Name == gangFile.Name);
                            var otherGang = gangs.FirstOrDefault(g => g.Name == kv.Key);
                            // Names match in any casing; a value that does not parse is skipped.
                            if (!Enum.TryParse(kv.Value, true, out Relationship rel)) continue;
                            // A relationship naming an unknown gang or the gang named Default is
                            // ignored.
                            if (otherGang != null && otherGang.Name != "Default")
                            {
                                currentGang.SetRelationship(otherGang, rel);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    DebugService.PlainLog(ex.ToString(), true);
                }
            }
        }
    }

    private class GangFile
    {
        public string Name;
        public string Alias;
        public uint Hash;
        public int HudColor;
        public int blipColor;
        public List<string> MemberVoicePool;
        public List<string> MembersPool;
        public List<string> VehiclesPool;
        public List<string> VehicleColors;
        public string VehicleColorKeyword;
        public Dictionary<string, string> Relationships;
        public List<string> Drugs;
        public bool ForcePedVoice;

        public Gang ToGang()
        {
            // A Hash of 0 builds the group from Name. Any other value is cast to int and keeps its
            // 32 bits, so 4294967295 becomes -1.
            RelationshipGroup group = Hash == 0 ? Name : new RelationshipGroup((int)Hash);
            // Member models and vehicle colors use Enum.Parse, so an unknown or wrongly cased name
            // throws and drops the whole file. A vehicle name that is not a VehicleHash member
            // falls back to the hash of a Model built from that name.
            var gang = new Gang(Name, Alias,
                group,
                MembersPool.Select(name => (PedHash)Enum.Parse(typeof(PedHash), name)).ToList(),
                VehiclesPool.Select(name => { if (Enum.TryParse(name, out VehicleHash hash)) return hash; else return (VehicleHash)new Model(name).Hash; }).ToList(),
                VehicleColors.Select(name => (VehicleColor)Enum.Parse(typeof(VehicleColor), name)).ToList(),
                VehicleColorKeyword,
                (BlipColor)blipColor, HudColor, MemberVoicePool, ForcePedVoice);
            return gang;
        }

        public static GangFile FromDictionary(JsonObject dict)
        {
            // ForcePedVoice is the only optional key and defaults to false; it must be a JSON
            // boolean, since the cast fails on anything else.
            bool forcePedVoice = dict.ContainsKey("ForcePedVoice") ? (bool)dict["ForcePedVoice"] : false;

            // Every other key is required, and a missing one throws KeyNotFoundException.
            // Convert.ToUInt32 throws OverflowException on a negative or too-large Hash. The pools
            // must be JSON arrays of strings, or Cast throws. A null dict, such as a file whose
            // top level is not an object, already fails at the ContainsKey check above.
            return new GangFile
            {
                Name = dict["Name"].ToString(),
                Alias = dict["Alias"].ToString(),
                Hash = Convert.ToUInt32(dict["Hash"]),
                HudColor = Convert.ToInt32(dict["HudColor"]),
                blipColor = Convert.ToInt32(dict["blipColor"]),
                VehicleColorKeyword = dict["VehicleColorKeyword"].ToString(),
                MemberVoicePool = ((List<object>)dict["MemberVoicePool"]).Cast<string>().ToList(),
                MembersPool = ((List<object>)dict["MembersPool"]).Cast<string>().ToList(),
                VehiclesPool = ((List<object>)dict["VehiclesPool"]).Cast<string>().ToList(),
                VehicleColors = ((List<object>)dict["VehicleColors"]).Cast<string>().ToList(),
                Drugs = ((List<object>)dict["Drugs"]).Cast<string>().ToList(),
                Relationships = ((Dictionary<string, object>)dict["Relationships"])
                    .ToDictionary(kv => kv.Key, kv => kv.Value.ToString()),
                ForcePedVoice = forcePedVoice
            };
        }
    }
}
