/*
 * Wraps one hostile ped for an NPC combat system. The constructor tags the ped with custom data,
 * rolls a personality and a flee chance, sets its combat attributes and draws a map blip. The
 * public methods then advance it: fight-or-flight checks, search ticks and blip tracking. State
 * holds one of the ActionState values, and integer timestamps use -1 to mean unset;
 * SetActiveCombat resets the search ones. Blips are rebuilt rather than edited: UpdateBlip deletes
 * and recreates the ped's blip, or puts one on a vehicle the ped drives, and background events
 * keyed by the ped handle keep rotation and opacity current. Release and Flee hand the ped back to
 * the game, and Flee flashes the blip before deleting it.
 */
using GTA;
using GTA.Math;
using GTA.Native;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

public class Enemy
{
    public enum ActionState
    {
        ActiveCombat,
        LostVisual,
        Search,
        Flee
    }

    /// <summary>
    /// Second sprite that UpdateBlip treats like the enemy sprite when deciding whether a vehicle
    /// already carries a blip, and that the vehicle loop leaves visible.
    /// </summary>
    private const BlipSprite HeistBlipSprite = (BlipSprite)672;

    public Ped Actor;
    /// <summary>
    /// Handle captured once at construction, so it keeps the value even if the Actor reference
    /// later stops existing.
    /// </summary>
    public int ActorReference;
    public ActionState State = ActionState.ActiveCombat;
    public Personality.Type PersonalityType;
    public Gang Gang;
    /// <summary>
    /// Game time in ms when a wrong-direction detour started, or -1 when none is running;
    /// PerformSearch reads it to choose between detours and player-directed spots.
    /// </summary>
    public int LastWrongDirectionTime = -1;
    public int LastCombatTime = -1;
    public Vector3 Destination;
    /// <summary>
    /// Game time when searching began, or -1; PerformSearch compares it with the configured search
    /// duration to find the last five seconds.
    /// </summary>
    public int SearchTime = -1;
    /// <summary>
    /// A value of -1 makes PerformSearch roll 0..100 again; any value up to 50 takes the stealth
    /// branch, so the 0 left by the initializer and by SetActiveCombat means stealth.
    /// </summary>
    public int StealthModeChance = 0;
    public int WritheChance = -1;
    /// <summary>
    /// Last time PlayerSearchTick ran a search step, used to throttle it to one step per second; -1
    /// makes the next tick start a new one-second wait.
    /// </summary>
    public int SearchTickTime = -1;
    public int SpottingTime = -1;
    public BlipColor BlipColor;
    /// <summary>
    /// Roll from 0 to 100 compared against Config.NpcCombat.FleeChance: the ped flees when injured
    /// only if this roll is not above the config value.
    /// </summary>
    public int FleeChance = 0;
    /// <summary>
    /// Distance to Destination measured on the previous search step; an unchanged value on the next
    /// step marks the ped as stuck.
    /// </summary>
    public float DistanceToDestination = -1;


