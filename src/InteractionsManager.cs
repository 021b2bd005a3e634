/*
 * Lets the player, while unarmed, aim at a nearby ped to start a dialogue, then greet, antagonize,
 * flip off, melee or draw a weapon through on-screen button hints. Process must run every frame:
 * it handles an on/off chord, ends the interaction when the ped is out of range or in combat,
 * registers suitable peds within 20 units as Interlocutor records, lets close peds start contact
 * on their own, and then handles input for the focused ped or picks a new one from the aim
 * control. CurrentInterlocutor and IsFocusedOnInterlocutor are the shared state, and every end
 * path resets both together. A periodic cleaner drops records whose ped is no longer suitable and
 * restores the ped's saved targetability.
 */
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using System.Linq;
using System.Collections.Generic;
using System;

public static class InteractionsManager
{
    /// <summary>
    /// Peds wrapped as Interlocutor records. Entries added by the nearby scan store the ped's
    /// original CanBeTargetted and then set it false on the ped; CleanUp and the disable toggle put
    /// the stored value back before removing an entry.
    /// </summary>
    private static List<Interlocutor> Interlocutors = new List<Interlocutor>();
    /// <summary>
    /// The ped currently focused or under consideration; null when there is no interaction.
    /// </summary>
    private static Interlocutor CurrentInterlocutor = null;
    /// <summary>
    /// Button-hint movie; ShowInstructionalButtons clears and rebuilds it on every focused frame.
    /// </summary>
    private static Scaleform InstructionalButtons = new Scaleform("instructional_buttons");
    /// <summary>
    /// GameTime in milliseconds when Draw weapon auto-selected a gun, or -1 for none; for the next
    /// 1000 ms attack controls are blocked so the same press does not fire the weapon.
    /// </summary>
    private static int WeaponSelectedAt = -1;
    /// <summary>
    /// Set by BeginDialogue on the aim path and cleared by every end path; while true, controls are
    /// suppressed, the camera follows the ped and the button hints are drawn.
    /// </summary>
    private static bool IsFocusedOnInterlocutor = false;
    /// <summary>
    /// Built with CleanUp and a 5000 interval; its Update call sits after the disabled check, so no
    /// cleaning happens while interactions are off.
    /// </summary>
    private static PeriodicExecutor Cleaner = new PeriodicExecutor(CleanUp, 5000);
    /// <summary>
    /// Copied from stealth mode each frame; while set, scanned peds are made targetable, no new
    /// records are added and no interaction input is handled.
    /// </summary>
    private static bool Suppressed = false;
    private static bool InteractionsDisabled = false;
    /// <summary>
    /// Checked in array order and the first owned entry is selected, so the order sets the
    /// preference among pistols.
    /// </summary>
    private static WeaponHash[] pistolWeapons = new WeaponHash[]
{
    WeaponHash.Pistol,
    WeaponHash.PistolMk2,
    WeaponHash.CombatPistol,
    WeaponHash.APPistol,
    WeaponHash.Pistol50,
    WeaponHash.MarksmanPistol,
    WeaponHash.Revolver,
    WeaponHash.RevolverMk2,
    WeaponHash.DoubleActionRevolver,
    WeaponHash.CeramicPistol,
    WeaponHash.NavyRevolver,
    WeaponHash.GadgetPistol,
    WeaponHash.SNSPistol,
    WeaponHash.SNSPistolMk2,
    WeaponHash.HeavyPistol,
    WeaponHash.VintagePistol,
    WeaponHash.MachinePistol,
    WeaponHash.FlareGun,
    WeaponHash.UpNAtomizer,
    WeaponHash.PistolXM3
};


