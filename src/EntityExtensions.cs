/*
 * Attaches arbitrary key/value data to game entities through extension methods, storing it in one
 * static dictionary keyed by entity handle. Entries are created lazily by GetCustomData, and
 * nothing here removes one except RemoveCustomData.
 */
using System.Collections.Generic;
using GTA;

public class CustomEntityData
{
    public Dictionary<string, object> CustomData { get; set; } = new Dictionary<string, object>();
}

public static class EntityExtensions
{
    public static Dictionary<int, CustomEntityData> entityData = new Dictionary<int, CustomEntityData>();

    /// <summary>
    /// Any lookup, including a read, creates an empty entry for an unseen handle; a null entity
    /// returns null.
    /// </summary>
    public static CustomEntityData? GetCustomData(this Entity entity)
    {
        if (entity == null) return null;
        if (!entityData.ContainsKey(entity.Handle))
        {
            entityData[entity.Handle] = new CustomEntityData();
        }
        return entityData[entity.Handle];
    }

    public static void SetCustomData(this Entity entity, string key, object value)
    {
        var customData = GetCustomData(entity);
        if (customData == null) return;
        customData.CustomData[key] = value;
    }

    public static object? GetCustomData(this Entity entity, string key)
    {
        var customData = GetCustomData(entity);
        return customData?.CustomData.ContainsKey(key) == true ? customData.CustomData[key] : null;
    }

    public static bool GetCustomDataAsBool(this Entity entity, string key)
    {
        var customData = GetCustomData(entity);
        if (customData == null) return false;
        
        // Returns false when the key is missing or its value is not a bool.
        return customData.CustomData.ContainsKey(key) ? (customData.CustomData[key] as bool? ?? false) : false;
    }


    public static void RemoveCustomData(this Entity entity)
    {
        entityData.Remove(entity.Handle);
    }

    public static void RemoveCustomData(this Entity entity, string key)
    {
        if (entityData.ContainsKey(entity.Handle))
        {
            entityData[entity.Handle].CustomData.Remove(key);
        }
    }

}
