/*
 * Searches around a point for a narrow alley. Candidate points on concentric rings are tested for
 * a sidewalk gap between MinWidth and MaxWidth that lies far from any street. The narrowest
 * passing heading is then marched both ways to find the alley's two ends, and the candidate whose
 * ends' midpoint lies nearest the origin wins. An optional second pass counts vehicles and peds
 * around that midpoint. All tuning values are public static fields shared by every call, and debug
 * lines and markers appear only while DebugDraw is set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;             // <-- for Color
using GTA;
using GTA.Math;
using GTA.Native;

/// <summary>
/// Snapshot of the traffic and people near a point. VehicleMoving plus VehicleParked equals
/// VehicleTotal, while VehicleEmergency and the ped sub-counts overlap their totals rather than
/// splitting them.
/// </summary>
public struct AlleyProbeResult
{
    public int VehicleTotal;
    public int VehicleMoving;
    public int VehicleParked;
    public int VehicleEmergency;

    public int PedTotal;
    public int PedCops;
    public int PedArmed;
    public int PedDead;

    /// <summary>
    /// Straight-line distances from ProbeCenter to the street and sidewalk positions the game
    /// returns for it.
    /// </summary>
    public float DistToStreet;
    public float DistToSidewalk;

    public Vector3 ProbeCenter;

    public override string ToString()
    {
        return $"Veh {VehicleTotal} (mov {VehicleMoving}, park {VehicleParked}, emg {VehicleEmergency}) | " +
               $"Peds {PedTotal} (armed {PedArmed}, cops {PedCops}, dead {PedDead}) | " +
               $"dStreet {DistToStreet:F1}m, dSide {DistToSidewalk:F1}m";
    }
}

public static class AlleyFinderSidewalk
{
    //
    // Search knobs
    //
    public static float MaxSearchRadius = 160.0f;
    /// <summary>
    /// The 0 ring contributes the origin itself and every other ring contributes PointsPerRing
    /// points, so the defaults give 1 + 9 × 16 = 145 candidates, each costing a 24-heading sweep.
    /// </summary>
    public static float[] Rings = new float[]
    {
        0f, 10f, 20f, 30f, 40f, 55f, 70f, 90f, 120f, 150f
    };
    public static int PointsPerRing = 16;

    // width gates (story alleys can still be odd but keep sane)
    public static float MinWidth = 1.0f;
    /// <summary>
    /// A sidewalk gap outside MinWidth..MaxWidth rejects that heading in the sweep, or ends a
    /// march.
    /// </summary>
    public static float MaxWidth = 6.0f;

    // lateral probe distance from center to test sidewalk each side
    public static float SideOffset = 3.5f;

    // banned if too close to a street centerline
    public static float StreetNear = 8.0f;

    // heading sweep resolution (deg)
    public static float StepDeg = 15f;

    // marching to find alley “ends”
    public static float MarchStep = 2.0f;
    /// <summary>
    /// With MarchStep 2 each direction is capped at 30 × 2 = 60, so a traced alley is at most about
    /// 120 long.
    /// </summary>
    public static int MarchMaxSteps = 30; // up to ~60m either way
    /// <summary>
    /// During a march the width may drift from the seed width by at most this much, so a seed of
    /// 3.0 keeps going for widths from 2.0 to 4.0.
    /// </summary>
    public static float PersistSlack = 1.0f; // width tolerance after a run

    // Debug drawing toggle
    public static bool DebugDraw = false;

    // If found, also fetch nearby entities around alley midpoint (markers only when DebugDraw)
    public static bool TryFindClosestAlley(
        Vector3 origin,
        out Vector3 begin,
        out Vector3 end,
        out float widthOut,
        out AlleyProbeResult probe,
        float probeRadius = 22f,
        bool drawProbeMarkers = true
    )
    {
        // Reset first so the out value is defined when no alley is found.
        probe = default(AlleyProbeResult);
        bool ok = TryFindClosestAlley(origin, out begin, out end, out widthOut);
        if (!ok) return false;

        // Entities are counted around the midpoint of the traced ends, not around the candidate
        // centre that seeded the search.
        Vector3 mid = (begin + end) * 0.5f;
        probe = ProbeEntities(mid, probeRadius, drawProbeMarkers);
        return true;
    }

    private static AlleyProbeResult ProbeEntities(Vector3 center, float radius, bool drawMarkers)
    {
        AlleyProbeResult r = default(AlleyProbeResult);
        r.ProbeCenter = center;

        // Null results become empty arrays so the loops below need no further checks.
        Vehicle[] vehicles = World.GetNearbyVehicles(center, radius, Array.Empty<Model>()) ?? Array.Empty<Vehicle>();
        Ped[] peds = World.GetNearbyPeds(center, radius, Array.Empty<Model>()) ?? Array.Empty<Ped>();

        // Caps only the debug markers; counting goes on past them.
        int maxVehicleDots = 20;
        int maxPedDots = 20;
        int vehicleDots = 0, pedDots = 0;

        // vehicles
        foreach (var v in vehicles)
        {
            // Vehicles that no longer exist or are not driveable are left out of every tally.
            if (v == null || !v.Exists() || !v.IsDriveable) continue;
            r.VehicleTotal++;
            if (v.Model.IsEmergencyVehicle) r.VehicleEmergency++;
            // Anything above 0.6 counts as moving and everything else as parked; emergency
            // vehicles are counted on top of that split.
            if (v.Speed > 0.6f) r.VehicleMoving++;
            else r.VehicleParked++;

            if (DebugDraw && drawMarkers && vehicleDots < maxVehicleDots)
            {
                World.DrawMarker(MarkerType.VerticalCylinder, v.Position, Vector3.Zero, Vector3.Zero,
                                  new Vector3(0.18f, 0.18f, 0.18f), Color.FromArgb(200, 180, 60));
                vehicleDots++;
            }
        }

        // peds
        foreach (var p in peds)
        {
            // The player's own character is skipped, but dead peds still count toward PedTotal.
            if (p == null || !p.Exists() || p == Game.Player.Character) continue;
            r.PedTotal++;
            if (p.IsDead) r.PedDead++;
            // Each lookup is wrapped so that a failure only drops that one tally for this ped and
            // does not abort the probe.
            try { if (p.RelationshipGroup == Game.GenerateHash("COP")) r.PedCops++; } catch { }
            try { if (p.Weapons != null && p.Weapons.Current.Hash != WeaponHash.Unarmed) r.PedArmed++; } catch { }

            if (DebugDraw && drawMarkers && pedDots < maxPedDots)
            {
                World.DrawMarker(MarkerType.VerticalCylinder, p.Position, Vector3.Zero, Vector3.Zero,
                                  new Vector3(0.14f, 0.14f, 0.14f), Color.FromArgb(90, 210, 255));
                pedDots++;
            }
        }

        // context
        r.DistToStreet = World.GetNextPositionOnStreet(center, false).DistanceTo(center);
        r.DistToSidewalk = World.GetNextPositionOnSidewalk(center).DistanceTo(center);
        return r;
    }

    //
    // MAIN: try to find alley centered where sidewalks are across a narrow gap
    //
    public static bool TryFindClosestAlley(
        Vector3 origin,
        out Vector3 begin,
        out Vector3 end,
        out float widthOut)
    {
        // Outputs start at zero and stay that way when no candidate passes.
        begin = end = Vector3.Zero;
        widthOut = 0f;
        float best = float.MaxValue;
        bool found = false;

        // Every candidate is evaluated with no early exit, so the result is the best one over the
        // whole grid.
        foreach (var c in BuildCenters(origin))
        {
            float wSeed, hSeedDeg;
            // Returns the narrowest valid gap and the heading it was measured at. That heading
            // runs along the alley, because the gap is probed perpendicular to it.
            if (!IsLikelyAlley(c, out wSeed, out hSeedDeg))
                continue;

            Vector3 bA, bB;
            if (!TryTraceEndpoints(c, hSeedDeg, wSeed, out bA, out bB))
                continue;

            // Distance is measured to the traced run's midpoint, which can lie up to 60 from the
            // seed, so MaxSearchRadius is checked here and not when the rings are built.
            float d = origin.DistanceTo((bA + bB) * 0.5f);
            if (d < best && d <= MaxSearchRadius)
            {
                best = d;
                begin = bA;
                end = bB;
                // The reported width is the seed gap at the candidate centre, not a value along
                // the run.
                widthOut = wSeed;
                found = true;
            }

            // Markers are drawn for every candidate that traced successfully, not just the winner.
            if (DebugDraw)
            {
                DrawMarker(c, Color.FromArgb(140, 140, 140), 0.12f); // center probe
                DrawLine(bA, bB, Color.Yellow);
                DrawMarker(bA, Color.Lime, 0.22f);
                DrawMarker(bB, Color.Cyan, 0.22f);
            }
        }

        return found;
    }

    // Focus on the *center point* being stuck between sidewalks on both sides.
    public static bool IsLikelyAlley(Vector3 pos, out float bestWidth, out float bestHeading)
    {
        // MaxValue serves as the "nothing found" mark for the narrowest-gap search and stays in
        // place on failure.
        bestWidth = float.MaxValue;
        bestHeading = 0f;

        // 1) Center must not be alongside a road centerline
        float dStreet = World.GetNextPositionOnStreet(pos, false).DistanceTo(pos);
        // Candidates within StreetNear of a street are rejected before any sidewalk queries are
        // spent.
        if (dStreet <= StreetNear) return false;

        bool any = false;

        // 2) Sweep headings; test perpendicular sidewalk gap through "pos"
        for (float deg = 0f; deg < 360f; deg += StepDeg)
        {
            Vector3 fwd = HeadingToForward(deg);
            // Rotates forward by 90° in the ground plane; for heading 0, forward is (0,1,0) and
            // this gives (-1,0,0).
            Vector3 right = new Vector3(-fwd.Y, fwd.X, 0f); // perpendicular in XY

            // The two probes start 2 × SideOffset = 7 apart. The game moves each one to a sidewalk
            // position, and the distance between those two positions is the gap.
            Vector3 left = pos - right * SideOffset;
            Vector3 rightPos = pos + right * SideOffset;

            Vector3 l = World.GetNextPositionOnSidewalk(left);
            Vector3 r = World.GetNextPositionOnSidewalk(rightPos);

            float gap = l.DistanceTo(r);
            if (gap < MinWidth || gap > MaxWidth) continue;

            // Both sidewalk positions must also lie more than StreetNear from a street, which
            // rules out ordinary roadside pavements.
            float lDist = World.GetNextPositionOnStreet(l, false).DistanceTo(l);
            float rDist = World.GetNextPositionOnStreet(r, false).DistanceTo(r);
            if (lDist <= StreetNear || rDist <= StreetNear) continue;

            // Only a strictly narrower gap replaces the best, so on a tie the earliest heading in
            // the sweep is kept.
            if (gap < bestWidth)
            {
                bestWidth = gap;
                bestHeading = deg;
                any = true;
            }

            if (DebugDraw)
            {
                DrawLine(l, r, Color.Orange);
            }
        }

        return any;
    }

    // Trace ± along heading until sidewalk gap breaks (street too close, width out of bounds)
    private static bool TryTraceEndpoints(Vector3 center, float headingDeg, float seedWidth, out Vector3 begin, out Vector3 end)
    {
        begin = end = center;

        Vector3 fwd = HeadingToForward(headingDeg);
        Vector3 back = -fwd;

        end = MarchUntilBreak(center, fwd, seedWidth);
        // The backward march uses the same seed width, so both halves are held to the same
        // ±PersistSlack band.
        begin = MarchUntilBreak(center, back, seedWidth);

        // If both marches fail on their first step, each end sits one step (2) from the centre,
        // giving 4 and a rejection. On flat ground at least one passing step in either direction
        // is needed.
        return begin.DistanceTo(end) >= 6.0f; // require a meaningful run
    }

    private static Vector3 MarchUntilBreak(Vector3 start, Vector3 dir, float seedWidth)
    {
        Vector3 cur = start;

        for (int i = 0; i < MarchMaxSteps; i++)
        {
            // The step is taken before the tests, so on a break the returned point is the first
            // failing sample, one step past the last passing one.
            cur += dir * MarchStep;

            // ban if centerline displacement is too small => likely not between sidewalks
            float dStreet = World.GetNextPositionOnStreet(cur, false).DistanceTo(cur);
            if (dStreet <= StreetNear)
                break;

            // check width + both sidewalks again
            float widthCheck;
            // Uses the travel direction as the alley axis instead of sweeping again. dir is a unit
            // vector, so the side probes stay SideOffset away.
            if (!IsLikelyAlleyWidthOnly(cur, dir, out widthCheck))
                break;

            // persistence: allow a bit of variance, but stop if we drift a lot
            if (Math.Abs(widthCheck - seedWidth) > PersistSlack || (widthCheck < MinWidth || widthCheck > MaxWidth))
                break;

            if (DebugDraw) DrawMarker(cur, Color.FromArgb(80, 255, 255), 0.08f);
        }

        // snap to ground Z
        return SnapToGround(cur);
    }

    // Lighter version of IsLikelyAlley that only checks the perpendicular gap at a given pos,
    // using the current travel direction (so we don't recompute max headings).
    private static bool IsLikelyAlleyWidthOnly(Vector3 pos, Vector3 dir, out float width)
    {
        // Uses the same perpendicular as IsLikelyAlley, so a width measured here matches one
        // measured there for the same heading.
        Vector3 right = new Vector3(-dir.Y, dir.X, 0f);
        Vector3 left = pos - right * SideOffset;
        Vector3 rightPos = pos + right * SideOffset;

        Vector3 l = World.GetNextPositionOnSidewalk(left);
        Vector3 r = World.GetNextPositionOnSidewalk(rightPos);

        width = l.DistanceTo(r);
        if (width < MinWidth || width > MaxWidth)
            return false;

        float lDist = World.GetNextPositionOnStreet(l, false).DistanceTo(l);
        float rDist = World.GetNextPositionOnStreet(r, false).DistanceTo(r);
        if (lDist <= StreetNear || rDist <= StreetNear)
            return false;

        return true;
    }

    //
    // Ring sampling (arbitrary circles around origin)
    //
    private static IEnumerable<Vector3> BuildCenters(Vector3 origin)
    {
        // Built eagerly, so every ground snap happens before the first candidate is tested.
        List<Vector3> outs = new List<Vector3>();

        foreach (var r in Rings)
        {
            // A near-zero radius yields the origin once, unsnapped, instead of 16 identical
            // points.
            if (r <= 0.01f)
            {
                outs.Add(origin);
                continue;
            }

            // With 16 points the samples are 22.5° apart, which leaves about 59 between neighbours
            // on the 150 ring.
            float step = 360f / PointsPerRing;
            for (int i = 0; i < PointsPerRing; i++)
            {
                float ang = step * i;
                float rad = ang * (float)Math.PI / 180f;

                Vector3 p = new Vector3(
                    origin.X + (float)Math.Cos(rad) * r,
                    origin.Y + (float)Math.Sin(rad) * r,
                    origin.Z
                );

                // snap roughly to ground
                p = SnapToGround(p);
                outs.Add(p);
            }
        }

        return outs;
    }

    // Snap a point to ground height
    private static Vector3 SnapToGround(Vector3 p)
    {
        OutputArgument outZ = new OutputArgument();
        // The query starts 10 above the point so the ground beneath is found even if the point
        // sits slightly under the surface.
        bool ok = Function.Call<bool>(Hash.GET_GROUND_Z_FOR_3D_COORD, p.X, p.Y, p.Z + 10.0f, outZ, false);
        if (ok)
        {
            float gz = outZ.GetResult<float>();
            Vector3 s = p;
            // The point is lifted 0.05 above the ground; when the query fails it keeps its
            // original height.
            s.Z = gz + 0.05f;
            return s;
        }
        return p;
    }

    //
    // Utility
    //
    private static Vector3 HeadingToForward(float deg)
    {
        float rad = deg * (float)Math.PI / 180f;
        // Heading 0 gives +Y and heading 90 gives -X.
        return new Vector3(-(float)Math.Sin(rad), (float)Math.Cos(rad), 0f);
    }

    // draws respecting DebugDraw
    private static void DrawLine(Vector3 a, Vector3 b, Color c)
    {
        // Both drawing helpers return at once unless DebugDraw is set, so callers need no guard.
        if (!DebugDraw) return;
        Function.Call(Hash.DRAW_LINE,
            a.X, a.Y, a.Z,
            b.X, b.Y, b.Z,
            c.R, c.G, c.B, 220);
    }

    private static void DrawMarker(Vector3 p, Color c, float s)
    {
        if (!DebugDraw) return;
        World.DrawMarker(
            MarkerType.VerticalCylinder,
            p, Vector3.Zero, Vector3.Zero,
            new Vector3(s, s, s),
            c
        );
    }
}
