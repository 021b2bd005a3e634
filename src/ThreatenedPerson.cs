/*
 * Holds one threatened ped's randomly rolled personality and takes it through a reaction, an
 * optional robbery and a release. ThreatResponder calls ProcessThreatTick each tick until
 * MarkedForRemoval is set. Each tick takes one of three paths: the ped is gone or dead; the ped is
 * still threatened; or the threat has lapsed. HandsUpStage is shared between the tick and delayed
 * async callbacks, which move it between Initial, HandsUp, Cool and Released. The
 * "CanNotBeWitness" custom data stays set until the ped is let go.
 */
using GTA;
using GTA.Native;
using System.Collections.Generic;

public class ThreatenedPerson
{
    public bool MarkedForRemoval = false;
    public bool Robbed = false;
    public Ped Actor;
    public ReactionType ThreatReaction;
    public HandsUpStageType HandsUpStage;
    public TemperamentType Temperament;
    public ActionTypeAfterRelease ActionAfterRelease;
    public bool ShouldSayThreatenedPhrase;

    public ThreatenedPerson(Ped actor)
    {
        Actor = actor;
        // Armed peds may get any temperament. Unarmed ones become Quickdraw only on a roll above
        // 80 while not fleeing; otherwise they are Coward.
        if (actor.HasFirearm()) Temperament = EnumExtensions.GetRandomValue<TemperamentType>();
        else Temperament = Util.RandomInt(0, 101) > 80 && !actor.IsFleeing ? TemperamentType.Quickdraw : TemperamentType.Coward;
        ActionAfterRelease = EnumExtensions.GetRandomValue<ActionTypeAfterRelease>();
        ThreatReaction = EnumExtensions.GetRandomValue<ReactionType>();
        HandsUpStage = HandsUpStageType.Initial;
        // True for the first hands-up, so the first beg line always plays; later hands-ups re-roll
        // it.
        ShouldSayThreatenedPhrase = true;
        actor.SetCustomData("CanNotBeWitness", true);
    }