    /// <summary>
    /// Needs to be called every frame, because DisableControlThisFrame and EnableControlThisFrame
    /// only last for the current frame.
    /// </summary>
    public static void Process()
    {
        if (Game.IsControlPressed(Control.Aim) && Game.IsControlJustPressed(Control.VehicleDuck))
        {
            // Holding Aim and then pressing VehicleDuck flips the state, so the same chord turns
            // interactions off and back on.
            InteractionsDisabled = !InteractionsDisabled;
            string state = InteractionsDisabled ? "disabled" : "enabled";
            Screen.ShowHelpText($"~y~Interactions {state}", -1);
            DebugService.Log($"[InteractionsManager] Interactions {state}");

            if (InteractionsDisabled)
            {
                // Restores each ped's saved targetability before the records are dropped; without
                // this, registered peds would stay untargetable after the system is disabled.
                foreach (var i in Interlocutors.ToList())
                {
                    if (i.Actor?.Exists() == true)
                        i.Actor.CanBeTargetted = i.CanBeTargetted;
                }

                Interlocutors.Clear();

                if (CurrentInterlocutor != null)
                {
                    CurrentInterlocutor.EndInteraction();
                    CurrentInterlocutor = null;
                    IsFocusedOnInterlocutor = false;
                }
            }
        }

        // Talk range is 20 units in a vehicle and 10 on foot. This range check runs even while
        // interactions are disabled.
        int distanceToTalk = Game.Player.Character.IsInVehicle() ? 20 : 10;

        if (CurrentInterlocutor != null && CurrentInterlocutor.Actor != null && CurrentInterlocutor.Actor.DistanceTo(Game.Player.Character) >= distanceToTalk)
        {
            CurrentInterlocutor.EndInteraction();
            CurrentInterlocutor = null;
            IsFocusedOnInterlocutor = false;
        }

        // Everything below is skipped while disabled.
        if (InteractionsDisabled) return;

        Suppressed = Game.Player.Character.IsInStealthMode;

        Cleaner.Update();

        if (WeaponSelectedAt != -1)
        {
            // Example: a weapon selected at GameTime 50000 keeps Attack and Attack2 blocked
            // through 51000; on the first frame after that, the marker resets to -1.
            if (Game.GameTime - WeaponSelectedAt <= 1000)
            {
                Game.DisableControlThisFrame(GTA.Control.Attack);
                Game.DisableControlThisFrame(GTA.Control.Attack2);
            }
            else WeaponSelectedAt = -1;
        }

        // Basic state checks
        if (Game.Player.Character.Weapons.Current?.Group != WeaponGroup.Unarmed &&
            Game.Player.Character.Weapons.Current?.Group != default(WeaponGroup) ||
            Game.Player.Character.IsInCombat) return;

        if (Game.Player.Character.IsInVehicle())
        {
            // Vehicle aiming is blocked unless the current ped is marked unsuitable, and only when
            // the native call on the current vehicle returns false.
            if (((CurrentInterlocutor == null) || !CurrentInterlocutor.Actor.GetCustomDataAsBool("UnsuitableForInteractions")) && Game.Player.Character.IsInVehicle() && !SafeNative.Call<bool>((Hash)0x25ECB9F8017D98E0, Game.Player.Character.CurrentVehicle))
                Game.DisableControlThisFrame(GTA.Control.VehicleAim);

            // While focused from a vehicle, the cinematic camera, horn and exit are blocked so
            // they do not trigger alongside the interaction keys.
            if (IsFocusedOnInterlocutor)
            {
                Game.DisableControlThisFrame(GTA.Control.VehicleCinCam);
                Game.DisableControlThisFrame(GTA.Control.VehicleHorn);
                Game.DisableControlThisFrame(GTA.Control.VehicleExit);
            }
        }

        // A ped that enters combat ends the interaction before any input is read for it.
        if (CurrentInterlocutor?.Actor != null && CurrentInterlocutor.Actor.Exists() && CurrentInterlocutor.Actor.IsInCombat)
        {
            CurrentInterlocutor.EndInteraction();
            CurrentInterlocutor = null;
            IsFocusedOnInterlocutor = false;
        }

        // Map nearby suitable peds to interlocutors
        var peds = World.GetNearbyPeds(Game.Player.Character, 20f);
        foreach (var ped in peds)
        {
            // Peds fighting the player are made targetable again, because registration clears the
            // flag and the player must still be able to lock onto attackers.
            if (!ped.CanBeTargetted && ped.IsInCombatAgainst(Game.Player.Character))
                ped.CanBeTargetted = true;

            if (Suppressed && !ped.CanBeTargetted)
                ped.CanBeTargetted = true;

            if (Suppressed) continue;

            if (!Interlocutor.IsPedSuitable(ped)) continue;

            // Each ped is registered at most once; the check compares Actor references.
            if (Interlocutors.Any(i => i.Actor == ped)) continue;

            var interlocutor = new Interlocutor(ped);
            // The ped's original flag is saved before it is cleared, so it can be restored later.
            interlocutor.CanBeTargetted = ped.CanBeTargetted;
            interlocutor.Actor.CanBeTargetted = false;

            if (!Interlocutors.Contains(interlocutor))
                Interlocutors.Add(interlocutor);
        }

        if (Game.Player.Character.IsInMeleeCombat || Suppressed) return;

        // Peds only start contact on their own while nothing is focused.
        if (!IsFocusedOnInterlocutor)
        {
            bool hasGun = Game.Player.Character.Weapons.Current.Group != WeaponGroup.Unarmed;

            var nearby = World.GetNearbyPeds(Game.Player.Character, 5f);
            foreach (var ped in nearby)
            {
                // A ped within 5 units starts contact only if the player is unarmed, and the ped
                // is suitable, on foot, not a cop and able to see the player. It must also either
                // not be a gang member or belong to the player's gang.
                if (!hasGun && Interlocutor.IsPedSuitable(ped) &&
                    !ped.IsInVehicle() &&
                    !ped.IsCop() &&
                    ped.CanSeePlayer() &&
                    (!GangData.IsPedGangMember(ped) || GangData.IsPedAndPlayerSameGang(ped)))
                {
                    var relatedInterlocutor = Interlocutors.FirstOrDefault(i => i.Actor == ped);
                    // Only peds that are already registered and have a ChanceToStartFirst below 25
                    // act; friendly ones greet the player and the others antagonize.
                    if (relatedInterlocutor != null && relatedInterlocutor.ChanceToStartFirst < 25)
                    {
                        bool friendly = relatedInterlocutor.IsFriendly;

                        if (friendly)
                            relatedInterlocutor.GreetPlayer();
                        else
                        {
                            // Scenario dummy peds are never made to antagonize the player.
                            if (relatedInterlocutor.Actor.GetCustomDataAsBool("scenario_dummy_ped"))
                                continue;
                            relatedInterlocutor.AntagonizePlayer();
                        }
                    }
                }
            }
        }
        else if (!Game.Player.Character.IsInVehicle() && CurrentInterlocutor != null && !CurrentInterlocutor.Actor.IsWalking && !CurrentInterlocutor.IsCoward)
        {
            // A focused ped that is standing still and not a coward turns hostile once it has been
            // focused without talk for longer than its patience.
            if (CurrentInterlocutor.FirstFocusTime != -1 && CurrentInterlocutor.FocusWithoutTalkingPatienceTime != -1 && Game.GameTime - CurrentInterlocutor.FirstFocusTime >= CurrentInterlocutor.FocusWithoutTalkingPatienceTime)
            {
                CurrentInterlocutor.AntagonizePlayer();
            }
        }

        // Handle interaction input
        if (IsFocusedOnInterlocutor && CurrentInterlocutor != null)
        {
            // The game's own actions for these keys are blocked first, because Talk, Enter and the
            // melee keys serve as the interaction buttons while focused.
            DisableControlsThisFrame();
            ShowInstructionalButtons();
            CurrentInterlocutor.FocusCamera();

            Weapon bestWeapon = Game.Player.Character.Weapons.BestWeapon;

            // Dead or non-human peds skip Talk and Enter, which matches the hint branch that
            // offers them only weapon and melee options.
            bool validActor = CurrentInterlocutor.Actor.IsHuman && !CurrentInterlocutor.Actor.IsDead;

            if (validActor && Game.IsControlJustPressed(Control.Talk))
            {
                // For scenario dummy peds, the press only sets a custom-data flag for other code
                // to read; no dialogue is played.
                if (CurrentInterlocutor.Actor.GetCustomDataAsBool("scenario_dummy_ped"))
                    CurrentInterlocutor.Actor.SetCustomData("playerInteracted", true);
                else
                    CurrentInterlocutor.PlayerGreets();
            }
            else if (validActor && Game.IsControlJustPressed(Control.Enter))
            {
                if (CurrentInterlocutor.Actor.GetCustomDataAsBool("scenario_dummy_ped"))
                    CurrentInterlocutor.Actor.SetCustomData("playerDeclined", true);
                else
                    CurrentInterlocutor.PlayerInsults();
            }
            else if (Game.Player.Character.IsInVehicle() && Game.IsControlJustPressed(Control.MeleeAttackLight) && Game.Player.Character.Weapons.Current.Group == WeaponGroup.Unarmed)
            {
                // Flip off from a vehicle. Targetability is restored, the interaction ends, attack
                // and vehicle aim are re-enabled for this frame, and the player's tasks are
                // cleared after 500 ms.
                CurrentInterlocutor.CanBeTargetted = true;
                CurrentInterlocutor.EndInteraction();
                IsFocusedOnInterlocutor = false;
                Game.EnableControlThisFrame(Control.Attack);
                Game.EnableControlThisFrame(Control.VehicleAim);
                GlobalAsync.AddAsyncEvent(new DelayedAsyncEvent(500, () => Game.Player.Character.Task.ClearAll()));
                CurrentInterlocutor = null;
            }
            else if (Game.IsControlJustPressed(Control.MeleeAttackLight) && CurrentInterlocutor.Actor.DistanceTo(Game.Player.Character) <= 2 && !Game.Player.Character.IsInVehicle())
            {
                // Melee on foot within 2 units. The ped is marked unsuitable so GetTargetedPed
                // skips it from then on. CurrentInterlocutor is nulled only at the end, because
                // the melee task call still reads its Actor.
                CurrentInterlocutor.CanBeTargetted = true;
                CurrentInterlocutor.EndInteraction();
                IsFocusedOnInterlocutor = false;
                CurrentInterlocutor.Actor.SetCustomData("UnsuitableForInteractions", true);
                Game.EnableControlThisFrame(Control.Attack);
                Game.EnableControlThisFrame(Control.MeleeAttack1);
                Game.EnableControlThisFrame(Control.MeleeAttack2);
                Game.EnableControlThisFrame(Control.MeleeAttackLight);
                Function.Call(Hash.TASK_PUT_PED_DIRECTLY_INTO_MELEE, Game.Player.Character, CurrentInterlocutor.Actor, .5f, -1, 1f, 0);
                GlobalAsync.AddAsyncEvent(new DelayedAsyncEvent(500, () => Game.Player.Character.Task.ClearAll()));
                CurrentInterlocutor = null;
            }
            else if (validActor && bestWeapon.Group != WeaponGroup.Unarmed && Game.IsControlJustPressed(Control.Attack))
            {
                // Draw weapon: a pistol is preferred over the best weapon, and the switch starts
                // the 1000 ms attack block.
                Game.DisableControlThisFrame(Control.Attack);
                WeaponHash bestPistol = bestWeapon.Hash;

                // Example: a player who owns CombatPistol and Revolver gets CombatPistol, since it
                // comes earlier in the array. With no pistol, the best weapon's hash is kept.
                foreach (var pistolWeapon in pistolWeapons)
                {
                    if (Game.Player.Character.Weapons.HasWeapon(pistolWeapon))
                    {
                        bestPistol = pistolWeapon;
                        break;
                    }
                }

                Game.Player.Character.Weapons.Select(bestPistol);

                Game.DisableControlThisFrame(Control.Attack);
                WeaponSelectedAt = Game.GameTime;
                CurrentInterlocutor.EndInteraction();
                CurrentInterlocutor = null;
                IsFocusedOnInterlocutor = false;
            }

            // The range is checked again after input, so a ped that moved away during this frame's
            // handling is released.
            distanceToTalk = Game.Player.Character.IsInVehicle() ? 20 : 10;
            if (CurrentInterlocutor != null && CurrentInterlocutor.Actor != null && CurrentInterlocutor.Actor.DistanceTo(Game.Player.Character) >= distanceToTalk)
            {
                CurrentInterlocutor.EndInteraction();
                CurrentInterlocutor = null;
                IsFocusedOnInterlocutor = false;
            }
        }

        // Holding aim, or vehicle aim when in a car, is what opens and keeps an interaction;
        // releasing it ends the interaction in the else branch.
        var triggerControl = Game.Player.Character.IsInVehicle() ? Control.VehicleAim : Control.Aim;
        if (Game.IsControlPressed(triggerControl))
        {
            

            // While a ped is focused, holding aim does not retarget, so focus cannot jump to
            // another ped.
            if (IsFocusedOnInterlocutor) return;
            var targettedPed = GetTargetedPed();
            if (targettedPed != null && Interlocutor.IsPedSuitable(targettedPed))
            {
                CurrentInterlocutor = Interlocutors.FirstOrDefault(i => i.Actor == targettedPed);
                if (CurrentInterlocutor == null)
                {
                    // A ped first met through aiming gets a record that stores its flag, but its
                    // actor is not made untargetable here.
                    CurrentInterlocutor = new Interlocutor(targettedPed);
                    CurrentInterlocutor.CanBeTargetted = targettedPed.CanBeTargetted;
                    Interlocutors.Add(CurrentInterlocutor);
                }

                distanceToTalk = 10;
                // A fixed 10-unit range applies here even in a vehicle. The record stays in the
                // list when this returns without focusing.
                if (CurrentInterlocutor.Actor.GetCustomDataAsBool("UnsuitableForInteractions") || CurrentInterlocutor.Actor.DistanceTo(Game.Player.Character) >= distanceToTalk) return;

                IsFocusedOnInterlocutor = true;
                CurrentInterlocutor = Interlocutors.FirstOrDefault(i => i.Actor == targettedPed);
                CurrentInterlocutor.BeginDialogue();
            }
        }
        else if (CurrentInterlocutor != null)
        {
            // Aim was released: the camera is freed, and the ped says goodbye unless it carries
            // the companion flag.
            CurrentInterlocutor.ClearCameraFocus();

            if (!CurrentInterlocutor.Actor.GetConfigFlag((int)CustomPedFlags.HoodcoreCompanion))
                CurrentInterlocutor.Bye();

            CurrentInterlocutor.EndInteraction();
            CurrentInterlocutor = null;
            IsFocusedOnInterlocutor = false;
        }
    }