    public Enemy(GTA.Ped actor)
    {
        this.Actor = actor;
        ActorReference = actor.Handle;
        // The personality is stored on the ped as custom data, so other code reading the ped sees
        // the same value this object uses for blip tinting.
        this.PersonalityType = EnumExtensions.GetRandomValue<Personality.Type>();
        actor.SetCustomData("EnemyPersonalityType", this.PersonalityType);

        Personality.Apply(actor, this.PersonalityType);
        this.Gang = GangData.GetPedGang(actor);

        actor.SetCustomData("IsEnemy", true);

        // Keep-task stays on while the ped is an enemy; Release turns it off again.
        SafeNative.Call(Hash.SET_PED_KEEP_TASK, actor, true);
        actor.SetOwnedByImmersify(true);
        // RandomInt(0, 101) yields 0..100, the same range as the config percentage it is compared
        // with.
        FleeChance = Util.RandomInt(0, 101);
        BlipColor = actor.BlipColor();

        // transparent is false, so the blip is drawn at full alpha and the 180 is unused.
        UpdateBlip(false, 180);

        // Peds that are not in the player's gang get attributes that keep them fighting. Same-gang
        // peds get FleeChance 100, and TrackFightOrFlight makes them flee anyway on its first
        // check.
        if (!GangData.IsPedAndPlayerSameGang(actor))
        {
            SafeNative.Call(Hash.SET_PED_FLEE_ATTRIBUTES, this.Actor, 512, true);
            SafeNative.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, this.Actor, eCombatAttribute.CA_ALWAYS_FLEE, false);
            SafeNative.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, this.Actor, eCombatAttribute.CA_DISABLE_ALL_RANDOMS_FLEE, true);
            SafeNative.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, this.Actor, eCombatAttribute.CA_DISABLE_FLEE_FROM_COMBAT, true);
            SafeNative.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, this.Actor, eCombatAttribute.CA_CAN_FIGHT_ARMED_PEDS_WHEN_NOT_ARMED, true);
        }
        else
        {
            FleeChance = 100;
        }
    }

    /// <summary>
    /// A ped qualifies only if it is a living, non-player, non-cop human that is either not
    /// persistent or already owned by these scripts, so peds other scripts keep alive are left
    /// alone.
    /// </summary>
    public static bool IsSuitable(Ped actor)
    {
        return actor.IsHuman &&
            actor.IsAlive &&
            !actor.IsPlayer &&
            !actor.IsCop() &&
            (!actor.IsPersistent || actor.IsOwnedByDralanixScripts());
    }

    /// <summary>
    /// Undoes the constructor's tagging and task locking. With clearTask the ped gets a fresh idle
    /// task, and the blip is removed unless RemoveBlip is false. Flee passes false so it can handle
    /// the blip itself.
    /// </summary>
    public void Release(bool RemoveBlip = true, bool clearTask = false, string caller = "")
    {
        Actor.SetCustomData("FreshReinforcement", false);
        Actor.SetCustomData("IsEnemy", false);

        SafeNative.Call(Hash.SET_PED_KEEP_TASK, Actor, false);
        Actor.SetOwnedByImmersify(false);
        SafeNative.Call(Hash.SET_PED_STEALTH_MOVEMENT, Actor, false, "DEFAULT_ACTION");

        if (clearTask && Actor.IsAlive)
        {
            Actor.Task.ClearAllImmediately();

            // Rolls 0..50, 51 of the 101 values, wander; the rest send the ped to a random point
            // within 30 units through a direct native call.
            if (Util.RandomInt(0, 101) <= 50)
            {

                Actor.Task.WanderAround();
            }
            else
            {
                var targetPosition = Actor.Position.Around(30);
                SafeNative.Call((Hash)0x277F471BA9DB000B, Actor, targetPosition.X, targetPosition.Y, targetPosition.Z, 50f);
            }
        }

        if (!RemoveBlip) return;

        // caller is only used in this log line to show who asked for the removal.
        DebugService.Log("[Release]Removing blip, caller: " + caller);
        RemoveBlipIfPresent();
    }

    /// <summary>
    /// Points each enemy-sprite blip along the ped's heading. The vision cone is shown only in
    /// Search state, tinted with the blip's own HUD colour, and the heading arrow shows while
    /// searching or when the config forces it.
    /// </summary>
    public void TrackBlipRotation()
    {
        foreach (var blip in Actor.AttachedBlips)
        {
            if (blip != null && blip.Sprite.Equals(ImmersifyII.EnemyBlipSprite))
            {
                blip.Rotation = (int)Actor.Heading;
                SafeNative.Call(Hash.SETUP_FAKE_CONE_DATA, blip, -1f, 1f, 1.5f, 1f, 10f, 0f, true, 6);
                int blipHudColour = SafeNative.Call<int>(Hash.GET_BLIP_HUD_COLOUR, blip.Handle);
                SafeNative.Call(Hash.SET_BLIP_SHOW_CONE, blip, State == ActionState.Search, blipHudColour);
                blip.ShowsHeadingIndicator = State == ActionState.Search || Config.NpcCombat.AlwaysShowBlipHeading;
            }
        }
    }

    /// <summary>
    /// Puts the ped back into combat with the player. State is set before UpdateBlip, so the blip
    /// redraw is not skipped by UpdateBlip's early return for Flee. Search timers and the
    /// destination are cleared so a later search starts from scratch.
    /// </summary>
    public void SetActiveCombat()
    {
        State = ActionState.ActiveCombat;
        LastCombatTime = Game.GameTime;
        SearchTickTime = -1;
        SearchTime = -1;
        StealthModeChance = 0;
        Destination = Vector3.Zero;
        DistanceToDestination = -1;

        UpdateBlip();
        SafeNative.Call(Hash.SET_PED_STEALTH_MOVEMENT, Actor, false, "DEFAULT_ACTION");
        // Existing tasks are cleared first so the fight task replaces any search movement instead
        // of queuing behind it.
        Actor.Task.ClearAll();
        Actor.Task.FightAgainst(Game.Player.Character);
        SafeNative.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, Actor, eCombatAttribute.CA_DISABLE_SECONDARY_TARGET, false);


        // Restores the flag that Release clears, since a ped can be re-engaged after losing its
        // enemy tag.
        Actor.SetCustomData("IsEnemy", true);

        // The redrawn blip could still show a search cone; cones are switched off while fighting.
        foreach (var blip in Actor.AttachedBlips)
        {
            if (blip != null && blip.Sprite.Equals(ImmersifyII.EnemyBlipSprite))
            {
                SafeNative.Call(Hash.SET_BLIP_SHOW_CONE, blip, false);
            }
        }
    }

    /// <summary>
    /// Draws the ped's blip. A driving ped gets a larger blip on its vehicle, and any other ped
    /// gets its own blip rebuilt from scratch. Nothing is drawn when blips are hidden or the enemy
    /// is fleeing. transparent applies customAlpha to the ped blip only; otherwise alpha is 255.
    /// </summary>
    public void UpdateBlip(bool transparent = false, int customAlpha = 180)
    {
        if (Config.General.HideBlips) return;

        if (this.State.Equals(Enemy.ActionState.Flee)) return;

        if (Actor.IsInVehicle() && Actor.SeatIndex.Equals(VehicleSeat.Driver))
        {
            DebugService.Log("Adding large blip for vehicle!", Actor, true);

            // If the vehicle already has an enemy or heist blip, for example because another
            // occupant or an earlier call added it, no second one is made.
            if (Actor.CurrentVehicle.AttachedBlip is not null &&
                (Actor.CurrentVehicle.AttachedBlip.Sprite.Equals(ImmersifyII.EnemyBlipSprite)
                || Actor.CurrentVehicle.AttachedBlip.Sprite.Equals(HeistBlipSprite))
                ) return;

            Blip vehicleBlip = Actor.CurrentVehicle.AddBlip();
            GarbageCleaner.AddBlip(vehicleBlip);

            vehicleBlip.Sprite = ImmersifyII.EnemyBlipSprite;
            vehicleBlip.ShowsHeadingIndicator = true;

            vehicleBlip.Priority = 255;
            vehicleBlip.Scale = 0.8f;

            vehicleBlip.Color = this.BlipColor;
            // The rotation starts at heading minus 180. The tracking update below then sets it to
            // the raw vehicle heading.
            vehicleBlip.Rotation = (int)Actor.Heading - 180;

            // The key ties the tracking event to this ped's handle, so a repeat call for the same
            // ped reaches GlobalAsync.Ensure with the same key.
            string asyncKey = string.Format("blipTracking:{0}", Actor.Handle);

            // The lambdas are a condition (ped exists, alive, in a vehicle and not fleeing), an
            // update that rotates the vehicle blip and hides every other blip on the vehicle and
            // the ped, and a final step that deals with the blip once that state is gone.
            GlobalAsync.Ensure(asyncKey, () => new ContinuousAsyncEvent(
               () => Actor.Exists() && Actor.IsAlive && Actor.IsInVehicle() && !Actor.IsFleeing,
               () =>
               {
                   vehicleBlip.Rotation = (int)Actor.CurrentVehicle.Heading;

                   foreach (var blip in Actor.CurrentVehicle.AttachedBlips)
                   {
                       if (!blip.Sprite.Equals(ImmersifyII.EnemyBlipSprite) && !blip.Sprite.Equals(HeistBlipSprite))
                       {
                           blip.Alpha = 0;
                       }
                   }

                   foreach (var blip in Actor.AttachedBlips)
                   {
                       if (!blip.Sprite.Equals(ImmersifyII.EnemyBlipSprite))
                       {
                           blip.Alpha = 0;
                       }
                   }

               },
               () =>
               {
                   // A ped that left the vehicle alive and not fleeing gets UpdateBlip again,
                   // which now takes the on-foot branch. The else below then also deletes the
                   // vehicle blip.
                   if (Actor.Exists() && Actor.IsAlive && !Actor.IsInVehicle() && !Actor.IsFleeing)
                   {
                       UpdateBlip();
                   }

                   // A ped still in the vehicle but fleeing gets a dimmed blip that flashes every
                   // 500 ms for 5 s and is deleted after 5 s. The flashing check keeps a second
                   // pass from scheduling another deletion.
                   if (Actor.Exists() && Actor.IsAlive && Actor.IsInVehicle() && Actor.IsFleeing)
                   {
                       var vBlip = Actor.CurrentVehicle.AttachedBlip;

                       if (!vBlip.IsFlashing)
                       {
                           vBlip.FlashInterval = 500;
                           vBlip.FlashTimeLeft = 5000;
                           vBlip.Alpha = 100;

                           GlobalAsync.AddAsyncEvent(new DelayedAsyncEvent(5000,
                               () =>
                               {
                                   vehicleBlip.Delete();
                               }));
                       }

                   }
                   else
                   {
                       if (vehicleBlip is not null && vehicleBlip.Exists()) vehicleBlip.Delete();
                   }
               },
               50,
               asyncKey
           ));
        }
        else
        {
            //Small blip logic below.
            var colorHolder = BlipColor.Red; //using default
            // The old blip's colour is carried over unless it is red. Red falls through to the
            // gang colour below, so a ped with a gang blue blip stays blue and a red one takes its
            // gang's colour.
            if (Actor.AttachedBlip != null)
            {
                //If present take the blip color as color holder.
                if (!(Actor.AttachedBlip.Color == BlipColor.Red)) colorHolder = Actor.AttachedBlip.Color;

                Actor.AttachedBlip.Delete();
            }


            //Blip does not have modifiable HeadingIndicator or CoupedIndicator, so we create new one and delete old ones
            foreach (var blip in Actor.AttachedBlips)
            {
                // Every attached blip is hidden, and only enemy-sprite ones are deleted, so other
                // scripts' blips stay on the ped but invisible.
                blip.Alpha = 0;
                if (blip.Sprite.Equals(ImmersifyII.EnemyBlipSprite))
                {
                    blip.Delete();
                }
            }

            Blip actorBlip = Actor.AddBlip();
            // New blips are registered with GarbageCleaner, as on the vehicle path.
            GarbageCleaner.AddBlip(actorBlip);

            actorBlip.Sprite = ImmersifyII.EnemyBlipSprite;

            if (!colorHolder.Equals(BlipColor.Red))
                actorBlip.Color = colorHolder;
            else
            {
                if (Gang is not null)
                    actorBlip.Color = Gang.blipColor;
                else
                    actorBlip.Color = BlipColor.Red;//using default
            }

            SafeNative.Call(Hash.SHOW_HEIGHT_ON_BLIP, actorBlip, true);
            // The personality tint is added only when the config enables it, and only the three
            // listed personalities get a secondary colour.
            ShowPersonalityOnBlip(actorBlip);

            actorBlip.Priority = 255;
            // Same initial minus-180 offset as the vehicle blip. TrackBlipRotation later writes
            // the plain heading.
            actorBlip.Rotation = (int)Actor.Heading - 180;

            actorBlip.Scale = 0.55f;

            actorBlip.Alpha = transparent ? customAlpha : 255;
        }
    }

    /// <summary>
    /// Sets the blip's secondary colour from PersonalityType; any other personality value leaves it
    /// unchanged.
    /// </summary>
    private void ShowPersonalityOnBlip(Blip blip)
    {
        if (!Config.NpcCombat.DisplayPersonalityBlips) return;

        switch (this.PersonalityType)
        {
            case Personality.Type.Coward:
                blip.SecondaryColor = System.Drawing.Color.FromArgb(255, 255, 233, 119);
                break;
            case Personality.Type.Aggressive:
                blip.SecondaryColor = System.Drawing.Color.FromArgb(255, 255, 74, 74);
                break;
            case Personality.Type.Tactical:
                blip.SecondaryColor = System.Drawing.Color.FromArgb(255, 115, 115, 255);
                break;
        }
    }

    /// <summary>
    /// Deletes the ped's enemy-sprite blips. With flash they flash every 500 ms for 5 s and are
    /// deleted after 5 s, and flashOnly keeps them. Blips of other sprites are untouched, and
    /// nothing happens when blips are hidden.
    /// </summary>
    public void RemoveBlipIfPresent(bool flash = false, bool flashOnly = false)
    {
        if (Config.General.HideBlips) return;

        // The attached blips are copied to an array first because the loop deletes them while
        // iterating.
        foreach (Blip blip in Actor.AttachedBlips.ToArray())
        {
            if (blip != null && blip.Sprite.Equals(ImmersifyII.EnemyBlipSprite))
            {
                if (flash)
                {
                    // An already flashing blip keeps its current timer instead of restarting the
                    // 5-second flash.
                    if (!blip.IsFlashing)
                    {
                        blip.FlashInterval = 500;
                        blip.FlashTimeLeft = 5000;
                    }

                    if (!flashOnly)
                    {
                        GlobalAsync.AddAsyncEvent(new DelayedAsyncEvent(5000,
                            () =>
                            {
                                DebugService.Log("[Flee] Removing blip!", Actor);
                                blip.Delete();
                            }));
                    }
                }
                else blip.Delete();
            }
        }
    }

    public void UpdatePersistence()
    {
        // The ped is released, with its blip removed, once it is at least the configured distance
        // from the player or dead. Both checks are logged so the reason can be seen.
        if (Actor.DistanceTo(Game.Player.Character) >= Config.NpcCombat.EnemiesPersistanceDistance || Actor.IsDead)
        {
            DebugService.Log($"[Enemy] Releasing! Ped is too far away: {Actor.Position.DistanceTo(Game.Player.Character.Position) >= Config.NpcCombat.EnemiesPersistanceDistance} | Is Dead: {Actor.IsDead}");
            Release();
        }
    }

    /// <summary>
    /// Turns the ped into a fleeing civilian. Flee attributes are switched, stealth and action mode
    /// are dropped, weapons are discarded and the ped runs from the player. alliesCount only
    /// chooses which shout plays first.
    /// </summary>
    public void Flee(int alliesCount = 0)
    {
        SafeNative.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, Actor, eCombatAttribute.CA_ALWAYS_FLEE, true);
        SafeNative.Call(Hash.SET_PED_FLEE_ATTRIBUTES, this.Actor, 512, false);
        SafeNative.Call(Hash.SET_PED_STEALTH_MOVEMENT, Actor, false, "DEFAULT_ACTION");
        SafeNative.Call(Hash.SET_PED_USING_ACTION_MODE, Actor, false, -1, "DEFAULT_ACTION");

        // Release(false) clears the enemy tags but keeps the blip, so it can be dimmed and flashed
        // below rather than vanishing.
        Release(false);

        Actor.Weapons.Drop();

        foreach (var blip in Actor.AttachedBlips.ToHashSet())
        {
            if (blip != null && blip.Sprite.Equals(ImmersifyII.EnemyBlipSprite))
            {
                // State is set to Flee only afterwards, so UpdateBlip still redraws here, at alpha
                // 100. The next call disables the cone on the new blip.
                UpdateBlip(true, 100);
                SafeNative.Call(Hash.SET_BLIP_SHOW_CONE, Actor.AttachedBlip, false);
            }
        }

        if (alliesCount > 0)
            Actor.PlaySpeechWithDelayedQueue("FALL_BACK", "SPEECH_PARAMS_FORCE", "GENERIC_FRIGHTENED_HIGH", "GENERIC_CURSE_HIGH");
        else
            Actor.PlaySpeechWithDelayedQueue("GENERIC_FRIGHTENED_HIGH", "SPEECH_PARAMS_FORCE", "GENERIC_CURSE_HIGH");

        Actor.Task.ClearAll();
        Actor.Task.ReactAndFlee(Game.Player.Character);

        State = ActionState.Flee;
        // The dimmed blip now flashes and is deleted 5 s later.
        RemoveBlipIfPresent(true);
    }

    /// <summary>
    /// Decides whether the ped keeps fighting, loses visual or flees. A ped already fleeing in Flee
    /// state, or dead, is left alone. Same-gang peds always flee. Melee matchups, injury and hand
    /// hits can each trigger Flee.
    /// </summary>
    public void TrackFightOrFlight(bool AnyEnemyHasVisual)
    {


        if ((State == ActionState.Flee && Actor.IsFleeing) || Actor.IsDead) return;

        if (GangData.IsPedAndPlayerSameGang(Actor))
        {
            Flee(0);
            return;
        }

        // True when combat happened within the search window. Elapsed time uses integer seconds:
        // with a 12 s window, 12,999 ms gives 12, which is not above 12, so it is still recent.
        bool LastCombatTimeWillBeUnset = LastCombatTime != -1 && !((Game.GameTime - LastCombatTime) / 1000 > Config.EnemiesSearch.SearchDurationSeconds);

        // Only ActiveCombat is downgraded to LostVisual, so a ped already searching or fleeing
        // keeps its state.
        if (!AnyEnemyHasVisual && LastCombatTimeWillBeUnset)
        {
            //lose visual but search/recently in combat
            if (State == ActionState.ActiveCombat)
            {
                State = ActionState.LostVisual;
            }
        }

        bool hasMeleeWeaponInHand = Actor.Weapons.Current?.Group == WeaponGroup.Unarmed || Actor.Weapons.Current?.Group == WeaponGroup.Melee;
        bool playerMoreLikelyToBeMelee = Game.Player.Character.IsInVehicle() || Game.Player.Character.Weapons.Current?.Group == WeaponGroup.Unarmed || Game.Player.Character.Weapons.Current?.Group == WeaponGroup.Melee;
        bool isPlayerInMeleeVehicle = Game.Player.Character.IsInVehicle() && Function.Call<bool>(Hash.IS_PED_IN_ANY_PUBLIC_TRANSPORT, Game.Player.Character);

        // && binds tighter than ||. The branch runs when the ped has no firearm in hand and the
        // player is in public transport, or when the player is in a vehicle or unarmed or melee
        // and either the ped can see the player or the player is shooting.
        if (hasMeleeWeaponInHand && isPlayerInMeleeVehicle || playerMoreLikelyToBeMelee && (Actor.CanSeePlayer() || Game.Player.Character.IsShooting))
        {
            //dont react on flee
            if (Actor.IsFleeing) return;

            OutputArgument selectedWeaponHash = new OutputArgument();
            Function.Call(Hash.GET_CURRENT_PED_WEAPON, Actor, selectedWeaponHash, false);

            // The ped's best weapon decides the outcome: a firearm is equipped to fight on, and no
            // weapon, unarmed or melee makes the ped flee.
            Weapon selectedWeapon = this.Actor.Weapons.BestWeapon;

            if (selectedWeapon != null && !(selectedWeapon.Group == WeaponGroup.Unarmed || selectedWeapon.Group == WeaponGroup.Melee))
            {
                DebugService.Log($"[EnemiesProcessor] Enemy has firearm: {selectedWeapon} | Equipping!", Actor);
                Function.Call(Hash.SET_CURRENT_PED_WEAPON, Actor, selectedWeapon.Hash, true);
            }
            else if ((selectedWeapon is null || selectedWeapon.Group == WeaponGroup.Unarmed) || selectedWeapon.Group == WeaponGroup.Melee)
            {
                Flee(0);
            }
        }

        // Injury check: below 80% of max health, for example under 160 of 200, the ped flees when
        // its FleeChance roll is at most the config value. A roll of 40 against a config of 50
        // flees; 60 does not.
        if (Actor.Health < Actor.MaxHealth * 0.8)
        {
            if (!(FleeChance > Config.NpcCombat.FleeChance))
            {
                Actor.SetMovementClipset("move_injured_generic");
                Flee(); return;
            }
        }

        //if injured in hand
        if (Actor.IsHitInHand() && Actor.Weapons.Current is not null && !Actor.IsInjured && Actor.DamageRecords.Any(d => d.Attacker == Game.Player.Character))
        {
            int disarmChanceInt = Util.RandomInt(1, 101);

            if (!(disarmChanceInt > Config.NpcCombat.DisarmChance))
            {
                DebugService.Log("[EnemiesProcessor] NPC was hit in hand - DISARM and Flee()!", Actor);

                Flee();
            }
        }
    }

    /// <summary>
    /// Runs one search step at most once per second. The first call only starts the one-second
    /// timer. The step is skipped while more than two peds are fighting this one.
    /// </summary>
    public void PlayerSearchTick(Vector3 LastKnownPlayerLocation, bool CanEnemiesBeAlerted, bool PlayerVehicleHasBeenMade, Action NotifyEnemies)
    {
        if (SearchTickTime == -1) SearchTickTime = Game.GameTime;

        if (Game.GameTime - SearchTickTime < 1000 || World.GetAllPeds().Where(p => p.IsInCombatAgainst(Actor)).Count() > 2)
            return;

        // Counts enemy-tagged peds within 50 units of the player that are speaking. With fewer
        // than two talking, this ped calls out a random search line.
        int enemyLeftTotal = World.GetNearbyPeds(Game.Player.Character, 50f).Where(p => p.IsAmbientSpeechPlaying && p.GetCustomDataAsBool("IsEnemy")).Count();

        if (enemyLeftTotal < 2 && enemyLeftTotal != -1)
        {
            List<string> speech = new() { "FOOT_CHASE_LOSING", "MOVE_IN", "SURROUNDED" };
            Actor.PlayAmbientSpeech(speech.GetRandomElement());
        }

        PerformSearch(LastKnownPlayerLocation, CanEnemiesBeAlerted, PlayerVehicleHasBeenMade, NotifyEnemies);
        SearchTickTime = Game.GameTime;
    }

    /// <summary>
    /// Moves the ped toward a weighted guess of the player's position. Stealth or action mode is
    /// chosen first, a new destination is picked when none is set or it lies within 8 units, a
    /// stuck ped is re-routed, and a sighting in daylight or close range alerts the other enemies
    /// after a delay.
    /// </summary>
    private void PerformSearch(Vector3 LastKnownPlayerLocation, bool CanEnemiesBeAlerted, bool PlayerVehicleHasBeenMade, Action NotifyEnemies)
    {
        if (StealthModeChance == -1) StealthModeChance = Util.RandomInt(0, 101);

        if (StealthModeChance <= 50)
        {
            if (!Actor.IsInStealthMode)
            {
                int stealthAlphaValue = Config.EnemiesSearch.StealthEnemyBlipsOpacity;

                Blip enemyBlip = Actor.AttachedBlips.Where(b => b.Sprite.Equals(ImmersifyII.EnemyBlipSprite)).FirstOrDefault();

                // True in the last five seconds of a search. With a 30 s duration and 25 s
                // elapsed, 30 - 25 = 5, which is not above 5, so it is true.
                bool lessThanFiveSecondsOfSearchLeft = SearchTime != -1 && State.Equals(ActionState.Search) && !(Config.EnemiesSearch.SearchDurationSeconds - ((Game.GameTime - SearchTime) / 1000) > 5);

                SafeNative.Call(Hash.SET_PED_STEALTH_MOVEMENT, Actor, true, "DEFAULT_ACTION");

                string losingBlipAsyncKey = string.Format("searchBlipTracking:{0}", Actor.Handle);
                // Blip fade loop for a stealthy searcher. It keeps running while the ped is a
                // living, non-fleeing enemy in Search state with more than five seconds left. The
                // update recomputes the captured flag, which is what lets the condition turn
                // false.
                GlobalAsync.Ensure(losingBlipAsyncKey, () => new ContinuousAsyncEvent(
                    () => {
                        return Actor.GetCustomDataAsBool("IsEnemy") && Actor.IsAlive && !Actor.IsFleeing && Actor.Exists() && State.Equals(ActionState.Search) && !lessThanFiveSecondsOfSearchLeft;
                    },
                    () =>
                    {
                        // The blip is looked up once, before the loop starts; if it has since been
                        // deleted, the loop does nothing.
                        if (enemyBlip is null || !enemyBlip.Exists()) return;
                        lessThanFiveSecondsOfSearchLeft = SearchTime != -1 && State.Equals(ActionState.Search) && !(Config.EnemiesSearch.SearchDurationSeconds - ((Game.GameTime - SearchTime) / 1000) > 5);
                        bool isActorInPlayerView = Game.Player.IsPedInFov(Actor);

                        if (isActorInPlayerView)
                        {
                            if (enemyBlip.Alpha < 255)
                            {
                                // Visible to the player, the blip brightens by 5 per step up to
                                // 255. Out of view it dims by 5 per step down to the configured
                                // stealth opacity; from 255 down to 80 takes 35 steps.
                                enemyBlip.Alpha = Math.Min(enemyBlip.Alpha + 5, 255);
                            }
                        }
                        else
                        {
                            if (enemyBlip.Alpha > stealthAlphaValue)
                            {
                                enemyBlip.Alpha = Math.Max(enemyBlip.Alpha - 5, stealthAlphaValue);
                            }
                        }
                    },
                    () =>
                    {
                    },
                    50,
                    losingBlipAsyncKey)
                );
            }
        }
        else
        {
            SafeNative.Call(Hash.SET_PED_USING_ACTION_MODE, Actor, true, -1, "DEFAULT_ACTION");
        }

        // A new destination is picked when none is set or the ped is within 8 units of the current
        // one; otherwise the else branch checks whether the ped is stuck.
        if (Destination == Vector3.Zero || Actor.Position.DistanceTo(Destination) < 8f)
        {
            Vector3 randomPointNearPlayer = Vector3.Zero;

            // While a wrong-direction detour is running and a destination exists, a roll under 30
            // sends the ped 15 to 30 units from its own position and restarts the detour timer.
            if (Util.RandomInt(0, 101) < 30 && LastWrongDirectionTime != -1 && Destination != Vector3.Zero)
            {
                randomPointNearPlayer = Actor.Position.Around(Util.RandomInt(15, 31));
                LastWrongDirectionTime = Game.GameTime;
            }
            else if (LastWrongDirectionTime != -1 && ((Game.GameTime - LastWrongDirectionTime) / 1000) > Config.EnemiesSearch.WrongDirectionDurationSeconds)
            {
                randomPointNearPlayer = Actor.Position.Around(Util.RandomInt(10, 30));
                LastWrongDirectionTime = -1;
            }
            else if (LastWrongDirectionTime == -1)
            {
                List<KeyValuePair<int, Func<Vector3>>> spots = new()
                {
                    new KeyValuePair<int, Func<Vector3>>(10, () => Game.Player.Character.Position.Around(5f)),
                    new KeyValuePair<int, Func<Vector3>>(20, () => LastKnownPlayerLocation.Around(5f)),
                    new KeyValuePair<int, Func<Vector3>>(35, () => LastKnownPlayerLocation.Around(10f)),
                    new KeyValuePair<int, Func<Vector3>>(35, () => LastKnownPlayerLocation.Around(20f))
                };

                int totalWeight = 0;
                foreach (KeyValuePair<int, Func<Vector3>> spot in spots)
                    totalWeight += spot.Key;

                // Weights add to 100. For example, a roll of 25 passes 10, stops under 30 and
                // picks a point within 5 of the last known location; only 10% of rolls use the
                // player's live position.
                int randomValue = Util.RandomInt(0, totalWeight);

                int cumulativeWeight = 0;
                foreach (KeyValuePair<int, Func<Vector3>> spot in spots)
                {
                    cumulativeWeight += spot.Key;
                    if (randomValue < cumulativeWeight)
                    {
                        randomPointNearPlayer = spot.Value.Invoke();
                        break;
                    }
                }
            }

            // A zero point means no move was chosen this step, so the destination and current task
            // are kept.
            if (randomPointNearPlayer == Vector3.Zero) return;

            Destination = randomPointNearPlayer;
            // Tasks are cleared before the chosen movement task is given, and each movement skips
            // peds in vehicles.
            Actor.Task.ClearAll();

            List<KeyValuePair<int, Action>> paths = new()
            {
                new KeyValuePair<int, Action>(33, () => { if (!Actor.IsInVehicle()) Actor.Task.WanderAround(randomPointNearPlayer, 5f); }),
                new KeyValuePair<int, Action>(33, () => { if (!Actor.IsInVehicle()) Actor.Task.GoTo(randomPointNearPlayer, -1); }),
                new KeyValuePair<int, Action>(34, () => { if (!Actor.IsInVehicle()) Actor.Task.RunTo(randomPointNearPlayer, false, -1); }),
            };

            // The roll spans 0 to 99 and the path weights add up to 100, so every roll runs a path.
            int randomPathChance = Util.RandomInt(0, 100);
            int totalChance = 0;
            foreach (KeyValuePair<int, Action> path in paths)
            {
                totalChance += path.Key;
                if (randomPathChance < totalChance)
                {
                    path.Value.Invoke();
                    break;
                }
            }
        }
        else if (Destination != Vector3.Zero)
        {
            //Stop running around if destination was not reached and distance not changed. 
            if ((DistanceToDestination == Actor.Position.DistanceTo(Destination)) && !(Actor.IsVaulting || Actor.IsClimbing))
            {
                Actor.Task.ClearAllImmediately();
                SafeNative.Call(Hash.TASK_GO_TO_COORD_ANY_MEANS, Actor, Destination.X, Destination.Y, Destination.Z, 3.0);
                Destination = Vector3.Zero;
            }
            else
                DistanceToDestination = Actor.Position.DistanceTo(Destination);
        }

        if (Actor.CanSeePlayer() && CanEnemiesBeAlerted && PlayerVehicleHasBeenMade)
        {
            //eg. do not alert enemies if at night, and player is not close
            if ((World.CurrentTimeOfDay.Hours >= 6 && World.CurrentTimeOfDay.Hours <= 21) || Actor.Position.DistanceTo(Game.Player.Character.Position) <= 25f)
            {
                DebugService.Log("[EnemiesProcessor] [PS] Seeing player in fov, alerting!", Actor);

                // The alert fires one second later and only if the ped is still alive then, so
                // killing the spotter in that second stops it.
                GlobalAsync.AddAsyncEvent(new DelayedAsyncEvent(1000, () =>
                {
                    if (Actor.IsAlive) NotifyEnemies.Invoke();
                }));
            }
        }
    }
}