    public void ProcessThreatTick()
    {
        // Quickdraw peds that exist and are not yet fighting the player are sent to fight.
        if (Temperament == TemperamentType.Quickdraw && Actor.Exists() && Actor.IsAlive && !Actor.IsInCombatAgainst(Game.Player.Character))
        {
            Actor.Task.FightAgainst(Game.Player.Character);
            Actor.BlockPermanentEvents = false;
        }
        if (!Actor.Exists() || !Actor.IsAlive)
        {
            MarkedForRemoval = true;
        }
        else if (ThreatResponder.IsPlayerAimingAtPed(Actor) || (SafeNative.Call<bool>(Hash.IS_PLAYER_FREE_AIMING, Game.Player) 
            && !(HandsUpStage == HandsUpStageType.Released)))
        {
           
            // A ped already fighting the player leaves tracking and gets its witness flag and
            // events back.
            if (Actor.IsInCombatAgainst(Game.Player.Character))
            {
                MarkedForRemoval = true;
                Actor.SetCustomData("CanNotBeWitness", false);
                Actor.BlockPermanentEvents = false;
                return;
            }

            // Not removed here; the combat check above removes it on a later tick.
            if (Game.Player.Character.IsShooting && Actor.HasFirearm())
            {
                Actor.Task.FightAgainst(Game.Player.Character);
                Actor.BlockPermanentEvents = false;
                return;
            }
            // A Released ped that sees the player again restarts its reaction, except with
            // HandsUpStill, which stays Released.
            if (HandsUpStage == HandsUpStageType.Released && Actor.CanSeePlayer() && ActionAfterRelease != ActionTypeAfterRelease.HandsUpStill) HandsUpStage = HandsUpStageType.Initial;
            // Robbed flips only once, so the prompt and the robbery run at most once per person.
            if (!Robbed && !Actor.IsFleeing) {
                ThreatResponder.DrawRobberyUI();
                if (Game.IsControlJustPressed(GTA.Control.Context))
                {
                    Robbed = true;
                    Game.Player.Character.PlaySpeechWithDelayedQueue("HURRY_UP", "SPEECH_PARAMS_FORCE",
                        "GENERIC_INSULT_HIGH", "GENERIC_INSULT_MED");
                    // After 500 ms, waits for the player's speech to end before the victim
                    // responds.
                    GlobalAsync.AddAsyncEvent(new DelayedAsyncEvent(500, () =>
                    {
                        GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
                        () => Game.Player.Character.IsAmbientSpeechPlaying,
                        () =>
                        {
                        },
                        () =>
                        {
                            // Cool victims refuse: armed ones fight and unarmed ones insult. Every
                            // other temperament hands over a wallet.
                            if (Temperament == TemperamentType.Cool)
                            {
                                if (Actor.HasFirearm())
                                    Actor.Task.FightAgainst(Game.Player.Character);
                                else Actor.PlaySpeechWithDelayedQueue("GUN_COOL", "SPEECH_PARAMS_FORCE",
                                    "GENERIC_INSULT_HIGH", "GENERIC_WHATEVER");
                            }
                            else
                            {
                                Actor.PlaySpeechWithDelayedQueue("GENERIC_SHOCKED_HIGH", "SPEECH_PARAMS_FORCE",
                                    "GENERIC_SHOCKED_MED", "GENERIC_WHATEVER");
                                // Victims with no money get 50 to 500 from Util.RandomInt, so the
                                // dropped wallet carries cash.
                                if (Actor.Money == 0) Actor.Money = Util.RandomInt(50, 500);
                                Actor.Task.ClearAll();
                                Actor.Task.PlayAnimation("anim@mugging@victim@toss_ped@", "throw_object_left_pocket_male");
                                GlobalAsync.AddAsyncEvent(new DelayedAsyncEvent(1500, () =>
                                {
                                    Model walletModel = new Model("prop_ld_wallet_01");
                                    // The wallet spawns half a unit in front of the ped holding
                                    // the ped's money, is made physical and is pushed forward and
                                    // up. The ped's money is then zeroed.
                                    Prop prop = World.CreateAmbientPickup(PickupType.MoneyWallet,
                                        Actor.Position + Actor.ForwardVector * 0.5f, walletModel, Actor.Money);
                                    prop.HasGravity = true;
                                    prop.IsCollisionEnabled = true;
                                    prop.IsPositionFrozen = false;
                                    prop.ApplyForce(Actor.ForwardVector * 3f + Actor.UpVector, -Actor.Rotation, ForceType.MaxForceRot2);
                                    Actor.Money = 0;
                                    SafeNative.Call<bool>(Hash.SET_PED_CONFIG_FLAG, Actor.Handle, 67, true);
                                    GlobalAsync.AddAsyncEvent(new DelayedAsyncEvent(2000, () =>
                                    {
                                        // Resetting to Initial 2000 ms later lets a Coward react
                                        // again if it is still threatened.
                                        HandsUpStage = HandsUpStageType.Initial;
                                    }));
                                }));
                            }
                        }, 100));
                    }));
                }
            }