    /// <summary>
    /// Returns the ped whose head lies closest to the camera's forward direction, within a cone
    /// where the dot product exceeds 0.5 (about 60 degrees off centre) and with a clear line of
    /// sight. Example: a ped at dot 0.9 beats one at 0.7; a ped at 0.4 is never chosen. Returns
    /// null when none qualifies.
    /// </summary>
    private static Ped GetTargetedPed()
    {
        Vector3 cameraPosition = GameplayCamera.Position;
        Vector3 cameraDirection = GameplayCamera.Direction;

        Ped closestPed = null;
        float closestDotProduct = -1;

        foreach (var ped in World.GetAllPeds())
        {
            // The player and peds marked unsuitable, such as melee targets, are never returned.
            if (ped == Game.Player.Character || ped.GetCustomDataAsBool("UnsuitableForInteractions")) continue;

            Vector3 pedPosition = ped.Bones[Bone.SkelHead].Position;
            Vector3 vectorToPed = pedPosition - cameraPosition;
            vectorToPed.Normalize();

            float dotProduct = Vector3.Dot(cameraDirection, vectorToPed);

            // The raycast is only done for candidates that beat the current best.
            if (dotProduct > closestDotProduct && dotProduct > 0.5f)
            {
                RaycastResult raycastResult = World.Raycast(cameraPosition, pedPosition, IntersectFlags.Everything);

                if (raycastResult.HitEntity == ped || raycastResult.HitEntity == null)//no blocking collisions
                {
                    closestPed = ped;
                    closestDotProduct = dotProduct;
                }
            }
        }

        return closestPed;
    }

