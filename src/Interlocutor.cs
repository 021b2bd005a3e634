/*
 * Runs a turn-based ambient conversation between the player and one ped. The ped's temperament,
 * coward or friendly, is rolled once in the constructor, and NextPlayerReplica decides what
 * PlayerGreets makes the player say next. Each player line queues a ContinuousAsyncEvent: its
 * origin checks whether the player is speaking, and its destination holds the ped's reply and sets
 * up the next turn. PlayerGreeted and PlayerInsulted stay true while such a reply is pending, so
 * repeated calls do not stack replies. Insults move the talk into the Defuse state, and
 * EndInteraction resets the state and can send the ped to flee or fight.
 */
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Native;

/// <summary>
/// Kinds of turn. The same values track what the player and the ped each say next.
/// </summary>
public enum ReplicaType
{
    Greeting,
    ChatStatement,
    ChatResponse,
    Defuse
}

public class Interlocutor
{
    /// <summary>
    /// Speech names for statements, shared by player and ped. Callers copy the list with ToList
    /// before shuffling, so the static order is never changed.
    /// </summary>
    private static readonly List<string> ChatStates = new List<string> { "CHAT_STATE", "PED_RANT_01", "GETTING_OLD", "HOOKER_STORY_SARCASTIC_RESP", "GOLF_CHAT", "PHONE_CONV1_CHAT1", "PHONE_CONV1_CHAT2", "PHONE_CONV1_CHAT3", "PHONE_CONV2_CHAT1", "PHONE_CONV2_CHAT2", "PHONE_CONV2_CHAT3" };
    /// <summary>
    /// Speech names for replies to a statement. GENERIC_WHATEVER is added to a copy only when a
    /// repeated reply is rotated away.
    /// </summary>
    private static readonly List<string> ChatResps = new List<string> { "CHAT_RESP", "CHAT_YES", "CHAT_NO", "GENERIC_SHOCKED_HIGH", "GENERIC_SHOCKED_MED" };
    private static readonly List<string> Hellos = new List<string> { "GENERIC_HI" };


    public Ped Actor;

    public bool _canBeTargetted { get; set; } = false;

    /// <summary>
    /// When the ped is null or gone, the setter does nothing, not even update the backing field, so
    /// the getter keeps the last value that was applied.
    /// </summary>
    public bool CanBeTargetted {
        get {
            return _canBeTargetted;
        }
        set {
            if(Actor != null && Actor.Exists()) {
                _canBeTargetted = value;
                Actor.CanBeTargetted = value;
            }
        }
    }

    private bool PlayerGreeted = false;
    private bool PlayerInsulted = false;
    public bool IsFriendly = true;
    public bool IsCoward = false;

    /// <summary>
    /// Selects the branch of PlayerGreets. PrevPlayerReplica records the last branch taken, and
    /// only Bye reads it.
    /// </summary>
    public ReplicaType NextPlayerReplica = ReplicaType.Greeting;
    public ReplicaType PrevPlayerReplica = ReplicaType.Greeting;
    /// <summary>
    /// What GreetPlayer makes the ped say. Companions start at ChatResponse, a value for which
    /// GreetPlayer does nothing.
    /// </summary>
    private ReplicaType NextActorReplica = ReplicaType.Greeting;

    private string LastPlayerChatState;
    private string LastPlayerResponse;
    private string LastActorChatState;
    private string LastActorResponse;

    /// <summary>
    /// Insults counted since the last EndInteraction. Reaching 3 ends the interaction, which resets
    /// the count to 0.
    /// </summary>
    private int WasAntagonizedCount = 0;

    /// <summary>
    /// Rolled in the constructor; nothing in this class reads it back.
    /// </summary>
    public int ChanceToStartFirst = 0;

    /// <summary>
    /// Game time when the camera first settled on the ped before any greeting. The value -1 means
    /// unset, and every dialogue action resets it.
    /// </summary>
    public int FirstFocusTime = -1;

    /// <summary>
    /// Set to a random 5000 to 15000 ms for non-cowards only; cowards keep -1.
    /// </summary>
    public int FocusWithoutTalkingPatienceTime = -1;

    /// <summary>
    /// Set when a walking ped is turned toward the player, so Bye knows to clear that task.
    /// </summary>
    private bool StoppedForTalk = false;

