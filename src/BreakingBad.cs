/*
 * Runs a one-location ambush event in which two allied peds built from embedded XML defend a
 * locked van against a gang squad spawned about 65 units away, then either drive off or reward the
 * player. Perform resolves the encounter for the given location, sets the shared InProgress flag
 * and registers two distance watchers; the second one calls Scenario, which spawns the van, the
 * allies, six enemies and two gang cars. Scenario then registers watchers on InProgress, on the
 * enemies' deaths and on the allies' lives, and these finish the event by clearing InProgress and
 * setting Completed. Every watcher reads the same InProgress flag, so clearing it in one handler
 * moves the others along.
 */
using GTA;
using GTA.Math;
using GTA.Native;
using System.Xml.Linq;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System;
using System.Linq;

public class BreakingBad : DynamicEventBase
{
    /// <summary>
    /// Set by Perform and read by Scenario, SpawnVehicles and the end handlers, so Scenario must
    /// only run after Perform has assigned it.
    /// </summary>
    private EventEncounter CurrentEncounter;
    private Vehicle Van;
    public override string Name => "BreakingBad";
    public override float MaxTriggerDistance { get; } = 300f;
    /// <summary>
    /// Holds the van, both allies, the enemies and the gang cars so the end handlers can release
    /// them; entries are only added in this file, never removed.
    /// </summary>
    private HashSet<Entity> SpawnedEntities = new HashSet<Entity>();
    /// <summary>
    /// Only the spawned gang peds, used to tell when the fight is over and whether the player
    /// killed any of them.
    /// </summary>
    private HashSet<Ped> Enemies = new HashSet<Ped>();
    /// <summary>
    /// Adds the van heading and the opposing gang to the base encounter data.
    /// </summary>
    public class EventEncounter : DynamicEventBase.EventEncounter
    {
        public float VehicleHeading;
        public Gang EnemyGang;