    /// <summary>
    /// Called on every focused frame, so these controls stay blocked for as long as the focus
    /// lasts.
    /// </summary>
    private static void DisableControlsThisFrame()
    {
        Game.DisableControlThisFrame(Control.Aim);
        // Uses the same native condition as in Process; vehicle aim is only blocked when the call
        // returns false.
        if (Game.Player.Character.IsInVehicle() && !SafeNative.Call<bool>((Hash)0x25ECB9F8017D98E0, Game.Player.Character.CurrentVehicle)) Game.DisableControlThisFrame(Control.VehicleAim);
        Game.DisableControlThisFrame(Control.VehicleHeadlight);
        Game.DisableControlThisFrame(Control.Attack);
        Game.DisableControlThisFrame(Control.MeleeAttack1);
        Game.DisableControlThisFrame(Control.MeleeAttack2);
        Game.DisableControlThisFrame(Control.MeleeAttackAlternate);
        Game.DisableControlThisFrame(Control.MeleeAttackHeavy);
        Game.DisableControlThisFrame(Control.MeleeAttackLight);
        Game.DisableControlThisFrame(Control.Talk);
        Game.DisableControlThisFrame(Control.Context);
        Game.DisableControlThisFrame(Control.Enter);
        Game.DisableControlThisFrame(Control.Whistle);
    }

