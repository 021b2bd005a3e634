using GTA;
using GTA.Math;
using GTA.Native;
using System;

public static class PedExtensions
{

    /// <summary>
    /// Gets the distance from ped to another ped or vector3 position.
    /// </summary>
    /// <param name="ped">The ped to calculate from.</param>
    /// <param name="targetPed">The ped to calculate to.</param>
    /// <returns>The distance from this ped to the position provided.</returns>
    public static float DistanceTo(this Ped ped, Ped targetPed)
    {
        // Missing or deleted peds return float.MaxValue so "closer than X" checks fail instead of
        // throwing.
        if (ped == null || !ped.Exists() || targetPed == null || !targetPed.Exists())
        {
            return float.MaxValue;
        }

        return ped.Position.DistanceTo(targetPed.Position);
    }

    /// <summary>
    /// Gets the distance from ped to another ped or vector3 position.
    /// </summary>
    /// <param name="ped">The ped to calculate from.</param>
    /// <param name="pos">The position to calculate from.</param>
    /// <returns>The distance from this ped to the position provided.</returns>
    public static float DistanceTo(this Ped ped, Vector3 pos)
    {
        if (ped == null || !ped.Exists())
        {
            return float.MaxValue;
        }

        return ped.Position.DistanceTo(pos);
    }

    /// <summary>
    /// Checks if the ped has a firearm that is not a unarmed or melee weapon.
    /// </summary>
    /// <returns>True if the ped has a firearm.</returns>
    public static bool HasFirearm(this Ped ped)
    {
        return PedWeaponsManager.HasNonMeleeWeapon(ped);
    }

    /// <summary>
    /// Make a ped say a random selection from a list of line of recognition. Repeats three times to ensure ped volume is audible.
    /// </summary>
    /// <param name="speaker"></param>
    /// <param name="primarySpeech">Say X slot.</param>
    /// <param name="speechParam">Voice param</param>
    /// <param name="speechQueue">Other lines they may say.</param>
    public static void PlaySpeechWithDelayedQueue(this Ped speaker, string primarySpeech, string speechParam = "SPEECH_PARAMS_FORCE", params string[] speechQueue)
    {
        // Sent three times to push the line through; a single call may be too quiet.
        speaker.PlayAmbientSpeech(primarySpeech, SpeechModifier.Force);
        speaker.PlayAmbientSpeech(primarySpeech, SpeechModifier.Force);
        speaker.PlayAmbientSpeech(primarySpeech, SpeechModifier.Force);



        //asynchronously wait a moment to see if the audio has started. if the ped hasnt started talking in 150ms, it never will becaue theyre probably
        // deaf, mute, or busy shouting.. 
        GlobalAsync.AddAsyncEvent(new DelayedAsyncEvent(150, delegate ()
        {
            // Runs 150 ms later on the async queue; if the primary line started, the queue is
            // skipped entirely.
            if (speaker.IsAmbientSpeechPlaying) // included so stop running when they've started talking
            {
                return;
            }

            if (speechQueue != null)
            {
                // Every queued line is forced in order, not one picked at random, so each call may
                // override the one before.
                foreach (var item in speechQueue)
                {
                    speaker.PlayAmbientSpeech(item, SpeechModifier.Force);
                }
            }
        }, null));
    }

    /// <summary>
    /// Decides whether this mod can override ped AI methods(i.e calming them, stopping)
    /// Looks at `ImmersifyOwned` value from infotagmanager.
    /// </summary>
    /// <param name="ped"></param>
    /// <returns>true means ped is owned by immersify</returns>
    public static bool IsOwnedByImmersify(this Ped ped)
    {
        // Only a stored bool true counts; a missing key or a value of another type reads as not
        // owned.
        if (ped.GetCustomData("ImmersifyOwned") is bool isOwned && isOwned == true)
            return true;
        else return false;
    }

    public static void RequestAndPlayAnim(this Ped ped, string animDict, string animName, float blendInSpeed, float blendOutSpeed, int duration, int flag, float playbackRate = 0f)
    {
        Function.Call(Hash.REQUEST_ANIM_DICT, animDict);
        // Blocks the script until the dictionary loads, with no timeout, so a bad dictionary name
        // hangs here.
        while (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, animDict))
            Script.Wait(10);
        DebugService.Log("PLAYING ANIM!", null, true);

