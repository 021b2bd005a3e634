/*
 * Runs a roaming mugging event. When triggered, it takes a point in the nearest alley, or the
 * player's own spot if no alley resolves. It places a victim spot 2.2 units along the nearest
 * alley stretch, then waits for the player to come within 150 units before staging the scene.
 * Scenario borrows an unseen ambient ped as the victim, spawns an armed mugger at the encounter
 * location and registers polling async events for aiming, speech, fleeing, fighting, the wallet
 * drop and cleanup. The callbacks share state through instance fields such as victim,
 * PlayerIntruded, PlayerPickedUpWallet and InProgress, and setting InProgress to false ends the
 * run and triggers the cleanup watcher.
 */
using GTA;
using GTA.Math;
using System;
using System.Collections.Generic;
using System.Linq;
using GTA.Native;
using Control = GTA.Control;
using System.Windows.Forms;

/// <summary>
/// Single-encounter dynamic event: per-run state lives in the instance fields below and is captured
/// by the async callbacks from Perform and Scenario, so these fields describe one run at a time.
/// </summary>
public class MuggingAdvanced : DynamicEventBase
{
    /// <summary>
    /// Shared generator for alley point sampling, victim choice, lateral jitter, the mugger's
    /// fight-or-flee roll and the wallet amount.
    /// </summary>
    private static readonly Random Rng = new Random();

    /// <summary>
    /// Set in Perform and read by later callbacks for its Location, victim spot and Id.
    /// </summary>
    private EventEncounter CurrentEncounter;

    /// <summary>
    /// Extends the base encounter with the victim's placement and the alley the spot was drawn
    /// from.
    /// </summary>
    public class EventEncounter : DynamicEventBase.EventEncounter
    {
        public Vector3 VictimPosition;
        public float VictimHeading;
        public Alley SelectedAlley;

        // Position stays ZERO; the actual spots are stored in our own fields.
        public EventEncounter(string id)
            : base(id, Vector3.Zero, 0f) { }
    }

    public override string Name => "MuggingAdvanced";
    /// <summary>
    /// The spot is rolled at Perform time around the player instead of coming from a fixed list.
    /// </summary>
    public override bool HasNoStaticLocation => true;
    public override float SpawnRadius
    {
        get;
    } = 150f;

    /// <summary>
    /// Range used by the despawn watchdog and the mugger-escape failsafe: beyond 180 units from the
    /// encounter or from the mugger, the run ends.
    /// </summary>
    public override float DespawnDistance
    {
        get;
    } = 180f;

    /// <summary>
    /// Holds the borrowed victim and the spawned mugger so cleanup can mark both as no longer
    /// needed.
    /// </summary>
    private HashSet<Entity> SpawnedEntities = new HashSet<Entity>();
    /// <summary>
    /// Borrowed ambient ped, captured by most Scenario callbacks, so it must be set before they are
    /// registered.
    /// </summary>
    private Ped victim;
    private EventHandler<KeyEventArgs> returnWalletHandler;
    /// <summary>
    /// True from collecting the wallet until it is returned or cleanup runs; the despawn watchdog
    /// treats a held wallet as completion, and ReturnWallet requires it.
    /// </summary>
    private bool PlayerPickedUpWallet = false;
    /// <summary>
    /// Counts runs where the victim teleport missed; past 3 only a log line is written.
    /// </summary>
    private int FailuresToStart = 0;
    /// <summary>
    /// Set when the wallet drops or the player gets within 15 units of the mugger; it cancels the
    /// mugger's unprovoked flee and the victim's insult, and decides whether an escape counts as
    /// completed.
    /// </summary>
    private bool PlayerIntruded = false;
    /// <summary>
    /// Amount credited on pickup; ReturnWallet takes back 80% of it.
    /// </summary>
    private int WalletMoney = 0;
    private EventContext _context;
    /// <summary>
    /// Pickup and blip are fields so both the pickup watcher and cleanup can delete them and null
    /// them out.
    /// </summary>
    private Pickup walletPickup;
    private Blip walletBlip;

    public MuggingAdvanced(int interval) : base(interval)
    {
        // Registers exactly one encounter, so the random pick in Perform has a single candidate.
        _encounters = new HashSet<EventEncounter>() { new EventEncounter("Mugging-1") }
            .Cast<DynamicEventBase.EventEncounter>()
            .ToHashSet();
    }