            // Runs once per Initial stage because the stage moves to HandsUp straight away.
            if (HandsUpStage == HandsUpStageType.Initial && Temperament == TemperamentType.Coward)
            {
                HandleReaction();
                Actor.BlockPermanentEvents = true;
                HandsUpStage = HandsUpStageType.HandsUp;

                if (ShouldSayThreatenedPhrase == false)
                {
                    // After the first time, a repeat threat says the line only on a roll of 33 or
                    // less from Util.RandomInt(0, 101).
                    ShouldSayThreatenedPhrase = Util.RandomInt(0, 101) <= 33;
                }
                if (ShouldSayThreatenedPhrase)
                {
                    GlobalAsync.AddAsyncEvent(new DelayedAsyncEvent(1000, () =>
                    {
                        Actor.PlaySpeechWithDelayedQueue("GUN_BEG", "SPEECH_PARAMS_FORCE",
                                    "GENERIC_SHOCKED_HIGH", "GENERIC_SHOCKED_MED");
                    }));
                }
            }
            else if (HandsUpStage == HandsUpStageType.Initial && Temperament == TemperamentType.Cool)
            {
                Actor.BlockPermanentEvents = true;
                Actor.Task.ClearAll();
                Actor.Task.StandStill(-1);
                Actor.Task.LookAt(Game.Player.Character);
                HandsUpStage = HandsUpStageType.Cool;

                GlobalAsync.AddAsyncEvent(new DelayedAsyncEvent(1000, () =>
                {
                    Actor.PlaySpeechWithDelayedQueue("GUN_COOL", "SPEECH_PARAMS_FORCE",
                    "GENERIC_INSULT_HIGH", "GENERIC_WHATEVER");
                }));
            }
        }
        else
        {
            // Being 20 units or more away ends the encounter at once. Armed Quickdraw peds fight,
            // Coward peds flee unless set to HandsUpStill, and every ped leaves tracking.
            if (Actor.DistanceTo(Game.Player.Character) >= 20f)
            {
                if (Temperament == TemperamentType.Quickdraw && Actor.HasFirearm())
                {
                    Actor.Task.FightAgainst(Game.Player.Character);
                }
                else if (ActionAfterRelease != ActionTypeAfterRelease.HandsUpStill && Temperament == TemperamentType.Coward)
                {
                    Actor.Task.FleeFrom(Game.Player.Character, -1);
                }
                Actor.BlockPermanentEvents = false;
                Actor.SetCustomData("CanNotBeWitness", false);
                MarkedForRemoval = true;
            }
            // Scheduled on every tick of this branch; the callback acts on whatever stage holds
            // 500 ms later.
            GlobalAsync.AddAsyncEvent(new DelayedAsyncEvent(500,
                 () => {
                     ShouldSayThreatenedPhrase = false;
                     if (HandsUpStage == HandsUpStageType.HandsUp)
                     {
                         HandsUpStage = HandsUpStageType.Released;
                         DebugService.Log($"[ThreatenedPerson] EXPECTED ACTION AFTER RELEASE: {ActionAfterRelease}");
                         // Cower cowers in place and stops tracking, and Flee runs and stops
                         // tracking. HandsUpStill stays Released with no new task, so the ped
                         // keeps its current one.
                         switch (ActionAfterRelease)
                         {
                             case ActionTypeAfterRelease.Cower:
                                 MarkedForRemoval = true;
                                 if (!Actor.IsFleeing && !Actor.IsInCombat) Actor.Task.Cower(-1);
                                 break;
                             case ActionTypeAfterRelease.Flee:
                                 if (!Actor.IsFleeing && !Actor.IsInCombat) Actor.Task.FleeFrom(Game.Player.Character, -1);
                                 HandsUpStage = HandsUpStageType.HandsUp;
                                 MarkedForRemoval = true;
                                 break;
                             default:
                                 break;
                         }
                     }
                     else if (HandsUpStage == HandsUpStageType.Cool)
                     {
                         // A Cool ped released from aim drops its stand-still task and fights only
                         // if armed.
                         HandsUpStage = HandsUpStageType.Released;
                         Actor.Task.ClearAll();
                         if (Actor.HasFirearm())
                             Actor.Task.FightAgainst(Game.Player.Character);
                     }
                     // Waits until the player is more than 20 units away, then applies the same
                     // final release as the distance check above.
                     GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
                        () => Actor.Position.DistanceTo(Game.Player.Character.Position) <= 20f,
                        () =>
                        {

                        },
                        () =>
                        {
                            if (Temperament == TemperamentType.Quickdraw && Actor.HasFirearm())
                            {
                                Actor.Task.FightAgainst(Game.Player.Character);
                            }
                            else if (ActionAfterRelease != ActionTypeAfterRelease.HandsUpStill && Temperament == TemperamentType.Coward)
                            {
                                Actor.Task.FleeFrom(Game.Player.Character, -1);
                            }
                            Actor.BlockPermanentEvents = false;
                            MarkedForRemoval = true;
                            Actor.SetCustomData("CanNotBeWitness", false);
                        }, 500));
                 }));
        }
    }

    private void HandleReaction()
    {
        // Handsup holds the hands up indefinitely. Cower loops one of four random standing cower
        // idles. Any other value leaves the current task.
        switch (ThreatReaction)
        {
            case ReactionType.Handsup:
                Actor.Task.ClearAll();
                Actor.Task.HandsUp(-1);
                break;
            case ReactionType.Cower:
                Actor.Task.ClearAll();
                var animations = new List<string> { "idle_a", "idle_b", "idle_c", "idle_d" };
                var animation = animations.GetRandomElement();
                Actor.Task.PlayAnimation("amb@code_human_cower_stand@male@idle_a", animation, 1f, -1, AnimationFlags.Loop);
                break;
            default:
                break;
        }
    }
}