    private static void ShowInstructionalButtons()
    {
        // The movie is cleared and rebuilt from scratch every frame, so slots from an earlier
        // state do not linger.
        InstructionalButtons.CallFunction("CLEAR_ALL");
        InstructionalButtons.CallFunction("TOGGLE_MOUSE_BUTTONS", 0);
        InstructionalButtons.CallFunction("CREATE_CONTAINER");

        // Dead or non-human peds only get Draw weapon and, on foot within 2 units, Melee.
        if (CurrentInterlocutor != null && (!CurrentInterlocutor.Actor.IsHuman || CurrentInterlocutor.Actor.IsDead))
        {
            Weapon bestWeapon = Game.Player.Character.Weapons.BestWeapon;
            if (bestWeapon != null && bestWeapon.Group != WeaponGroup.Unarmed)
                InstructionalButtons.CallFunction("SET_DATA_SLOT", 0, "~INPUT_ATTACK~", "Draw weapon");

            if (CurrentInterlocutor != null && CurrentInterlocutor.Actor.Position.DistanceTo(Game.Player.Character.Position) <= 2f && !Game.Player.Character.IsInVehicle())
            {
                InstructionalButtons.CallFunction("SET_DATA_SLOT", 3, "~INPUT_MELEE_ATTACK_LIGHT~", "Melee");
            }

            InstructionalButtons.CallFunction("DRAW_INSTRUCTIONAL_BUTTONS", 1);
            SafeNative.Call(Hash.DRAW_SCALEFORM_MOVIE_FULLSCREEN, InstructionalButtons.Handle, 255, 255, 255, 255, 0);
        }
        else
        {
            string greetingLabel = (CurrentInterlocutor != null && CurrentInterlocutor.NextPlayerReplica == ReplicaType.Defuse) ? "Defuse" : "Greet";

            // Scenario dummy peds may supply their own accept label through custom data, with
            // Accept as the fallback.
            if (CurrentInterlocutor.Actor.GetCustomDataAsBool("scenario_dummy_ped"))
            {
                greetingLabel = CurrentInterlocutor.Actor.GetCustomData("customInteractionLabel") != null ? (string)CurrentInterlocutor.Actor.GetCustomData("customInteractionLabel") : "Accept";
            }

            string insultLabel = "Antagonize";

            // The decline label is only replaced for dummy peds that allow declining; other peds
            // keep Antagonize.
            if (CurrentInterlocutor.Actor.GetCustomDataAsBool("scenario_dummy_ped") && CurrentInterlocutor.Actor.GetCustomDataAsBool("playerCanDecline"))
            {
                insultLabel = CurrentInterlocutor.Actor.GetCustomData("customDeclineLabel") != null ? (string)CurrentInterlocutor.Actor.GetCustomData("customDeclineLabel") : "Decline";
            }

            // Slots: 0 is Draw weapon, 1 is Enter, 2 is Context, and 3 and 4 hold Melee, Flip off
            // or Recruit depending on position.
            InstructionalButtons.CallFunction("SET_DATA_SLOT", 2, "~INPUT_CONTEXT~", greetingLabel);
            InstructionalButtons.CallFunction("SET_DATA_SLOT", 1, "~INPUT_ENTER~", insultLabel);

            // Melee is offered on foot within 1.5 units; from a vehicle the same key is labelled
            // Flip off.
            if (CurrentInterlocutor != null && CurrentInterlocutor.Actor.Position.DistanceTo(Game.Player.Character.Position) <= 1.5f && !Game.Player.Character.IsInVehicle())
            {
                InstructionalButtons.CallFunction("SET_DATA_SLOT", 3, "~INPUT_MELEE_ATTACK_LIGHT~", "Melee");
                // Recruit appears only when Hoodcore is present, the next reply is not Defuse, the
                // ped shares the player's relationship group and it is not already a companion.
                // Its headlight key is handled outside this method.
                if (Util.HoodcoreExist() && CurrentInterlocutor != null && CurrentInterlocutor.NextPlayerReplica != ReplicaType.Defuse && Game.Player.Character.RelationshipGroup == CurrentInterlocutor.Actor.RelationshipGroup)
                {
                    var hoodcore = CurrentInterlocutor.Actor.GetConfigFlag((int)CustomPedFlags.HoodcoreCompanion);
                    if (!hoodcore) InstructionalButtons.CallFunction("SET_DATA_SLOT", 4, "~INPUT_VEH_HEADLIGHT~", "Recruit");
                }
            }
            else if (CurrentInterlocutor != null && Game.Player.Character.IsInVehicle())
            {
                InstructionalButtons.CallFunction("SET_DATA_SLOT", 3, "~INPUT_MELEE_ATTACK_LIGHT~", "Flip off");

                if (Util.HoodcoreExist() && CurrentInterlocutor != null && CurrentInterlocutor.NextPlayerReplica != ReplicaType.Defuse && Game.Player.Character.RelationshipGroup == CurrentInterlocutor.Actor.RelationshipGroup)
                {
                    var hoodcore = CurrentInterlocutor.Actor.GetConfigFlag((int)CustomPedFlags.HoodcoreCompanion);
                    if (!hoodcore) InstructionalButtons.CallFunction("SET_DATA_SLOT", 4, "~INPUT_VEH_HEADLIGHT~", "Recruit");
                }
            }
            else
            {
                // On foot beyond melee range, Recruit takes slot 3, since no melee hint occupies
                // it.
                if (Util.HoodcoreExist() && CurrentInterlocutor != null && CurrentInterlocutor.NextPlayerReplica != ReplicaType.Defuse && Game.Player.Character.RelationshipGroup == CurrentInterlocutor.Actor.RelationshipGroup)
                {
                    var hoodcore = CurrentInterlocutor.Actor.GetConfigFlag((int)CustomPedFlags.HoodcoreCompanion);
                    if (!hoodcore) InstructionalButtons.CallFunction("SET_DATA_SLOT", 3, "~INPUT_VEH_HEADLIGHT~", "Recruit");
                }
            }

            // Draw weapon is shown whenever the best weapon is not unarmed, matching the condition
            // of the Attack branch in Process.
            Weapon weapon = Game.Player.Character.Weapons.BestWeapon;
            if (weapon != null && weapon.Group != WeaponGroup.Unarmed)
                InstructionalButtons.CallFunction("SET_DATA_SLOT", 0, "~INPUT_ATTACK~", "Draw weapon");

            InstructionalButtons.CallFunction("DRAW_INSTRUCTIONAL_BUTTONS", -1);
            SafeNative.Call(Hash.DRAW_SCALEFORM_MOVIE_FULLSCREEN, InstructionalButtons.Handle, 255, 255, 255, 255, 0);
        }
    }

    /// <summary>
    /// Iterates over a copy so entries can be removed during the loop, and restores each removed
    /// ped's saved targetability first.
    /// </summary>
    private static void CleanUp()
    {
        foreach (var interlocutor in Interlocutors.ToList())
        {
            if (!interlocutor.IsActorSuitable())
            {
                interlocutor.Actor.CanBeTargetted = interlocutor.CanBeTargetted;
                Interlocutors.Remove(interlocutor);
            }
        }
    }
}