    public Interlocutor(Ped actor)
    {
        Actor = actor;
        ChanceToStartFirst = Util.RandomInt(0, 101);
        // A roll of 50 or less makes a coward, and companions always are cowards. A coward is
        // always friendly, while any other ped is friendly on a roll of 85 or less.
        IsCoward = Util.RandomInt(1, 101) <= 50 || Actor.GetConfigFlag((int)CustomPedFlags.HoodcoreCompanion);

        if (!IsCoward)
        {
            IsFriendly = Util.RandomInt(0, 101) <= 85;
            FocusWithoutTalkingPatienceTime = Util.RandomInt(5000, 15000);
        }
        else IsFriendly = true;

        // Companions skip the greeting exchange, so the player opens with a statement.
        NextActorReplica = Actor.GetConfigFlag((int)CustomPedFlags.HoodcoreCompanion) ? ReplicaType.ChatResponse : ReplicaType.Greeting;
        NextPlayerReplica = Actor.GetConfigFlag((int)CustomPedFlags.HoodcoreCompanion) ? ReplicaType.ChatStatement : ReplicaType.Greeting;
    }

    public void FocusCamera()
    {
        if(Actor == null || !Actor.Exists())
            return;
        // Sets a camera hint with a 60 degree field of view. The timestamp is recorded only on the
        // first focus while the player has not greeted yet.
        SafeNative.Call(Hash.SET_GAMEPLAY_ENTITY_HINT, Actor, 0d, 0d, 0.5, true, -1, 1000, 1000, 0);
        SafeNative.Call(Hash.SET_GAMEPLAY_HINT_FOV, 60f);

        if(FirstFocusTime == -1 && NextPlayerReplica == ReplicaType.Greeting)
        {
            FirstFocusTime = Game.GameTime;
        }
    }

    public void ClearCameraFocus()
    {
        FirstFocusTime = -1;
        SafeNative.Call(Hash.STOP_GAMEPLAY_HINT, false);
    }

    public bool IsActorSuitable()
    {
        return IsPedSuitable(Actor);
    }

    public static bool IsPedSuitable(Ped ped)
    {
        // A ped tagged as an event actor that is also able to interact passes, regardless of every
        // check below.
        bool isEventActor = ped.GetCustomDataAsBool("scenario_dummy_ped");
        bool isAbleToInteract = ped.GetCustomDataAsBool("ableToInteract");
        if(isEventActor && isAbleToInteract)
        {
            return true;
        }

        // Gang members are excluded only when Hoodcore is present.
        if(Util.HoodcoreExist() && GangData.IsPedGangMember(ped))
            return false;

        int maxDistance = 20;
        // Otherwise the ped must not be a Hoodcore dealer or buyer, damaged by the player, gone,
        // marked UnsuitableForInteractions, or farther than 20 units away. It also must not be in
        // melee with the player, whichever side started it.
        return !ped.GetConfigFlag((int)CustomPedFlags.HoodcoreDealer) && !ped.GetConfigFlag((int)CustomPedFlags.HoodcoreBuyer) && !ped.HasBeenDamagedBy(Game.Player.Character) && ped.Exists() && !ped.GetCustomDataAsBool("UnsuitableForInteractions") && ped.DistanceTo(Game.Player.Character) <= maxDistance && (!Game.Player.Character.IsInMeleeCombat || Game.Player.Character.MeleeTarget != ped) && (!ped.IsInMeleeCombat || !ped.IsInCombatAgainst(Game.Player.Character));
    }



    public void BeginDialogue()
    {
        Actor.Task.LookAt(Game.Player.Character);
        Game.Player.Character.Task.LookAt(Actor);
    }
    
    /// <summary>
    /// Turns the ped hostile on its own initiative. Afterward it is neither friendly nor a coward,
    /// so an antagonized EndInteraction sends it to fight, and the player's next turn must defuse.
    /// </summary>
    public void AntagonizePlayer()
    {
        FirstFocusTime = -1;
        Actor.PlaySpeechWithDelayedQueue("GENERIC_INSULT_HIGH", "SPEECH_PARAMS_FORCE", "GENERIC_INSULT_MED");
        IsCoward = false;
        IsFriendly = false;
        NextPlayerReplica = ReplicaType.Defuse;
    }

