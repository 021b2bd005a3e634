/*
 * Tracks blips and entities the script creates in static sets, so they can be released either all
 * at once or gradually. Clean releases everything: it deletes tracked blips and world blips with
 * one sprite, and marks entities and persistent entities as no longer needed. CleanUp, driven by
 * the Cleaner executor, only prunes entries that no longer exist and releases dead entities. CCTV
 * blips are kept in their own set, which neither method touches.
 */
using GTA;
using System;
using System.Collections.Generic;
using System.Linq;
public static class GarbageCleaner 
{
    public enum BlipTypes
    {
        CCTV,
        Default,
    }

    public static HashSet<Blip> Blips = [];
    public static HashSet<Blip> CctvBlips = [];
    public static HashSet<Entity> Entities = [];
    public static HashSet<Entity> PersistentEntities = [];
        
    /// <summary>
    /// Runs CleanUp periodically, with 60000 passed as the interval.
    /// </summary>
    public static PeriodicExecutor Cleaner = new (CleanUp, 60000);

    public static void Clean()
    {
        // Deletes every blip in the world with this sprite, tracked or not.
        foreach (var b in World.GetAllBlips())
        {
            if(b.Sprite != (BlipSprite)604)
                continue;
            b.Delete();
        }

        // Iterates a copy because Blips is modified inside the loop.
        var blipsCopy = new HashSet<Blip>(Blips);

        foreach (var blip in blipsCopy)
        {
            if (blip.Exists())
            {
                blip.Alpha = 0;
                blip.Delete();
            }
            Blips.Remove(blip);
        }

        // Entities are released but left in the set; CleanUp later drops those that no longer
        // exist.
        var entitiesCopy = new HashSet<Entity>(Entities);
        foreach (var entity in entitiesCopy)
        {
            entity.MarkAsNoLongerNeeded();
        }
        UnPersistEntities();
    }

    /// <summary>
    /// CCTV blips go only to CctvBlips, so Clean never deletes them.
    /// </summary>
    public static void AddBlip(Blip blip, BlipTypes type = BlipTypes.Default)
    {
        if(type == BlipTypes.CCTV)
        {
            CctvBlips.Add(blip);
            return;
        }

        Blips.Add(blip);
    }

    public static void AddEntity(Entity e)
    {
        if(!Entities.Contains(e)) Entities.Add(e); 
    }

    public static void AddPersistentEntity(Entity e)
    {
        if (!PersistentEntities.Contains(e)) PersistentEntities.Add(e);
    }

    public static void CleanUp()
    {
        CleanPersistentEntities();

        if (Blips != null) { 
            foreach (var blip in Blips.ToHashSet())

            {
                if (blip == null || !blip.Exists())
                {
                    Blips.Remove(blip);
                }
            }
        }

        if (Entities != null) { 
            // A missing entity is removed from the set, while a dead one that still exists is
            // released but kept, so it can be released again on a later pass.
            foreach (var entity in Entities.ToHashSet())
            {
                if (entity != null && !entity.Exists())
                {
                    Entities.Remove(entity);
                }
                else if (entity != null && entity.IsDead)
                {
                    entity.MarkAsNoLongerNeeded();
                }
            }
        }
    }

    /// <summary>
    /// Releases persistent entities that are dead or gone and drops them from PersistentEntities.
    /// </summary>
    public static void CleanPersistentEntities()
    {
        // Iterates a copy so entries can be removed during the loop. Live, existing entities are
        // kept.
        foreach (var persistent in PersistentEntities.ToHashSet())
        {
            if (persistent.IsAlive && persistent.Exists())
                continue;

            if(persistent is Ped ped)
            {
                DebugService.Log($"[GarbageCleaner | CleanPersistentEntities] Unpersisting ped!", ped);
                ped.SetOwnedByImmersify(false);
                ped.SetIsPersistentNoClearTask(false);
            }

            persistent.MarkAsNoLongerNeeded();
            PersistentEntities.Remove(persistent);
        }
    }
    /// <summary>
    /// Unlike CleanPersistentEntities, this releases every entry, living or not, and leaves them
    /// all in the set.
    /// </summary>
    public static void UnPersistEntities()
    {
        foreach (var persistent in PersistentEntities)
        {
            if(persistent is Ped ped)
            {
                ped.SetOwnedByImmersify(false);
                ped.SetIsPersistentNoClearTask(false);
            }
            persistent.MarkAsNoLongerNeeded();
        }
    }

}