    /// <summary>
    /// Ignores the passed position and rolls a point within 100 units of the player's current
    /// position.
    /// </summary>
    public override Vector3 GetClosestLocation(Vector3 playerPosition) => Game.Player.Character.Position.Around(100f);

    public override void Perform(EventContext context, Vector3 location)
    {
        CurrentEncounter = (EventEncounter)_encounters.GetRandomElement();

        // With no encounter the run ends before any location or flag is set.
        if (CurrentEncounter == null)
        {
            DebugService.Log($"[DynamicEvent | Mugging] No valid encounter found; aborting.", force: true);
            InProgress = false;
            return;
        }

        _context = context;

        CurrentEncounter.SelectedAlley = ResolveAlleyForEncounter(Game.Player.Character.Position);

        if (CurrentEncounter.SelectedAlley == null || CurrentEncounter.SelectedAlley.Stretches.Count == 0)
        {
            // Nothing to place on: fall back to the player position.
            DebugService.Log("[DynamicEvent | Mugging] No alleys available; falling back to player position.", force: true);
            CurrentEncounter.Location = Game.Player.Character.Position;
            // Fallback example: victim 2 units along +Y from the player; HeadingTowards then sees
            // dx 0, dy -2, giving heading 180, so the victim faces the player's spot.
            CurrentEncounter.VictimPosition = CurrentEncounter.Location + new Vector3(0f, 2f, 0f);
            CurrentEncounter.VictimHeading  = HeadingTowards(CurrentEncounter.VictimPosition, CurrentEncounter.Location);
        }
        else
        {
            // Sample inside chosen alley and store in EventEncounter
            Vector3 p = CurrentEncounter.SelectedAlley.RandomPoint(Rng);
            // Location becomes the mugger's spawn point and the centre for the distance triggers
            // that follow.
            CurrentEncounter.Location = p;

            // Use the nearest stretch around the encounter.
            AlleyStretch seg = NearestStretch(CurrentEncounter.SelectedAlley, CurrentEncounter.Location, out _, out _);

            // Align along the stretch; fall back to the player's forward vector.
            Vector3 dir = seg != null ? SafeFlatNormalize(seg.End - seg.Start)
                                      : SafeFlatNormalize(Game.Player.Character.ForwardVector);
            if (dir.Length() < 0.5f) dir = new Vector3(0f, 1f, 0f); // last-ditch fallback

            // Victim a little “into” the alley with small lateral jitter, mugger faces them later.
            Vector3 lateral = new Vector3(-dir.Y, dir.X, 0f) * ((float)Rng.NextDouble() * 0.6f - 0.3f);
            // Example: dir (1,0,0) and a random value of 0.75 give a jitter factor of 0.15, so the
            // victim stands at Location + (2.2, 0.15, 0) and its heading points back at Location.
            CurrentEncounter.VictimPosition = CurrentEncounter.Location + dir * 2.2f + lateral;
            CurrentEncounter.VictimHeading  = HeadingTowards(CurrentEncounter.VictimPosition, CurrentEncounter.Location);
        }

// Mark event active as soon as we have a location
        InProgress = true;
        // Reset per run so a previous run's intrusion cannot affect this run's speech or
        // completion.
        PlayerIntruded = false;
        LastLocation = CurrentEncounter.Location;

        if (!Config.DynamicEvents.DisableBlips)
                    HandleEventBlip(CurrentEncounter.Location, context);

        // Close watchdog
        GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
                    () => Game.Player.Character.Position.DistanceTo(CurrentEncounter.Location) <= DespawnDistance,
                    () => { },
                    () =>
                    {
                        // Leaving with the wallet still held counts as completing the encounter;
                        // either way the run ends.
                        if (PlayerPickedUpWallet)
                        {
                            Completed = new Dictionary<string, bool>() { { CurrentEncounter.Id, true } };
                        }
                        DebugService.Log($"[DynamicEvent | Mugging] Despawn distance reached! Aborting event", force: true);
                        InProgress = false;
                    }, 1000
                ));

        // The scene is staged only once the player comes within 150 units of Location.
        GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
                    () => Game.Player.Character.Position.DistanceTo(CurrentEncounter.Location) >= 150f,
                    () => { },
                    () =>
                    {
                        Scenario(context);
                    }, 1000));
    }

    private Alley ResolveAlleyForEncounter(Vector3 playerPos)
    {
        // Any exception from the registry is logged and turned into null, which Perform routes to
        // the player-position fallback.
        try { return AlleyRegistry.FindNearestAlley(playerPos); }
        catch (Exception e)
        {
            DebugService.Log($"[DynamicEvent | Mugging] ResolveAlleyForEncounter failed: {e.Message}", force: true);
            return null;
        }
    }

    public override bool CanEventBeTriggered()
    {
        // Needs at least one candidate victim right now; checked first, so the base conditions are
        // skipped when there is none.
        return GetAllPedsNotInPlayerFOV().Count > 0 && base.CanEventBeTriggered();
    }

    private void Scenario(EventContext context)
    {
        // Set before the victim checks, so it is already on even when the run aborts below.
        SecurityCameras.Suppress = true;

        var peds = GetAllPedsNotInPlayerFOV();

        if (peds.Count == 0)
        {
            DebugService.Log($"[DynamicEvent | Mugging] No suitable peds found for mugging; aborting.", force: true);
            InProgress = false;
            return;
        }

        // Pick Victim
        victim = peds.ElementAt(Rng.Next(0, peds.Count));
        // The ped is checked again after the pick; any failed check ends the run before the ped is
        // modified.
        if (victim == null || !victim.Exists() || !victim.IsHuman || victim.IsInVehicle() || victim.IsDead)
        {
            DebugService.Log($"[DynamicEvent | Mugging] Invalid victim selected; aborting.", force: true);
            InProgress = false;
            return;
        }

        // The ped is taken over: tasks cleared, kept persistent and made to ignore ambient events
        // so it stays in the hands-up pose.
        victim.Task.ClearAllImmediately();
        victim.SetIsPersistentNoClearTask(true);
        victim.BlockPermanentEvents = true;

        // These flags mark the ped as a scripted dummy and start its interaction disabled;
        // ableToInteract is only switched on after the wallet is collected.
        victim.SetCustomData("scenario_dummy_ped", true);
        victim.SetCustomData("playerInteracted", false);
        victim.SetCustomData("playerDeclined", false);
        victim.SetCustomData("playerCanDecline", false);
        // The interaction prompt shows this label in place of its default.
        victim.SetCustomData("customInteractionLabel", "Return wallet");
        victim.SetCustomData("ableToInteract", false);

        victim.Position = CurrentEncounter.VictimPosition;
        victim.Heading = CurrentEncounter.VictimHeading;
        // Once playerInteracted turns true this watcher calls ReturnWallet, which checks distance,
        // event state and wallet possession; it polls every 200 ms.
        GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
                () => !victim.GetCustomDataAsBool("playerInteracted"),
                () => { },
                () => { ReturnWallet(); }, 200));

        // If the teleport did not land within 10 units of Location, the start counts as a failure:
        // the victim is released and this run ends, to be tried again later.
        if (victim == null || victim.Position.DistanceTo(CurrentEncounter.Location) > 10f)
        {
            FailuresToStart++;
            if (FailuresToStart > 3)
            {
                DebugService.Log($"[DynamicEvent | Mugging] FailuresToStart > 5! Aborting event", force: true);
            }
            victim.SetIsPersistentNoClearTask(false);
            victim.BlockPermanentEvents = false;
            victim.SetCustomData("scenario_dummy_ped", false);
            InProgress = false;
            return;
        }
        // Added only after the placement check passes, so a failed start never reaches cleanup's
        // release loop.
        SpawnedEntities.Add(victim);

        // The victim dying ends the run and marks the encounter completed.
        GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
                () => victim.IsAlive,
                () => { },
                () =>
                {
                    Completed = new Dictionary<string, bool>() { { CurrentEncounter.Id, true } };
                    DebugService.Log($"[DynamicEvent | Mugging] Victim is dead! Aborting event & marking as complete", force: true);
                    InProgress = false;
                }, 1000));

        Blip victimBlip = victim.AddBlip();
        GarbageCleaner.AddBlip(victimBlip);
        victimBlip.Color = BlipColor.Grey;
        victimBlip.Scale = 0.5f;

        // Spawn Mugger
        var mugger = ImmersifyII.CreatePed(PedHash.AmmuCity01SMM, CurrentEncounter.Location, 0f);
        GarbageCleaner.AddEntity(mugger);
        mugger.Weapons.Give(WeaponHash.Pistol, 100, true, true);
        mugger.Voice = "A_M_M_SOUCENT_03_BLACK_FULL_01";
        mugger.Money = 0;
        mugger.SetConfigFlag(42, true);
        SpawnedEntities.Add(mugger);

        mugger.Heading = HeadingTowards(mugger.Position, victim.Position);

        // When the player comes within 50 units, the mugger aims for 15 seconds; if the player
        // still has not intruded by then, the mugger claims victory and flees.
        GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
                () => Game.Player.Character.Position.DistanceTo(CurrentEncounter.Location) >= 50f,
                () => { },
                () =>
                {
                    mugger.Task.AimAt(victim, 15000);
                    GlobalAsync.AddAsyncEvent(new DelayedAsyncEvent(15000, () =>
                    {
                        if (!PlayerIntruded)
                        {
                            mugger.PlayAmbientSpeech("WON_DISPUTE");
                            mugger.Task.FleeFrom(Game.Player.Character);
                        }
                    }));
                }, 1000));

        // While the run is live and the mugger neither flees nor dies, the victim's hands-up
        // animation is checked each second and restarted with the stored heading if it stopped.
        GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
                () => InProgress && !mugger.IsFleeing && !mugger.IsDead,
                () =>
                {
                    var dict = "mp_am_hold_up";
                    var anim = "handsup_base";
                    bool isPlaying = SafeNative.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, victim, dict, anim);

                    if (!isPlaying)
                    {
                        victim.Task.PlayAnimation(dict, anim);
                        victim.Heading = CurrentEncounter.VictimHeading;
                    }
                },
                () => { }, 1000));

        // The wallet drops at the mugger's position once the mugger is fleeing with health below
        // 200, or once the mugger is dead, while the event still runs.
        GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
                () => (!mugger.IsFleeing || mugger.Health >= 200) && !mugger.IsDead && InProgress,
                () => { },
                () =>
                {
                    // This action also fires when the run has ended, so this guard stops a wallet
                    // from dropping during cleanup or after the mugger is gone.
                    if (!mugger.Exists() || !InProgress) return;

                    var walletModel = new Model("prop_ld_wallet_01");

                    walletPickup = World.CreatePickup(PickupType.MoneyWallet, mugger.Position, walletModel, 0);
                    walletBlip = World.CreateBlip(walletPickup.Position);
                    walletBlip.Scale = 0.3f;
                    walletBlip.Color = BlipColor.Green;
                    // Marking intrusion here stops the 15-second aim timer from making the mugger
                    // flee as if unopposed.
                    PlayerIntruded = true;

                    // Player to pick  up the wallet
                    GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
                            () => walletPickup != null && walletPickup.ObjectExists(),
                            () => { },
                            () =>
                            {
                                if (walletBlip != null && walletBlip.Exists())
                                {
                                    walletBlip.Delete();
                                    walletBlip = null;
                                }

                                if (walletPickup == null) return;
                                // Once the pickup object is gone, 1000 to 4999 is credited (Next's
                                // upper bound is exclusive), and the victim becomes available for
                                // the return-wallet interaction.
                                WalletMoney = Rng.Next(1000, 5000);
                                Game.Player.Money += WalletMoney;
                                PlayerPickedUpWallet = true;
                                victim.SetCustomData("ableToInteract", true);
                            }, 1000));
                }, 1000));

        // When the player gets within 15 units of the mugger, the encounter counts as intruded and
        // a mugger not already fighting or running picks a response.
        GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
                () => mugger.Position.DistanceTo(Game.Player.Character.Position) >= 15f && InProgress,
                () => { },
                () =>
                {
                    // An event that ended without the player coming close is no intrusion.
                    if (!InProgress) return;
                    PlayerIntruded = true;

                    if (!mugger.IsInCombat && !mugger.IsRunning && InProgress)
                    {
                        mugger.Task.ClearAll();
                        // Roll 0 to 4: 2, 3 or 4 (three in five) means fight the player; 0 or 1
                        // means flee.
                        int r = Rng.Next(0, 5);
                        if (r > 1)
                            mugger.Task.FightAgainst(Game.Player.Character);
                        else
                            mugger.Task.FleeFrom(Game.Player.Character);
                    }
                }, 1000));

        // When the player gets within 40 units, the mugger threatens and the victim begs 1.5
        // seconds later.
        GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
                () => Game.Player.Character.Position.DistanceTo(CurrentEncounter.Location) >= 40f,
                () => { }, () =>
                {
                    mugger.PlayAmbientSpeech("CHALLENGE_THREATEN");
                    GlobalAsync.AddAsyncEvent(new DelayedAsyncEvent(1500, () =>
                    {
                        victim.PlayAmbientSpeech("GUN_BEG");
                    }));
                }, 500));

        // Cleanup fires whenever InProgress turns false, by any path: it removes the wallet pickup
        // and blip, clears the wallet flag and hands the victim back to ambient behaviour.
        GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
                () => InProgress, () => { }, () =>
                {
                    if (walletPickup != null && walletPickup.Exists())
                    {
                        walletPickup.Delete();
                        walletPickup = null;
                    }

                    if (walletBlip != null && walletBlip.Exists())
                    {
                        walletBlip.Delete();
                        walletBlip = null;
                    }

                    PlayerPickedUpWallet = false;
                    // Reset victim
                    victim.SetIsPersistentNoClearTask(false);
                    victim.BlockPermanentEvents = false;
                    victim.Task.ClearAll();
                    victim.AttachedBlip?.Delete();
                    victim.SetCustomData("scenario_dummy_ped", false);

                    // A victim the player never helped insults the player before wandering off.
                    if (!PlayerIntruded)
                    {
                        victim.Task.LookAt(Game.Player.Character, 3000);
                        victim.PlayAmbientSpeech("GENERIC_INSULT_MED");
                    }
                    
                    victim.Task.WanderAround();

                    // Releases both tracked peds back to the game.
                    foreach (Entity entity in SpawnedEntities)
                        entity.MarkAsNoLongerNeeded();

                    victimBlip.Delete();
                }, 1000));

        // Failsafe to end the event when the mugger got away
        GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
                () => InProgress && Game.Player.Character.Position.DistanceTo(mugger.Position) <= DespawnDistance,
                () => { },
                () =>
                {
                    // Only an escaping mugger with the wallet uncollected ends the run here, and
                    // it counts as completed only if the player had intruded.
                    if (mugger.IsFleeing && !PlayerPickedUpWallet)
                    {
                        if (PlayerIntruded)
                        {
                            Game.Player.Character.PlayAmbientSpeech("SUSPECT_LOST");
                            Game.Player.Character.PlayAmbientSpeech("GENERIC_CURSE_HIGH");
                            Completed = new Dictionary<string, bool>() { { CurrentEncounter.Id, true } };
                        }

                        DebugService.Log(
                            $"[DynamicEvent | Mugging] Despawn distance reached? {Game.Player.Character.Position.DistanceTo(mugger.Position) <= DespawnDistance} or InProgress is false: InProgress - {InProgress}. And suspect got away. Aborting event",
                            force: true);
                        InProgress = false;
                    }
                },
                500));
    }

    // ---------- Helpers ----------

    private HashSet<Ped> GetAllPedsNotInPlayerFOV()
    {
        // Candidates are living human peds 10 to 50 units from the player, outside the camera's
        // view, on foot, not police, not gang members and not already persistent.
        return World.GetAllPeds()
            .Where(p => p.IsHuman && p.IsAlive && !GangData.IsPedCop(p) && p.Position.DistanceTo(Game.Player.Character.Position) >= 10f &&
                        p.Position.DistanceTo(Game.Player.Character.Position) <= 50f && !IsPedInPlayerFOV(p) && !p.IsInVehicle() &&
                        !GangData.IsPedGangMember(p) && !p.IsPersistent)
            .ToHashSet();
    }

    private void ReturnWallet()
    {
        // Counts only within 10 units of the victim while the run is live and the wallet is held;
        // clearing the flag first prevents a second deduction.
        if (Game.Player.Character.Position.DistanceTo(victim.Position) <= 10f && InProgress && PlayerPickedUpWallet)
        {
            PlayerPickedUpWallet = false;
            // Takes back 80% and leaves 20% as a reward: with WalletMoney 1234, integer math gives
            // 24680 / 100 = 246, so 988 is removed and 246 remains.
            Game.Player.Money -= WalletMoney - (WalletMoney * 20) / 100;
            victim.PlayAmbientSpeech("GENERIC_THANKS");
            GlobalAsync.AddAsyncEvent(new DelayedAsyncEvent(2000, () =>
            {
                Game.Player.Character.PlayAmbientSpeech("CHAT_RESP");
                Game.Player.Character.PlayAmbientSpeech("WORKOUT_FINISHED");
            }));
            Completed = new Dictionary<string, bool>() { { CurrentEncounter.Id, true } };
            DebugService.Log($"[DynamicEvent | Mugging] Returned wallet. Aborting event", force: true);
            InProgress = false;
        }
    }

    /// <summary>
    /// Compares the camera direction against the unit vector to the ped, using the cosine of half
    /// the FOV as the threshold: with FOV 50 the threshold is about 0.906, so a ped 30 degrees
    /// off-centre (dot about 0.866) counts as out of view.
    /// </summary>
    private bool IsPedInPlayerFOV(Ped ped)
    {
        Vector3 playerDirection = GameplayCamera.Direction; 
        Vector3 toPed = (ped.Position - GameplayCamera.Position).Normalized;
        float dotProduct = Vector3.Dot(playerDirection, toPed);

        float fieldOfView = GameplayCamera.FieldOfView; // Get the current FOV

        float halfFovRadians = (float)((fieldOfView * Math.PI / 180f) / 2.0f);
        float angleThreshold = (float)Math.Cos(halfFovRadians);

        return dotProduct > angleThreshold;
    }
    
    // Returns the closest stretch in `alley` to `point` and the (0..1) param on that stretch.
    // `closest` is in WORLD coords on ground (keeps point.Z).
    private AlleyStretch NearestStretch(Alley alley, Vector3 point, out float tOnSeg, out Vector3 closest)
    {
        // With no stretches these defaults stand: a null stretch, t 0 and closest equal to point.
        tOnSeg = 0f;
        closest = point;

        float best = float.MaxValue;
        AlleyStretch bestSeg = null;

        // operate in 2D
        Vector2 p2 = new Vector2(point.X, point.Y);

        foreach (var seg in alley.Stretches)
        {
            var a = new Vector2(seg.Start.X, seg.Start.Y);
            var b = new Vector2(seg.End.X,   seg.End.Y);

            float t;
            // Distances are compared in 2D so stretch heights don't affect the choice; strict
            // less-than keeps the first of equally near stretches.
            Vector2 q2 = ClosestOnSegment2D(p2, a, b, out t);
            float d = (p2 - q2).Length();
            if (d < best)
            {
                best = d;
                bestSeg = seg;
                tOnSeg = t;
                // keep original Z
                closest = new Vector3(q2.X, q2.Y, point.Z);
            }
        }

        return bestSeg;
    }

    // Closest point on segment AB to point P (2D). Also returns param t in [0..1].
    private Vector2 ClosestOnSegment2D(Vector2 p, Vector2 a, Vector2 b, out float t)
    {
        Vector2 ab = b - a;
        float abLen2 = ab.X * ab.X + ab.Y * ab.Y;
        // Segments shorter than about 0.001 units collapse to point A, avoiding a division by
        // zero.
        if (abLen2 <= 1e-6f) { t = 0f; return a; }

        // Projects P onto AB and clamps: A (0,0), B (10,0), P (4,3) gives t 0.4 and point (4,0); P
        // (-2,1) gives t -0.2, clamped to 0, so the result is A.
        float dot = ((p - a).X * ab.X) + ((p - a).Y * ab.Y);
        t = dot / abLen2;
        t = Util.Clamp(t, 0f, 1f);
        return a + ab * t;
    }

    /// <summary>
    /// Drops Z and scales XY to unit length; near-zero input returns the zero vector, which
    /// Perform's length check replaces with +Y.
    /// </summary>
    private Vector3 SafeFlatNormalize(Vector3 v)
    {
        v.Z = 0f;
        float len = (float)Math.Sqrt(v.X * v.X + v.Y * v.Y);
        if (len < 0.0001f) return new Vector3(0f, 0f, 0f);
        return new Vector3(v.X / len, v.Y / len, 0f);
    }

    /// <summary>
    /// Heading 0 faces +Y and grows counterclockwise: from (0,0) to (1,0) gives atan2(-1,0) = -90,
    /// wrapped to 270.
    /// </summary>
    private float HeadingTowards(Vector3 from, Vector3 to)
    {
        // heading = atan2(-dx, dy) in degrees
        float dx = to.X - from.X;
        float dy = to.Y - from.Y;
        double heading = Math.Atan2(-dx, dy) * (180.0 / Math.PI);
        // Wraps atan2's -180 to 180 range into 0 to 360.
        if (heading < 0) heading += 360.0;
        return (float)heading;
    }
}
