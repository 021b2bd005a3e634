/*
 * Drives one bystander ped through a reaction to a body. The constructor sends the ped running
 * toward the body. Each call to ProcessBodyReactionTick then moves a two-stage state machine from
 * running to a randomly chosen action. The tick does not run the action or its cleanup; it
 * schedules both as delayed events on GlobalAsync and only decides when they start.
 * MarkedForRemoval is set when the ped gives up or the reaction finishes, and the attention blip
 * is deleted on both paths.
 */
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Native;

public class BodyReactorPerson
{
    public Ped Actor;
    public Ped Body;
    /// <summary>
    /// NextReactionStage is the stage to enter and ReactionStage is the one already entered. A
    /// stage's block in the tick runs only while the two differ, so each stage's setup happens
    /// once.
    /// </summary>
    public BodyReactionStageType NextReactionStage;
    public BodyReactionStageType ReactionStage;
    /// <summary>
    /// Game time of the last re-issued run order. The value -1 means there has been none yet, so
    /// the first retry goes through without waiting.
    /// </summary>
    private int LastRunPingAt = -1;

    /// <summary>
    /// Set when the reaction ends or is abandoned. Nothing in this class reads it back.
    /// </summary>
    public bool MarkedForRemoval = false;

    private AttentionBlip Blip;

