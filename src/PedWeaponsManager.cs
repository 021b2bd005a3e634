/*
 * Arms nearby gang peds with weapons drawn at random from weighted pools read from the ini file. A
 * lazily created singleton reads the enabled flag from Config once and, when it is on, loads both
 * pools and creates the processed-ped list; when it is off, Process returns at once and the pools
 * stay null. Each Process call scans peds around the player and passes eligible gang members to
 * GiveWeaponToPed once. It records them in processedNPCs so they aren't armed again until they
 * die, fail the gang check or stop existing. The force methods skip those checks and arm a ped
 * directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using GTA;
using GTA.Math;
using GTA.Native;

public class PedWeaponsManager
{
    /// <summary>
    /// Radius around the player character that Process scans on each call.
    /// </summary>
    private const float CheckRadius = 50f;
    /// <summary>
    /// Maps a weapon to its weight. A weight w gives the weapon a w-in-10 chance to enter each
    /// draw's shortlist, so weights of 10 or more always enter. Null when the manager was built
    /// disabled.
    /// </summary>
    private Dictionary<WeaponHash, int> firearmsRarity;
    private Dictionary<WeaponHash, int> meleeRarity;
    private Random randomGenerator = new Random();
    /// <summary>
    /// Peds already armed, which keeps Process from arming the same ped on every call.
    /// </summary>
    private List<Ped> processedNPCs;
    private bool enabled;

    /// <summary>
    /// Private so that the only instance comes from Instance.
    /// </summary>
    private PedWeaponsManager(bool enabled)
    {
        this.enabled = enabled;
        if (enabled)
        {
            InitializeFirearmsRarity();
            InitializeMeleeRarity();
            processedNPCs = new List<Ped>();
        }
    }

    private static readonly object _lock = new object();
    private static PedWeaponsManager _instance;

    public static PedWeaponsManager Instance
    {
        get
        {
            // The lock makes first-time creation happen once even if two threads read Instance
            // together. The enabled flag is read from Config only at that point, so later changes
            // to it have no effect.
            lock (_lock)
            {
                if (_instance == null)
                {
                    _instance = new PedWeaponsManager(Config.General.DynamicWeapons);
                }
                return _instance;
            }
        }
    }

    private void InitializeFirearmsRarity()
    {
        string iniPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ImmersifyII.ini");
        var settings = ScriptSettings.Load(iniPath);

        firearmsRarity = new Dictionary<WeaponHash, int>();

        // Every WeaponHash name is looked up as a key in the GangFirearmsPool section. Missing
        // keys give 0, and weights of zero or below are left out.
        string[] weaponNames = Enum.GetNames(typeof(WeaponHash));
        foreach (string weaponName in weaponNames)
        {
            int rarity = settings.GetValue<int>("GangFirearmsPool", weaponName, 0);
            if (rarity > 0)
            {
                if (Enum.TryParse(weaponName, out WeaponHash weaponHash))
                {
                    firearmsRarity[weaponHash] = rarity;
                }
            }
        }

        // When no positive weight is configured, the built-in pool is used so that selection
        // always has candidates.
        if (firearmsRarity.Count == 0)
        {
            firearmsRarity = new Dictionary<WeaponHash, int>
            {
                { WeaponHash.Pistol, 5 },
                { WeaponHash.CombatPistol, 5 },
                { WeaponHash.Pistol50, 4 },
                { WeaponHash.MachinePistol, 3 },
                { WeaponHash.MicroSMG, 3 },
                { WeaponHash.MiniSMG, 3 },
                { WeaponHash.CompactRifle, 2 },
                { WeaponHash.AssaultRifle, 1 }
            };
        }
    }

    private void InitializeMeleeRarity()
    {
        string iniPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ImmersifyII.ini");
        var settings = ScriptSettings.Load(iniPath);

        meleeRarity = new Dictionary<WeaponHash, int>();

        string[] weaponNames = Enum.GetNames(typeof(WeaponHash));
        foreach (string weaponName in weaponNames)
        {
            // Same scheme as the firearm pool, read from the GangMeleePool section with its own
            // built-in fallback.
            int rarity = settings.GetValue<int>("GangMeleePool", weaponName, 0);
            if (rarity > 0)
            {
                if (Enum.TryParse(weaponName, out WeaponHash weaponHash))
                {
                    meleeRarity[weaponHash] = rarity;
                }
            }
        }

        if (meleeRarity.Count == 0)
        {
            meleeRarity = new Dictionary<WeaponHash, int>
            {
                { WeaponHash.KnuckleDuster, 5 },
                { WeaponHash.Bat, 4 },
                { WeaponHash.Crowbar, 3 },
                { WeaponHash.SwitchBlade, 2 },
                { WeaponHash.Knife, 2 }
            };
        }
    }

    public void Process()
    {
        if (!enabled) return;

        var nearbyPeds = World.GetNearbyPeds(Game.Player.Character, CheckRadius);
        // Stale entries are dropped first so the list doesn't keep peds that have despawned.
        processedNPCs.RemoveAll(ped => !ped.Exists());

        foreach (var ped in nearbyPeds)
        {
            // Dead or non-gang peds are forgotten, so a ped that passes the checks again later is
            // armed again.
            if (ped.IsDead || !GangData.IsPedGangMember(ped))
            {
                if (processedNPCs.Contains(ped)) processedNPCs.Remove(ped);
                continue;
            }

            // Only living, human, non-player gang members not yet handled get a weapon. The ped is
            // marked as processed after GiveWeaponToPed returns.
            if (!processedNPCs.Contains(ped) && !ped.IsDead && ped.IsHuman && !ped.IsPlayer && GangData.IsPedGangMember(ped))
            {
                GiveWeaponToPed(ped);
                processedNPCs.Add(ped);
            }
        }
    }

    public void GiveWeaponToPed(Ped npc)
    {
        // A new firearm goes only to a ped already carrying a gun; unarmed or melee-only peds get
        // none. In combat, the pistol is taken away unless it was the pick.
        if (HasNonMeleeWeapon(npc))
        {
            WeaponHash weapon = SelectFirearmBasedOnRarity();
            npc.Weapons.Give(weapon, 100, false, true);

            if (npc.IsInCombat && weapon != WeaponHash.Pistol)
            {
                npc.Weapons.Remove(WeaponHash.Pistol);
            }
        }

        // HasMeleeWeaponInInventory removes the first melee weapon it finds, so this branch swaps
        // that weapon for one drawn from the melee pool.
        if (HasMeleeWeaponInInventory(npc))
        {
            WeaponHash meleeWeapon = SelectMeleeBasedOnRarity();
            npc.Weapons.Give(meleeWeapon, 100, false, true);

            if (npc.IsInCombat && meleeWeapon != WeaponHash.Knife)
            {
                npc.Weapons.Remove(WeaponHash.Knife);
            }
        }
    }

    public void ForceGiveWeaponToPed(Ped npc)
    {
        if (npc == null || !npc.Exists()) return;

        WeaponHash weapon = SelectFirearmBasedOnRarity();
        // Unlike GiveWeaponToPed, no existing gun is required and the weapon is equipped at once.
        npc.Weapons.Give(weapon, 100, true, true);

        if (npc.IsInCombat && weapon != WeaponHash.Pistol)
        {
            npc.Weapons.Remove(WeaponHash.Pistol);
        }
    }

    public void ForceGiveMeleeToPed(Ped npc)
    {
        // Expects a non-null, existing ped. The weapon is equipped at once and, in combat, the
        // knife is removed unless the knife was drawn.
        WeaponHash meleeWeapon = SelectMeleeBasedOnRarity();
        npc.Weapons.Give(meleeWeapon, 100, true, true);

        if (npc.IsInCombat && meleeWeapon != WeaponHash.Knife)
        {
            npc.Weapons.Remove(WeaponHash.Knife);
        }
    }

    public static bool HasNonMeleeWeapon(Ped npc)
    {
        // A null best weapon, an unarmed one or a melee one all count as having no gun.
        Weapon bestWeapon = npc.Weapons.BestWeapon;
        return bestWeapon != null &&
               bestWeapon.Group != WeaponGroup.Unarmed &&
               bestWeapon.Group != WeaponGroup.Melee;
    }

    private WeaponHash SelectFirearmBasedOnRarity()
    {
        // The pool is null when the manager was built disabled, and KnuckleDuster is returned
        // then.
        if (firearmsRarity == null || !firearmsRarity.Any())
        {
            return WeaponHash.KnuckleDuster;
        }

        // Each weapon enters the shortlist on its own when Next(10), a value from 0 to 9, is below
        // its weight. With the defaults, Pistol (5) enters half the time and AssaultRifle (1) a
        // tenth of the time. The pick is then uniform among the entrants, so a weight sets the
        // chance of entry, not a share of the draw.
        var availableFirearms = firearmsRarity.Where(w => randomGenerator.Next(10) < w.Value).ToList();

        // If no weapon entered, the pick falls back to a uniform choice over the whole pool.
        if (!availableFirearms.Any())
        {
            availableFirearms = firearmsRarity.ToList();
        }

        int randomIndex = randomGenerator.Next(availableFirearms.Count);
        return availableFirearms[randomIndex].Key;
    }

    private bool HasMeleeWeaponInInventory(Ped ped)
    {
        // Walks every WeaponHash value, asking the game whether the ped holds it and, if so, what
        // group it belongs to. It stops at the first melee weapon, removes it and reports true.
        foreach (WeaponHash weaponHash in Enum.GetValues(typeof(WeaponHash)))
        {
            if (SafeNative.Call<bool>(Hash.HAS_PED_GOT_WEAPON, ped, (int)weaponHash, false))
            {
                WeaponGroup weaponGroup = SafeNative.Call<WeaponGroup>(Hash.GET_WEAPONTYPE_GROUP, (int)weaponHash);

                if (weaponGroup == WeaponGroup.Melee)
                {
                    ped.Weapons.Remove(weaponHash);
                    return true;
                }
            }
        }

        return false;
    }

    private WeaponHash SelectMeleeBasedOnRarity()
    {
        if (meleeRarity == null || !meleeRarity.Any())
        {
            return WeaponHash.KnuckleDuster;
        }

        // Same two-stage draw as the firearm pick. For example, KnuckleDuster (5) enters half the
        // time and Knife (2) a fifth of the time.
        var availableMeleeWeapons = meleeRarity.Where(w => randomGenerator.Next(10) < w.Value).ToList();

        if (!availableMeleeWeapons.Any())
        {
            availableMeleeWeapons = meleeRarity.ToList();
        }

        int randomIndex = randomGenerator.Next(availableMeleeWeapons.Count);
        return availableMeleeWeapons[randomIndex].Key;
    }
}