        Function.Call(Hash.TASK_PLAY_ANIM, ped, animDict, animName, blendInSpeed, blendOutSpeed, duration, flag, playbackRate, false, false, false);
    }

    /// <summary>
    /// Marks the ped as owned or not owned by immersify.
    /// </summary>
    /// <param name="ped"></param>
    /// <param name="value"></param>
    public static void SetOwnedByImmersify(this Ped ped, bool value = true)
    {
        ped.SetCustomData("ImmersifyOwned", value);
    }
    /// <summary>
    /// An empty name means no owning script, and also covers a null or missing entity.
    /// </summary>
    public static bool IsOwnedByAnyScript(this Entity entity) => entity.OwnerScriptName() != "";
    public static string OwnerScriptName(this Entity entity)
    {
        if (entity == null || !entity.Exists()) return "";
        return Function.Call<string>(Hash.GET_ENTITY_SCRIPT, entity.Handle);
    }

    /// <summary>
    /// Checks if a ped is in any police vehicle, or belongs to the police or army relationship group.
    /// </summary>
    /// <param name="ped"></param>
    /// <returns></returns>
    public static bool IsCop(this Ped ped)
    {
        // Police vehicle occupants count as cops even outside the COP or ARMY groups.
        return SafeNative.Call<bool>(Hash.IS_PED_IN_ANY_POLICE_VEHICLE, ped) || ped.RelationshipGroup == SafeNative.Call<int>(Hash.GET_HASH_KEY, "COP") || ped.RelationshipGroup == SafeNative.Call<int>(Hash.GET_HASH_KEY, "ARMY");

    }

    /// <summary>
    /// Determines if a `ped`'s owned or flagged by immersify OR hoodcore.
    /// </summary>
    /// <param name="ped"></param>
    /// <returns></returns>
    public static bool IsOwnedByDralanixScripts(this Ped ped)
    {
        return ped.IsOwnedByImmersify() || (ped.GetConfigFlag((int)CustomPedFlags.OwnedByHoodcore));
    }


    /// <summary>
    /// Determines if a `ped` can be considered hostile to the player or not.
    /// </summary>
    /// <param name="ped"></param>
    /// <returns></returns>
    public static bool IsEnemy(this Ped ped)
    {
        return ped.GetCustomDataAsBool("IsEnemy");
    }

    public static bool IsHitInHand(this Ped ped)
    {
        OutputArgument outBoneId = new OutputArgument();
        // Only damage from the player's character is considered; the bone is read only after that
        // check.
        if (SafeNative.Call<bool>(Hash.HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY, ped, Game.Player.Character, true))
        {
            SafeNative.Call(Hash.GET_PED_LAST_DAMAGE_BONE, ped, outBoneId);
            int boneId = outBoneId.GetResult<int>();
            // These two bone ids are treated as the hand bones.
            if (boneId == 18905 || boneId == 57005) return true;
            else return false;
        }
        else return false;
    }



    public static void SetMovementClipset(this Ped ped, string clipSet)
    {
        SafeNative.Call(Hash.REQUEST_CLIP_SET, clipSet);

        // Waits at most about one second, yielding each frame; on timeout the clipset is left
        // unchanged.
        DateTime deadline = DateTime.Now + TimeSpan.FromSeconds(1.0);
        while (!SafeNative.Call<bool>(Hash.HAS_CLIP_SET_LOADED, clipSet))
        {
            DebugService.Log($"[While] PedIntmanager - HAS_CLIP_SET_LOADED");
            Script.Yield();
            if (DateTime.Now > deadline)
                return;
        }

        // 0.25 is the blend time for switching to the new walk.
        SafeNative.Call(Hash.SET_PED_MOVEMENT_CLIPSET, ped, clipSet, 0.25f);
    }
    public static bool CanSeePlayer(this Ped ped)
    {
        return ped.CanSee(Game.Player.Character);
    }

    public static bool CanSee(this Ped ped, Ped otherPed)
    {
        Vector3 directionToTarget = otherPed.Position - ped.Position;
        directionToTarget.Normalize();

        float angleToTarget = Vector3.Angle(ped.ForwardVector, directionToTarget);

        // Unlike the player check, this compares the full angle against the configured value, not
        // half of it.
        bool isWithinFov = angleToTarget <= Config.EnemiesSearch.EnemyFov;

        // 17 is the flag set passed to the line of sight test.
        bool hasLineOfSight = SafeNative.Call<bool>(Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY, ped, otherPed, 17);

        return isWithinFov && hasLineOfSight;
    }

    public static BlipColor BlipColor(this Ped ped)
    {
        var res = GTA.BlipColor.Red;

        // Red is the fallback when gang colours are off, the ped is null, or its relationship
        // group matches no gang.
        if (!Config.General.GangColoredBlips || ped == null)
        {
            DebugService.PlainLog($"[BlipColor] NPC is null; returning fallback: {res}");
            return res;
        }

        Gang gang = GangData.FindGangBy(GangDataStatic.GangAttribute.Hash, ped.RelationshipGroup);
        if (gang == null) return res;

        return gang.blipColor;
    }
}