    public BodyReactorPerson(Ped actor, Ped body)
    {
        Actor = actor;
        Body = body;
        // Combat attribute 9 is switched on here and switched off again in the final cleanup
        // event, which only does so if both peds still exist.
        SafeNative.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, Actor, 9, true);
        NextReactionStage = BodyReactionStageType.RunningToBody;
        ReactionStage = BodyReactionStageType.None;
        SafeNative.Call(Hash.SET_PED_KEEP_TASK, actor, true);
        Blip = new AttentionBlip(Actor, 0.3f, 20);
        // Only the first run order depends on the body existing; the tick checks existence again
        // on every call.
        if(body != null && body.Exists())
        {
            Actor.Task.ClearAll();
            Actor.Task.RunTo(body.Position.Around(5));
        }
    }

    public void ProcessBodyReactionTick()
    {
        // Any of these ends the reaction for good, including the player targeting the actor, and
        // the ped is told to react and flee from the player instead.
        if(!Actor.Exists() || !Body.Exists() || Actor.IsFleeing || Actor.IsDead || Game.Player.TargetedEntity == Actor)
        {
            DebugService.Log("[BodyResponder] Actor is not valid or fleeing! "+Actor.Handle+" - "+Body.Handle, Actor);
            MarkedForRemoval = true;
            Actor.Task.ClearAll();
            Actor.Task.ReactAndFlee(Game.Player.Character);
            Blip.Delete();
            return;
        }

        // Arrival means being within 5 units, the same radius used to scatter the run target with
        // Around(5).
        if(NextReactionStage == BodyReactionStageType.RunningToBody && ReactionStage != BodyReactionStageType.RunningToBody)
        {
            if(Actor.DistanceTo(Body) <= 5)
            {
                DebugService.Log("[BodyResponder] Reached Body! " + Actor.Handle+ " - " + Body.Handle, Actor);
                ReactionStage = BodyReactionStageType.RunningToBody;
                // Moving NextReactionStage forward here makes the PerformingAction block below
                // fire in this same tick.
                Actor.Task.TurnTo(Body);
                NextReactionStage = BodyReactionStageType.PerformingAction;
            }
            else
            {
                // The run is issued again only when the ped has stopped running and at least 3000
                // ms have passed. For example, a ping at 10000 blocks retries until GameTime
                // 13000.
                if(!Actor.IsRunning && (LastRunPingAt == -1 || (Game.GameTime - LastRunPingAt >= 3000)))
                {
                    LastRunPingAt = Game.GameTime;
                    Actor.Task.ClearAll();
                    DebugService.Log("[BodyResponder] Running to Body! " + Actor.Handle + " - " + Body.Handle, Actor);
                    Actor.Task.RunTo(Body.Position.Around(5));
                }
            }
        }

        // Marking the stage first keeps later ticks from scheduling the action again.
        if(NextReactionStage == BodyReactionStageType.PerformingAction && ReactionStage != BodyReactionStageType.PerformingAction)
        {
            ReactionStage = BodyReactionStageType.PerformingAction;
            // The draw picks one of four actions by the thresholds 25, 50 and 75. For example, 60
            // fails both <25 and <50 and lands on bending over.
            var actionChance = Util.RandomInt(0, 101);
            // The action starts 1500 ms after this tick. Each branch checks again that both peds
            // still exist, because either may be gone by then.
            GlobalAsync.AddAsyncEvent(new DelayedAsyncEvent(1500, () =>
            {
                if(actionChance < 25)
                {//Recording
                    DebugService.Log("[BodyResponder] Filming!", Actor);
                    if(Actor != null && Body != null && Actor.Exists() && Body.Exists())
                    {
                        Actor.Task.StartScenario("WORLD_HUMAN_MOBILE_FILM_SHOCKING", Actor.Heading);
                        GlobalAsync.AddAsyncEvent(new DelayedAsyncEvent(1000, () =>
                        {
                            this.PlaySpeech();
                        }));
                    }
                }
                else if(actionChance < 50)
                {//Calling
                    DebugService.Log("[BodyResponder] Calling!", Actor);

                    if(Actor != null && Body != null && Actor.Exists() && Body.Exists())
                    {
                        Actor.Task.UseMobilePhone();
                        GlobalAsync.AddAsyncEvent(new DelayedAsyncEvent(1000, () =>
                        {
                            Actor.PlaySpeechWithDelayedQueue("PHONE_CALL_COPS", "SPEECH_PARAMS_FORCE", "PHONE_CONV1_INTRO", "PHONE_CONV2_INTRO");
                        }));
                    }
                }
                else if(actionChance < 75)
                {//Bend over
                    DebugService.Log("[BodyResponder] Bending to Body!", Actor);

                    if(Actor != null && Body != null && Actor.Exists() && Body.Exists())
                    {
                        Actor.Task.PlayAnimation("anim@amb@inspect@stand@male_a@base", "base", 4f, 2000, 0);
                        GlobalAsync.AddAsyncEvent(new DelayedAsyncEvent(2000, () =>
                        {
                            this.PlaySpeech();
                        }));
                    }
                }
                else
                {//Look
                    DebugService.Log("[BodyResponder] Looking at Body!", Actor);
                    this.PlaySpeech();
                    if(Actor != null && Body != null && Actor.Exists() && Body.Exists())
                    {
                        Actor.Task.LookAt(Body);
                        GlobalAsync.AddAsyncEvent(new DelayedAsyncEvent(2000, () =>
                        {
                            this.PlaySpeech();
                        }));
                    }
                }

                // Cleanup runs 5000 ms after the action starts, which is 6500 ms after arrival. It
                // clears the task, stores AlreadyReactedToBody and resets the combat attribute
                // only if both peds exist, but it deletes the blip regardless.
                GlobalAsync.AddAsyncEvent(new DelayedAsyncEvent(5000, () =>
                {
                    DebugService.Log("[BodyResponder] Clearing tasks!", Actor );
                    if(Actor != null && Body != null && Actor.Exists() && Body.Exists())
                    {
                        Actor.Task.ClearAll();
                        PlaySpeech();
                        MarkedForRemoval = true;
                        Actor.SetCustomData("AlreadyReactedToBody", true);
                        SafeNative.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, Actor, 9, false);
                    }
                    Blip.Delete();
                }));
            }));
        }

    }

    /// <summary>
    /// Picks a shocked or frightened line, switching to a pool that includes BUDDY_DOWN when actor
    /// and body are in the same gang. After the shuffle, GENERIC_WHATEVER is appended last. The
    /// first entry is passed as the line and the whole list as its queue.
    /// </summary>
    private void PlaySpeech()
    {
        if(Actor == null || !Actor.Exists() || Body == null || !Body.Exists())
            return;
        var speechSets = new List<string>(){"GENERIC_SHOCKED_HIGH", "GENERIC_SHOCKED_MED", "GENERIC_FRIGHTENED_MED", "GENERIC_CURSE_MED"};
        if(GangData.IsPedAndPedSameGang(Actor, Body))
        {
            speechSets = new List<string>(){ "BUDDY_DOWN", "GENERIC_FRIGHTENED_HIGH", "GENERIC_FRIGHTENED_MED", "GENERIC_CURSE_HIGH", "GENERIC_CURSE_MED" };
        }
        speechSets.Shuffle();
        speechSets.Add("GENERIC_WHATEVER");
        Actor.PlaySpeechWithDelayedQueue(speechSets.FirstOrDefault(), "SPEECH_PARAMS_FORCE", speechSets.ToArray());
    }
}