    /// <summary>
    /// Speaks the ped's own turn according to NextActorReplica. Greeting plays a hello and advances
    /// to ChatStatement. ChatStatement queues a statement for after the player stops speaking,
    /// spoken only by a friendly ped. ChatResponse and Defuse say nothing.
    /// </summary>
    public void GreetPlayer()
    {
        FirstFocusTime = -1;
        Actor.Task.LookAt(Game.Player.Character);
        switch (NextActorReplica)
        {
            case ReplicaType.Greeting:
                var greetings = Hellos.ToList();
                greetings.Shuffle();
                Actor.PlaySpeechWithDelayedQueue(greetings[0], "SPEECH_PARAMS_FORCe", greetings.ToArray());
                NextActorReplica = ReplicaType.ChatStatement;
                break;
            case ReplicaType.ChatStatement:
                GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
                    () => Game.Player.Character.IsAmbientSpeechPlaying,//Origin
                    () =>
                    {

                    },//Continuous
                    () =>
                    {
                        if (IsFriendly)
                        {
                            var chatStates = GetDynamicPedChatStates();
                            // The chosen statement is remembered so the next pick does not open
                            // with it.
                            LastActorChatState = chatStates[0];
                            Actor.PlaySpeechWithDelayedQueue(chatStates[0], "SPEECH_PARAMS_FORCE", chatStates.ToArray());
                            NextPlayerReplica = ReplicaType.ChatResponse;
                        }

                    },//Destination
                    500));
                break;
            case ReplicaType.ChatResponse:
                break;
            case ReplicaType.Defuse:
                break;
        }
    }

    public void PlayerGreets()
    {
        // Nothing happens while a reply is pending or while either side is still talking, so extra
        // calls are ignored.
        if(!PlayerGreeted && !Game.Player.Character.IsAmbientSpeechPlaying && !Actor.IsAmbientSpeechPlaying)
        {
            FirstFocusTime = -1;
            if(NextPlayerReplica == ReplicaType.Greeting)
            {
                PrevPlayerReplica = ReplicaType.Greeting;
                var greetings = Hellos.ToList();
                greetings.Shuffle();
                Game.Player.Character.PlaySpeechWithDelayedQueue(greetings[0], "SPEECH_PARAMS_FORCE", greetings.ToArray());
                // A ped in combat gets no reply, and PlayerGreeted stays false, so the player can
                // greet again.
                if(!Actor.IsInCombat)
                {
                    PlayerGreeted = true;
                    // NextActorReplica at ChatStatement means the ped has already greeted, so it
                    // answers the player's hello with a statement instead of another greeting.
                    if(NextActorReplica == ReplicaType.ChatStatement)
                    {
                        GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
                            () => Game.Player.Character.IsAmbientSpeechPlaying,//Origin
                            () =>
                            {

                            },//Continuous
                            () =>
                            {
                                if(IsFriendly)
                                {
                                    var chatStates = GetDynamicPedChatStates();
                                    // On a draw of 35 or less, a walking ped on foot stops and
                                    // turns to talk. StoppedForTalk lets Bye release it later.
                                    if(Util.RandomInt(0, 101) <= 35)
                                    {
                                        if(!Actor.IsInVehicle() && Actor.IsWalking)
                                        {
                                            StoppedForTalk = true;
                                            Actor.Task.TurnTo(Game.Player.Character);
                                        }
                                    }
                                    LastActorChatState = chatStates[0];
                                    Actor.PlaySpeechWithDelayedQueue(chatStates[0], "SPEECH_PARAMS_FORCE", chatStates.ToArray());
                                    NextPlayerReplica = ReplicaType.ChatResponse;
                                }
                                PlayerGreeted = false;

                            },//Destination
                            500));
                    }
                    else
                    {
                        GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
                            () => Game.Player.Character.IsAmbientSpeechPlaying,//Origin
                            () =>
                            {

                            },//Continuous
                            () =>
                            {
                                // Cowards greet back even when unfriendly. Any other unfriendly
                                // ped insults the player instead, and the talk moves to Defuse.
                                if(IsFriendly || IsCoward)
                                {
                                    greetings = Hellos.ToList();
                                    greetings.Shuffle();
                                    Actor.PlaySpeechWithDelayedQueue(greetings[0], "SPEECH_PARAMS_FORCE", greetings.ToArray());

                                    if(Util.RandomInt(0, 101) <= 35)
                                    {
                                        if(!Actor.IsInVehicle() && Actor.IsWalking)
                                        {
                                            StoppedForTalk = true;
                                            Actor.Task.TurnTo(Game.Player.Character);
                                        }
                                    }
                                    NextPlayerReplica = ReplicaType.ChatStatement;
                                }
                                else
                                {
                                    Actor.PlaySpeechWithDelayedQueue("GENERIC_INSULT_HIGH", "SPEECH_PARAMS_FORCE", "GENERIC_INSULT_MED");
                                    NextPlayerReplica = ReplicaType.Defuse;
                                }
                                PlayerGreeted = false;

                            },//Destination
                            500));
                    }
                }
            }
            else if(NextPlayerReplica == ReplicaType.ChatStatement)
            {
                PrevPlayerReplica = ReplicaType.ChatStatement;
                // The player's statement avoids repeating its own previous one.
                // LastPlayerChatState is tracked separately from the ped's.
                var chatStates = GetDynamicPlayerChatStates();
                LastPlayerChatState = chatStates[0];
                Game.Player.Character.PlaySpeechWithDelayedQueue(chatStates[0], "SPEECH_PARAMS_FORCE", chatStates.ToArray());
                PlayerGreeted = true;
                GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
                    () => Game.Player.Character.IsAmbientSpeechPlaying,//Origin
                    () =>
                    {

                    },//Continuous
                    () =>
                    {
                        if(IsFriendly)
                        {
                            var chats = GetDynamicPedResponses();
                            LastActorResponse = chats[0];
                            Actor.PlaySpeechWithDelayedQueue(chats[0], "SPEECH_PARAMS_FORCE", chats.ToArray());
                            // On a draw of 50 or less, the ped follows its reply with a statement
                            // of its own once its speech ends, through GreetPlayer, which sets
                            // NextPlayerReplica to ChatResponse if the ped is still friendly.
                            // Otherwise the player keeps the ChatStatement turn.
                            if(Util.RandomInt(0, 101) <= 50)
                            {
                                GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
                                () => Actor.IsAmbientSpeechPlaying,//Origin
                                () =>
                                {

                                },//Continuous
                                () =>
                                {
                                    NextActorReplica = ReplicaType.ChatStatement;
                                    this.GreetPlayer();

                                },//Destination
                                500));
                            }
                        }
                        else
                        {
                            Actor.PlaySpeechWithDelayedQueue("GENERIC_INSULT_HIGH", "SPEECH_PARAMS_FORCE", "GENERIC_INSULT_MED");
                            NextPlayerReplica = ReplicaType.Defuse;
                        }
                        PlayerGreeted = false;
                    },//Destination
                    500));
            }
            else if(NextPlayerReplica == ReplicaType.ChatResponse)
            {
                // The player waits for the ped to finish speaking before responding.
                if(Actor.IsAmbientSpeechPlaying)
                    return;
                PrevPlayerReplica = ReplicaType.ChatResponse;
                var chatStates = GetDynamicPlayerResponses();
                Game.Player.Character.PlaySpeechWithDelayedQueue(chatStates[0], "SPEECH_PARAMS_FORCE", chatStates.ToArray());
                LastPlayerResponse = chatStates[0];
                // On the roughly 50% branch PlayerGreeted is never set, and the turn simply passes
                // back to the player for a new statement; on the other the queued reply clears it.
                if(Util.RandomInt(0, 101) <= 50)
                {
                    NextPlayerReplica = ReplicaType.ChatStatement;
                    NextActorReplica = ReplicaType.ChatResponse;
                }
                else
                {
                    PlayerGreeted = true;
                    GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
                        () => Game.Player.Character.IsAmbientSpeechPlaying,//Origin
                        () =>
                        {

                        },//Continuous
                        () =>
                        {
                            if(IsFriendly)
                            {
                                // This path shuffles ChatStates directly and does not update
                                // LastActorChatState.
                                var states = ChatStates.ToList();
                                states.Shuffle();
                                Actor.PlaySpeechWithDelayedQueue(states[0], "SPEECH_PARAMS_FORCE", states.ToArray());
                                NextPlayerReplica = ReplicaType.ChatResponse;
                            }
                            PlayerGreeted = false;

                        },//Destination
                        500));
                }
            }
            else if(NextPlayerReplica == ReplicaType.Defuse)
            {
                // The player apologises. A coward accepts and becomes friendly. Any other ped
                // clears its tasks unless it is in a vehicle, claims the win, and turns friendly
                // on a draw of 50 or more. Either way the talk returns to ChatStatement.
                PrevPlayerReplica = ReplicaType.Defuse;
                Game.Player.Character.PlaySpeechWithDelayedQueue("APOLOGY_NO_TROUBLE", "SPEECH_PARAMS_FORCE", "GENERIC_WHATEVER");
                PlayerGreeted = true;
                GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
                    () => Game.Player.Character.IsAmbientSpeechPlaying,//Origin
                    () =>
                    {

                    },//Continuous
                    () =>
                    {
                        if(IsCoward)
                        {
                            Actor.PlaySpeechWithDelayedQueue("CHAT_RESP", "SPEECH_PARAMS_FORCE", "GENERIC_WHATEVER");
                            IsFriendly = true;
                        }
                        else
                        {
                            if(!Actor.IsInVehicle())
                                Actor.Task.ClearAll();
                            Actor.PlaySpeechWithDelayedQueue("WON_DISPUTE", "SPEECH_PARAMS_FORCE", "GENERIC_INSULT_MED", "GENERIC_INSULT_HIGH");
                            IsFriendly = Util.RandomInt(0, 101) >= 50;
                        }
                        NextPlayerReplica = ReplicaType.ChatStatement;
                        PlayerGreeted = false;
                    },//Destination
                    500));
            }
        }
    }

    public void PlayerInsults()
    {
        // Unlike PlayerGreets, this waits only for the player to stop speaking, not the ped. An
        // insult is counted only when the ped is not in combat.
        if(!PlayerInsulted && !Game.Player.Character.IsAmbientSpeechPlaying)
        {
            FirstFocusTime = -1;
            Game.Player.Character.PlaySpeechWithDelayedQueue("GENERIC_INSULT_HIGH", "SPEECH_PARAMS_FORCE", "GENERIC_INSULT_MED", "GENERIC_WHATEVER");
            if(!Actor.IsInCombat)
            {
                PlayerInsulted = true;
                WasAntagonizedCount++;
                // On the third insult the ped is sent to fight or flee. The reply event below is
                // still queued afterward, and leaves a fighting ped to its fight.
                if(WasAntagonizedCount == 3)
                    EndInteraction(true);
                GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
                        () => Game.Player.Character.IsAmbientSpeechPlaying,//Origin
                        () =>
                        {

                        },//Continuous
                        () =>
                        {
                            // Any insult makes the ped unfriendly. A ped already fleeing is
                            // treated as a coward and apologises; others turn, if on foot and out
                            // of combat, and insult back.
                            IsFriendly = false;
                            if(Actor.IsFleeing)
                                IsCoward = true;
                            if(IsCoward)
                            {
                                Actor.PlaySpeechWithDelayedQueue("APOLOGY_NO_TROUBLE", "SPEECH_PARAMS_FORCE", "GENERIC_WHATEVER");
                            }
                            else
                            {
                                if(!Actor.IsInVehicle() && !Actor.IsInCombat)
                                    Actor.Task.TurnTo(Game.Player.Character);
                                Actor.PlaySpeechWithDelayedQueue("GENERIC_INSULT_HIGH", "SPEECH_PARAMS_FORCE", "GENERIC_INSULT_MED", "GENERIC_WHATEVER");
                            }
                            NextPlayerReplica = ReplicaType.Defuse;
                            PlayerInsulted = false;
                        },//Destination
                        500));
            }
        }
    }

    public void Bye()
    {
        FirstFocusTime = -1;
        // Goodbye is said only after a chat exchange has happened. For example, Prev ChatResponse
        // with Next ChatStatement passes, while Next Greeting skips everything. Afterward the
        // state is set so the next PlayerGreets opens with a statement instead of a greeting.
        if(NextPlayerReplica != ReplicaType.Greeting && NextPlayerReplica != ReplicaType.Defuse && (PrevPlayerReplica == ReplicaType.ChatStatement || PrevPlayerReplica == ReplicaType.ChatResponse))
        {
            Game.Player.Character.PlaySpeechWithDelayedQueue("GENERIC_BYE", "SPEECH_PARAMS_FORCE", "GENERIC_WHATEVER");
            NextPlayerReplica = ReplicaType.ChatStatement;
            NextActorReplica = ReplicaType.ChatResponse;
            GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
                        () => Game.Player.Character.IsAmbientSpeechPlaying,//Origin
                        () =>
                        {

                        },//Continuous
                        () =>
                        {
                            Actor.PlaySpeechWithDelayedQueue("GENERIC_BYE", "SPEECH_PARAMS_FORCE", "GENERIC_WHATEVER");
                            // Clears the turn-to-talk task only if the ped was stopped for this
                            // conversation.
                            if(StoppedForTalk)
                            {
                                StoppedForTalk = false;
                                Actor.Task.ClearAll();
                            }
                        },//Destination
                        500));
        }
        else if(NextPlayerReplica == ReplicaType.Defuse)
        {
            // A non-coward ped that is not already fighting the player gets a parting taunt a
            // second later.
            if(!IsCoward && !Actor.IsInCombatAgainst(Game.Player.Character))
            {
                GlobalAsync.AddAsyncEvent(new DelayedAsyncEvent(1000, () =>
                {
                    Actor.PlaySpeechWithDelayedQueue("WON_DISPUTE", "SPEECH_PARAMS_FORCE", "GENERIC_INSULT_MED", "GENERIC_INSULT_HIGH");
                    if(!Actor.IsInVehicle())
                        Actor.Task.ClearAll();
                }));
            }
        }
    }

    /// <summary>
    /// Always drops the camera hint and the pending-reply flags, and resets the insult count, so
    /// three new insults are needed to trigger this again.
    /// </summary>
    public void EndInteraction(bool antagonized = false)
    {
        this.ClearCameraFocus();
        PlayerInsulted = false;
        PlayerGreeted = false;
        WasAntagonizedCount = 0;

        if(antagonized)
        {
            // Only non-companion cowards flee. Every other ped, companions included, has fleeing
            // suppressed through flee and combat attributes and is told to fight the player.
            // Either way the ped is marked UnsuitableForInteractions, which IsPedSuitable rejects
            // from then on.
            if(IsCoward && !Actor.GetConfigFlag((int)CustomPedFlags.HoodcoreCompanion))
            {
                Actor.SetCustomData("UnsuitableForInteractions", true);
                Actor.Task.FleeFrom(Game.Player.Character);
            }
            else
            {
                SafeNative.Call(Hash.SET_PED_FLEE_ATTRIBUTES, Actor, 512, true);
                SafeNative.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, Actor, eCombatAttribute.CA_ALWAYS_FLEE, false);
                SafeNative.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, Actor, eCombatAttribute.CA_DISABLE_ALL_RANDOMS_FLEE, true);
                SafeNative.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, Actor, eCombatAttribute.CA_DISABLE_FLEE_FROM_COMBAT, true);
                SafeNative.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, Actor, eCombatAttribute.CA_CAN_FIGHT_ARMED_PEDS_WHEN_NOT_ARMED, true);
                DebugService.Log("[Interlocutor] Ending interaction antagonized", Actor);
                Actor.SetCustomData("UnsuitableForInteractions", true);
                Actor.Task.FightAgainst(Game.Player.Character);
                SafeNative.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, Actor, eCombatAttribute.CA_DISABLE_SECONDARY_TARGET, false);
            }
            
        }
    }

    /// <summary>
    /// Shuffles a copy, and if the ped's last statement landed first, rotates it to the end. For
    /// example, if the last statement was GOLF_CHAT and it is drawn first, the former second entry
    /// becomes the lead. Before any statement the stored value is null and never matches.
    /// </summary>
    private List<string> GetDynamicPedChatStates()
    {
        var states = ChatStates.ToList();
        states.Shuffle();
        if(states[0] == LastActorChatState)
        {
            states.RemoveAt(0);
            states.Add(LastActorChatState);
        }
        return states;
    }

    /// <summary>
    /// Same rotation, keyed on the player's own last statement.
    /// </summary>
    private List<string> GetDynamicPlayerChatStates()
    {
        var states = ChatStates.ToList();
        states.Shuffle();
        if(states[0] == LastPlayerChatState)
        {
            states.RemoveAt(0);
            states.Add(LastPlayerChatState);
        }
        return states;
    }

    /// <summary>
    /// Same rotation for replies. GENERIC_WHATEVER is appended as an extra queued fallback only
    /// when a repeat has been rotated away.
    /// </summary>
    public List<string> GetDynamicPedResponses()
    {
        var states = ChatResps.ToList();
        states.Shuffle();
        if(states[0] == LastActorResponse)
        {
            states.RemoveAt(0);
            states.Add(LastActorResponse);
            states.Add("GENERIC_WHATEVER");
        }
        return states;
    }

    /// <summary>
    /// Player-side version keyed on LastPlayerResponse, which the ChatResponse branch of
    /// PlayerGreets sets.
    /// </summary>
    public List<string> GetDynamicPlayerResponses()
    {
        var states = ChatResps.ToList();
        states.Shuffle();
        if(states[0] == LastPlayerResponse)
        {
            states.RemoveAt(0);
            states.Add(LastPlayerResponse);
            states.Add("GENERIC_WHATEVER");
        }
        return states;
    }


}