        public EventEncounter(string id, Vector3 location, float vehicleHeading, Gang enemyGang)
            : base(id, location, 0f)
        {
            VehicleHeading = vehicleHeading;
            EnemyGang = enemyGang;
        }
    }
    /// <summary>
    /// Outfit and placement for the Jesse ped; SpawnPedFromXml reads only ModelHash, the X, Y, Z
    /// and Yaw of PositionRotation, PedComps and PedProps from it.
    /// </summary>
    private const string JesseData = @"<?xml version='1.0' encoding='ISO-8859-1'?>
    <OutfitPedData>
	    <ClearDecalOverlays>true</ClearDecalOverlays>
	    <ModelHash>0x705e61f2</ModelHash>
	    <Type>1</Type>
	    <Dynamic>true</Dynamic>
	    <FrozenPos>false</FrozenPos>
	    <HashName>0x705e61f2</HashName>
	    <InitialHandle>589576</InitialHandle>
	    <PedProperties>
		    <IsStill>false</IsStill>
		    <CanRagdoll>true</CanRagdoll>
		    <HasShortHeight>false</HasShortHeight>
		    <Armour>0</Armour>
		    <CurrentWeapon>0xa2719263</CurrentWeapon>
		    <PedProps>
			    <_0>5,1</_0>
			    <_1>-1,-1</_1>
			    <_2>-1,-1</_2>
			    <_3>-1,-1</_3>
			    <_4>-1,-1</_4>
			    <_5>-1,-1</_5>
			    <_6>-1,-1</_6>
			    <_7>-1,-1</_7>
			    <_8>-1,-1</_8>
			    <_9>-1,-1</_9>
		    </PedProps>
		    <PedComps>
			    <_0>0,0</_0>
			    <_1>0,0</_1>
			    <_2>0,0</_2>
			    <_3>1,0</_3>
			    <_4>1,0</_4>
			    <_5>0,0</_5>
			    <_6>136,0</_6>
			    <_7>0,0</_7>
			    <_8>115,2</_8>
			    <_9>0,0</_9>
			    <_10>0,0</_10>
			    <_11>7,14</_11>
		    </PedComps>
		    <HeadFeatures WasInArray='true'>
			    <ShapeAndSkinTone>
				    <ShapeFatherId>25</ShapeFatherId>
				    <ShapeMotherId>16</ShapeMotherId>
				    <ShapeOverrideId>0</ShapeOverrideId>
				    <ToneFatherId>1</ToneFatherId>
				    <ToneMotherId>1</ToneMotherId>
				    <ToneOverrideId>1</ToneOverrideId>
				    <ShapeVal>0.230000049</ShapeVal>
				    <ToneVal>0</ToneVal>
				    <OverrideVal>0</OverrideVal>
				    <IsP>0</IsP>
			    </ShapeAndSkinTone>
			    <HairColour>0</HairColour>
			    <HairColourStreaks>0</HairColourStreaks>
			    <EyeColour>1</EyeColour>
			    <FacialFeatures>
				    <_0>0.000000</_0>
				    <_1>0.000000</_1>
				    <_2>0.000000</_2>
				    <_3>0.000000</_3>
				    <_4>0.000000</_4>
				    <_5>0.000000</_5>
				    <_6>0.000000</_6>
				    <_7>0.000000</_7>
				    <_8>0.000000</_8>
				    <_9>0.000000</_9>
				    <_10>0.000000</_10>
				    <_11>0.000000</_11>
				    <_12>0.000000</_12>
				    <_13>0.000000</_13>
				    <_14>0.000000</_14>
				    <_15>0.000000</_15>
				    <_16>0.000000</_16>
				    <_17>0.000000</_17>
				    <_18>0.000000</_18>
				    <_19>0.000000</_19>
			    </FacialFeatures>
			    <Overlays>
				    <_0 index='255' colour='0' colourSecondary='0' opacity='1' />
				    <_1 index='255' colour='0' colourSecondary='0' opacity='1' />
				    <_2 index='255' colour='0' colourSecondary='0' opacity='1' />
				    <_3 index='255' colour='0' colourSecondary='0' opacity='1' />
				    <_4 index='255' colour='0' colourSecondary='0' opacity='1' />
				    <_5 index='255' colour='0' colourSecondary='0' opacity='1' />
				    <_6 index='255' colour='0' colourSecondary='0' opacity='1' />
				    <_7 index='255' colour='0' colourSecondary='0' opacity='1' />
				    <_8 index='255' colour='0' colourSecondary='0' opacity='1' />
				    <_9 index='255' colour='0' colourSecondary='0' opacity='1' />
				    <_10 index='255' colour='0' colourSecondary='0' opacity='1' />
				    <_11 index='255' colour='0' colourSecondary='0' opacity='1' />
				    <_12 index='255' colour='0' colourSecondary='0' opacity='1' />
			    </Overlays>
		    </HeadFeatures>
		    <RelationshipGroupAltered>false</RelationshipGroupAltered>
		    <RelationshipGroup>0xfade4843</RelationshipGroup>
		    <ScenarioActive>false</ScenarioActive>
		    <AnimActive>false</AnimActive>
	    </PedProperties>
	    <OpacityLevel>255</OpacityLevel>
	    <LodDistance>16960</LodDistance>
	    <IsVisible>true</IsVisible>
	    <MaxHealth>200</MaxHealth>
	    <Health>200</Health>
	    <HasGravity>true</HasGravity>
	    <IsOnFire>false</IsOnFire>
	    <IsInvincible>false</IsInvincible>
	    <IsBulletProof>false</IsBulletProof>
	    <IsCollisionProof>false</IsCollisionProof>
	    <IsExplosionProof>false</IsExplosionProof>
	    <IsFireProof>false</IsFireProof>
	    <IsMeleeProof>false</IsMeleeProof>
	    <IsOnlyDamagedByPlayer>false</IsOnlyDamagedByPlayer>
	    <PositionRotation>
		    <X>1309.768</X>
		    <Y>2847.872</Y>
		    <Z>46.01768</Z>
		    <Pitch>0</Pitch>
		    <Roll>0</Roll>
		    <Yaw>201.6844</Yaw>
	    </PositionRotation>
	    <Attachment isAttached='false' />
	    <SpoonerAttachments SetAttachmentsPersistentAndAddToSpoonerDatabase='false' StartTaskSequencesOnLoad='true' />
    </OutfitPedData>";
    /// <summary>
    /// Same layout as JesseData for the Heis ped, read by SpawnPedFromXml in the same way.
    /// </summary>
    private const string HeisenbergData = @"<?xml version='1.0' encoding='ISO-8859-1'?>
        <OutfitPedData>
            <ClearDecalOverlays>true</ClearDecalOverlays>
            <ModelHash>0x705e61f2</ModelHash>
            <Type>1</Type>
            <Dynamic>true</Dynamic>
            <FrozenPos>false</FrozenPos>
            <HashName>0x705e61f2</HashName>
            <InitialHandle>321806</InitialHandle>
            <PedProperties>
                <IsStill>false</IsStill>
                <CanRagdoll>true</CanRagdoll>
                <HasShortHeight>false</HasShortHeight>
                <Armour>0</Armour>
                <CurrentWeapon>0xa2719263</CurrentWeapon>
                <PedProps>
			        <_0>29,1</_0>
			        <_1>8,8</_1>
			        <_2>-1,-1</_2>
			        <_3>-1,-1</_3>
			        <_4>-1,-1</_4>
			        <_5>-1,-1</_5>
			        <_6>-1,-1</_6>
			        <_7>-1,-1</_7>
			        <_8>-1,-1</_8>
			        <_9>-1,-1</_9>
		        </PedProps>
                <PedComps>
                    <_0>0,0</_0>
                    <_1>0,0</_1>
                    <_2>0,0</_2>
                    <_3>11,0</_3>
                    <_4>10,0</_4>
                    <_5>0,0</_5>
                    <_6>43,0</_6>
                    <_7>0,0</_7>
                    <_8>-1,0</_8>
                    <_9>0,0</_9>
                    <_10>0,0</_10>
                    <_11>95,2</_11>
                </PedComps>
                <HeadFeatures WasInArray='true'>
                    <ShapeAndSkinTone>
                        <ShapeFatherId>0</ShapeFatherId>
                        <ShapeMotherId>0</ShapeMotherId>
                        <ShapeOverrideId>0</ShapeOverrideId>
                        <ToneFatherId>1</ToneFatherId>
                        <ToneMotherId>1</ToneMotherId>
                        <ToneOverrideId>1</ToneOverrideId>
                        <ShapeVal>0</ShapeVal>
                        <ToneVal>0</ToneVal>
                        <OverrideVal>0</OverrideVal>
                        <IsP>0</IsP>
                    </ShapeAndSkinTone>
                    <HairColour>0</HairColour>
                    <HairColourStreaks>0</HairColourStreaks>
                    <EyeColour>1</EyeColour>
                    <FacialFeatures>
                        <_0>0.000000</_0>
                        <_1>0.000000</_1>
                        <_2>0.000000</_2>
                        <_3>0.000000</_3>
                        <_4>0.000000</_4>
                        <_5>0.000000</_5>
                        <_6>0.000000</_6>
                        <_7>0.000000</_7>
                        <_8>0.000000</_8>
                        <_9>0.000000</_9>
                        <_10>0.000000</_10>
                        <_11>0.000000</_11>
                        <_12>0.000000</_12>
                        <_13>0.000000</_13>
                        <_14>0.000000</_14>
                        <_15>0.000000</_15>
                        <_16>0.000000</_16>
                        <_17>0.000000</_17>
                        <_18>0.000000</_18>
                        <_19>0.000000</_19>
                    </FacialFeatures>
                    <Overlays>
                        <_0 index='11' colour='0' colourSecondary='0' opacity='1' />
                        <_1 index='2' colour='18' colourSecondary='0' opacity='1' />
                        <_2 index='2' colour='18' colourSecondary='0' opacity='1' />
                        <_3 index='7' colour='0' colourSecondary='0' opacity='1' />
                        <_4 index='255' colour='0' colourSecondary='0' opacity='1' />
                        <_5 index='255' colour='0' colourSecondary='0' opacity='1' />
                        <_6 index='255' colour='0' colourSecondary='0' opacity='1' />
                        <_7 index='255' colour='0' colourSecondary='0' opacity='1' />
                        <_8 index='255' colour='0' colourSecondary='0' opacity='1' />
                        <_9 index='255' colour='0' colourSecondary='0' opacity='1' />
                        <_10 index='255' colour='0' colourSecondary='0' opacity='1' />
                        <_11 index='255' colour='0' colourSecondary='0' opacity='1' />
                        <_12 index='255' colour='0' colourSecondary='0' opacity='1' />
                    </Overlays>
                </HeadFeatures>
                <RelationshipGroupAltered>false</RelationshipGroupAltered>
                <RelationshipGroup>0xfade4843</RelationshipGroup>
                <ScenarioActive>false</ScenarioActive>
                <AnimActive>false</AnimActive>
            </PedProperties>
            <OpacityLevel>255</OpacityLevel>
            <LodDistance>16960</LodDistance>
            <IsVisible>true</IsVisible>
            <MaxHealth>200</MaxHealth>
            <Health>200</Health>
            <HasGravity>true</HasGravity>
            <IsOnFire>false</IsOnFire>
            <IsInvincible>false</IsInvincible>
            <IsBulletProof>false</IsBulletProof>
            <IsCollisionProof>false</IsCollisionProof>
            <IsExplosionProof>false</IsExplosionProof>
            <IsFireProof>false</IsFireProof>
            <IsMeleeProof>false</IsMeleeProof>
            <IsOnlyDamagedByPlayer>false</IsOnlyDamagedByPlayer>
            <PositionRotation>
                <X>1310.414</X>
                <Y>2850.428</Y>
                <Z>45.87704</Z>
                <Pitch>0</Pitch>
                <Roll>-0</Roll>
                <Yaw>144.1088</Yaw>
            </PositionRotation>
            <Attachment isAttached='false' />
            <SpoonerAttachments SetAttachmentsPersistentAndAddToSpoonerDatabase='false' StartTaskSequencesOnLoad='true' />
        </OutfitPedData>";
    public BreakingBad(int interval) : base(interval)
    {
        // The gang named Triad is used whenever one exists; only when none exists is a random gang
        // chosen from those the player's character does not belong to.
        Gang gang = GangData.Gangs.FirstOrDefault(g => g.Name == "Triad") ?? GangData.Gangs.Where(g => !GangData.IsPedAndGangSame(Game.Player.Character, g)).ToList().GetRandomElement();
        // Builds a set of the derived encounter type and converts it to a set of the base type,
        // since _encounters holds base encounters.
        _encounters = new HashSet<EventEncounter>
        {
            new EventEncounter("BreakingBad-1", new Vector3(1307.372f, 2850.014f, 45.58065f), 155.0202f, gang)
        }.Cast<DynamicEventBase.EventEncounter>().ToHashSet();
    }
    public override void Perform(EventContext context, Vector3 location)
    {
        // The as cast gives null both when no encounter matches the location and when the match is
        // not this class's EventEncounter, and both cases end the event at once.
        CurrentEncounter = GetEncounterData(location) as EventEncounter;
        if (CurrentEncounter == null)
        {
            InProgress = false;
            return;
        }
        else
        {
            InProgress = true;
        }
        // The blip sprite is the same for every encounter; the blip is skipped only when the
        // config disables event blips.
        LastLocation = location;
        if (!Config.DynamicEvents.DisableBlips)
            HandleEventBlip(location, context, sprite: (BlipSprite)864);

        // Follows the same pattern as the spawn watcher below: once the player is farther than
        // DespawnDistance from the location, the event ends and every spawned entity is released
        // to the game.
        GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
            () => Game.Player.Character.Position.DistanceTo(location) <= DespawnDistance,
            delegate { },
            delegate
            {
                InProgress = false;
                foreach (var entity in SpawnedEntities)
                    entity.MarkAsNoLongerNeeded();
            },
            1000
        ));
        // The scene spawns once the player first comes within 150 units, unless the event has
        // ended by then.
        GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
            () => InProgress && Game.Player.Character.Position.DistanceTo(location) >= 150f,
            delegate { },
            delegate
            {
                // InProgress is checked again because the condition also stops holding when the
                // event ends, and that case must not spawn the scene.
                if (InProgress) Scenario(context);
            },
            1000
        ));
    }
    private void Scenario(EventContext context)
    {

        // Set here and not reset anywhere in this file.
        SecurityCameras.Suppress = true;
        var random = new Random();
        // An existing Journey is reused only if it sits at exactly the encounter location, so
        // running Scenario again does not stack a second van on the first.
        var existingVan = World.GetAllVehicles().FirstOrDefault(v => v.Model == (Model)VehicleHash.Journey && v.Position == CurrentEncounter.Location);
        if (existingVan == null)
            Van = World.CreateVehicle(VehicleHash.Journey, CurrentEncounter.Location, CurrentEncounter.VehicleHeading);
        else
            Van = existingVan;
        GarbageCleaner.AddEntity(Van);
        // The van is locked for the player so the allies can still use it as their escape vehicle.
        Van.LockStatus = VehicleLockStatus.LockedForPlayer;
        Ped Heis = SpawnPedFromXml(HeisenbergData);
        Heis.Voice = "A_M_O_GENSTREET_01_WHITE_MINI_01";
        Ped Jesse = SpawnPedFromXml(JesseData);
        // The van is added here; both allied peds are added inside SpawnPedFromXml.
        SpawnedEntities.Add(Van);
        // Both blips are registered with GarbageCleaner and removed again through AttachedBlip
        // when the event ends.
        var HeisBlip = Heis.AddBlip();
        GarbageCleaner.AddBlip(HeisBlip, GarbageCleaner.BlipTypes.Default);
        HeisBlip.Scale = 0.5f;
        HeisBlip.Color = BlipColor.Blue;
        HeisBlip.Name = "Walter White";
        var JesseBlip = Jesse.AddBlip();
        GarbageCleaner.AddBlip(JesseBlip, GarbageCleaner.BlipTypes.Default);
        JesseBlip.Scale = 0.5f;
        JesseBlip.Color = BlipColor.Blue;
        JesseBlip.Name = "Jesse Pinkman";
        Heis.Weapons.Give(WeaponHash.HeavyRifle, 500, true, true);
        Jesse.Weapons.Give(WeaponHash.RevolverMk2, 500, true, true);
        // Random.Next has an exclusive upper bound, and with equal bounds it returns the lower
        // one, so numEnemies is 6 each time.
        var numEnemies = new Random().Next(6, 6);
        for (int i = 0; i < numEnemies; i++)
        {
            // The enemy spawn point is about 65 units from the van (63.4 along X and 16.7 along
            // Y), and each ped gets a position within 5 units of it.
            var spawnPos = new Vector3(1243.99f, 2866.665f, 45.68056f).Around(5f);
            // The pool is turned into a set on each pass, so duplicate models count once and each
            // distinct model is equally likely.
            var model = GetRandomPedHash(CurrentEncounter.EnemyGang.MembersPool.ToHashSet(), random);
            var ped = ImmersifyII.CreatePed(model, spawnPos, 0f);
            GarbageCleaner.AddEntity(ped);
            // Enemies join the gang's relationship group, while the allies were put in the
            // player's group, so the two sides are hostile through their groups as well as through
            // the tasks below.
            ped.RelationshipGroup = CurrentEncounter.EnemyGang.Hash;
            ped.Health = 200;
            ped.Armor = 0;
            ped.Accuracy = 20;
            ped.Money = random.Next(100, 2500);
            PedWeaponsManager.Instance.ForceGiveWeaponToPed(ped);
            SpawnedEntities.Add(ped);
            Enemies.Add(ped);
            // Fight tasks are issued once per enemy: each enemy targets both allies, and both
            // allies are told to fight that enemy.
            ped.Task.FightAgainst(Jesse);
            ped.Task.FightAgainst(Heis);
            Heis.Task.FightAgainst(ped);
            Jesse.Task.FightAgainst(ped);
        }
        SpawnVehicles(random);

        // Once InProgress is cleared by any handler, both blips are removed and a surviving ally
        // drives the van away, unless the van is destroyed.
        GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
            () => InProgress,
            delegate { },
            delegate
            {
                Jesse.AttachedBlip?.Delete();
                Heis.AttachedBlip?.Delete();
                // When either ally no longer exists, this return also skips releasing the spawned
                // entities at the end of the handler.
                if (!Jesse.Exists() || !Heis.Exists()) return;
                Heis.Task.ClearAll();
                Jesse.Task.ClearAll();

                // With Heis alive he drives and Jesse rides as passenger; with only Jesse alive he
                // drives alone; with both dead nobody moves.
                if (Heis.IsAlive)
                {
                    if (!Van.IsConsideredDestroyed)
                    {
                        Heis.Task.EnterVehicle(Van, VehicleSeat.Driver);

                        if (Jesse.IsAlive)
                        {
                            Jesse.Task.EnterVehicle(Van, VehicleSeat.Passenger);
                            // Heis waits until Jesse is inside or dead before starting to cruise,
                            // so the van does not pull away from him.
                            GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
                                () => Jesse.IsAlive && !Jesse.IsInVehicle(),
                                delegate { },
                                delegate
                                {
                                    Heis.Task.CruiseWithVehicle(Van, 30f, DrivingStyle.Normal);
                                    // Undoes the BlockPermanentEvents set in SpawnPedFromXml, so
                                    // the driver reacts to the world normally again.
                                    Heis.BlockPermanentEvents = false;
                                },
                                1000
                            ));
                        }
                        else
                        {
                            Heis.Task.CruiseWithVehicle(Van, 30f, DrivingStyle.Normal);
                            Heis.BlockPermanentEvents = false;
                        }
                    }
                }
                else if (Jesse.IsAlive)
                {
                    if (!Van.IsConsideredDestroyed)
                    {
                        Jesse.Task.EnterVehicle(Van, VehicleSeat.Driver);
                        Jesse.Task.CruiseWithVehicle(Van, 30f, DrivingStyle.Normal);
                        Jesse.BlockPermanentEvents = false;
                    }
                }
                // Entities are released after the drive-off tasks have been issued.
                foreach (var entity in SpawnedEntities)
                    entity.MarkAsNoLongerNeeded();
            },
            1000
        ));

        // Runs once every enemy is dead, and the outcome depends on whether the player killed at
        // least one of them.
        GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
            () => Enemies.Any(e => e.IsAlive),
            delegate { },
            delegate
            {
                // If the event already ended, for example because an ally died, no reward path
                // starts.
                if (!InProgress) return;
                // If no enemy's killer is the player's character, the event completes with no
                // reward.
                if (!Enemies.Any(e => e.Killer == Game.Player.Character))
                {
                    InProgress = false; Completed = new Dictionary<string, bool> { { CurrentEncounter.Id, true } };
                    return;
                }

                // Heis swaps his rifle for a knife and both allies walk to a point within 1 unit
                // of where the player stands now; the target is not updated later.
                Heis.Weapons.RemoveAll();
                Heis.Weapons.Give(WeaponHash.Knife, 500, true, true);
                Heis.Weapons.Select(WeaponHash.Knife);
                Heis.Task.GoTo(Game.Player.Character.Position.Around(1f));
                Jesse.Task.GoTo(Game.Player.Character.Position.Around(1f));

                // When Heis gets within 2 units of the player, he stops, holsters, thanks the
                // player, drops the briefcase and ends the event, which starts the drive-off
                // handler.
                GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
                    () => Heis.Position.DistanceTo(Game.Player.Character.Position) >= 2f,
                    delegate { },
                    delegate
                    {
                        Heis.Task.ClearAll();
                        Heis.Weapons.Select(WeaponHash.Unarmed);
                        Heis.PlayAmbientSpeech("GENERIC_THANKS");
                        Heis.PlayAmbientSpeech("GENERIC_THANKS");
                        SpawnBriefcase(Heis.Position,context);
                        InProgress = false;
                    },
                    1000
                ));
                // Completed is set at once, before Heis reaches the player, so the encounter
                // counts as done even if the walk never finishes.
                Completed = new Dictionary<string, bool> { { CurrentEncounter.Id, true } };
            },
            1000
        ));

        // Ends the event as soon as either ally dies, which starts the drive-off handler for the
        // survivor.
        GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
            () => Jesse.IsAlive && Heis.IsAlive,
            delegate { },
            delegate
            {
                InProgress = false;
            },
            1000
        ));
    }
    /// <summary>
    /// Drops a money case pickup worth 5000 at a random point within 1 unit of the given position.
    /// </summary>
    private void SpawnBriefcase(Vector3 position, EventContext context)
    {
        var briefcasePosition = position.Around(1f);
        Model briefcaseModel = new Model("prop_security_case_01");
        World.CreatePickup(PickupType.MoneySecurityCase, briefcasePosition, briefcaseModel, 5000);
    }

    /// <summary>
    /// Picks a uniform index into the set; an empty set makes Next return 0, and ElementAt(0) then
    /// throws ArgumentOutOfRangeException.
    /// </summary>
    private PedHash GetRandomPedHash(HashSet<PedHash> membersPool, Random rnd)
    {
        return membersPool.ElementAt(rnd.Next(membersPool.Count));
    }
    /// <summary>
    /// Spawns two random gang vehicles in metallic black within 15 units of the enemy spawn point
    /// and adds them to SpawnedEntities; an empty VehiclesPool makes ElementAt throw.
    /// </summary>
    private void SpawnVehicles(Random rnd)
    {
        var vehiclesPool = CurrentEncounter.EnemyGang.VehiclesPool.ToHashSet();
        int carsAmount = 2;
        for (int i = 0; i < carsAmount; i++)
        {
            var randomVeh = vehiclesPool.ElementAt(rnd.Next(vehiclesPool.Count));
            var randomSpawnPos = new Vector3(1243.99f, 2866.665f, 45.68056f).Around(15f);
            var currentGangCar = World.CreateVehicle(randomVeh, randomSpawnPos);
            GarbageCleaner.AddEntity(currentGangCar);
            currentGangCar.Mods.PrimaryColor = VehicleColor.MetallicBlack;
            currentGangCar.Mods.SecondaryColor = VehicleColor.MetallicBlack;
            SpawnedEntities.Add(currentGangCar);
        }
    }
    /// <summary>
    /// Builds an allied ped from one of the XML constants: model and placement come from the XML,
    /// and combat stats and behavior are set in code.
    /// </summary>
    private Ped SpawnPedFromXml(string xmlData)
    {
        XDocument doc = XDocument.Parse(xmlData);

        string modelHashString = doc.Root.Element("ModelHash").Value;
        // Convert.ToInt32 with base 16 accepts the 0x prefix; values above 0x7FFFFFFF would come
        // out negative.
        int modelHash = Convert.ToInt32(modelHashString, 16);

        // The explicit float casts on XElement parse the text in an invariant culture; Pitch and
        // Roll are not read, and Yaw becomes the heading.
        float x = (float)doc.Root.Element("PositionRotation").Element("X");
        float y = (float)doc.Root.Element("PositionRotation").Element("Y");
        float z = (float)doc.Root.Element("PositionRotation").Element("Z");
        float yaw = (float)doc.Root.Element("PositionRotation").Element("Yaw");

        Model model = new Model(modelHash);
        Ped ped = ImmersifyII.CreatePed(model, new Vector3(x, y, z), yaw);
        GarbageCleaner.AddEntity(ped);
        // These values replace the XML's Health, MaxHealth and Armour, which are not read here.
        ped.Health = 500;
        ped.CanWrithe = false;
        ped.Armor = 200;
        ped.Accuracy = 100;
        SpawnedEntities.Add(ped);
        SafeNative.Call(Hash.SET_PED_FLEE_ATTRIBUTES, ped, 512, true);
        ped.BlockPermanentEvents = true;
        // Putting the ped in the player's relationship group makes it an ally of the player and
        // hostile to the gang the enemies join.
        ped.RelationshipGroup = Game.Player.Character.RelationshipGroup;
        var pedProperties = doc.Root.Element("PedProperties");
        // Set the components
        var components = pedProperties.Element("PedComps").Elements();
        foreach (var comp in components)
        {
            // The index comes from the element name and the drawable and texture from its comma
            // pair: in JesseData, <_8>115,2</_8> becomes component 8, drawable 115, texture 2.
            int componentId = int.Parse(comp.Name.LocalName.Replace("_", ""));
            int drawableId = int.Parse(comp.Value.Split(',')[0]);
            int textureId = int.Parse(comp.Value.Split(',')[1]);
            SafeNative.Call(Hash.SET_PED_COMPONENT_VARIATION, ped.Handle, componentId, drawableId, textureId, 0);
        }

        // Set the props
        var propsElements = pedProperties.Element("PedProps").Elements();
        foreach (var prop in propsElements)
        {
            // Parsed like components: <_0>5,1</_0> in JesseData gives prop 0, drawable 5, texture
            // 1, and the -1,-1 entries are passed on as they are.
            int propId = int.Parse(prop.Name.LocalName.Replace("_", ""));
            int drawableId = int.Parse(prop.Value.Split(',')[0]);
            int textureId = int.Parse(prop.Value.Split(',')[1]);
            SafeNative.Call(Hash.SET_PED_PROP_INDEX, ped.Handle, propId, drawableId, textureId, true);
        }

        // These overlays are applied in code after the clothing; the XML's Overlays and
        // HeadFeatures sections are not read.
        SafeNative.Call(Hash.SET_PED_HEAD_OVERLAY, ped, 1, 15, 1.0);
        SafeNative.Call(Hash.SET_PED_HEAD_OVERLAY, ped.Handle, 1, 15, 1.0);
        SafeNative.Call(Hash.SET_PED_HEAD_OVERLAY, ped.Handle, 225, 15, 1.0);
        SafeNative.Call(Hash.SET_PED_HEAD_OVERLAY, ped, 2, 1, 1.0);
        return ped;
    }
}
