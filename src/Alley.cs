/*
 * Models a path as a list of straight segments and derives lengths and positions along it. An
 * Alley sums segment lengths for its total and yields evenly spaced sample points segment by
 * segment. It also picks a random position weighted by segment length, so a segment three times
 * longer is chosen three times as often.
 */
using System;
using System.Collections.Generic;
using GTA.Math;

public class AlleyStretch {
    public Vector3 Start;
    public Vector3 End;

    public AlleyStretch(Vector3 start, Vector3 end) {
        Start = start; End = end;
    }

    public float Length => Start.DistanceTo(End);

    public Vector3 Midpoint => (Start + End)  * 0.5f;

    public Vector3 Lerp(float t) {
        // t is clamped to [0,1], so results never fall outside the segment between Start and End.
        return Start + (End - Start) * Util.Clamp(t, 0f, 1f);
    }
}

public class Alley {
    public string Name;
    public List<AlleyStretch> Stretches = new List<AlleyStretch>();
    public AlleyWidth Width;

    public Alley(string name, AlleyWidth width) { Name = name; Width = width; }

    public float TotalLength {
        get {
            float totalLength = 0f;
            foreach (var s in Stretches) totalLength += s.Length;
            return totalLength;
        }
    }

    public IEnumerable<Vector3> SamplePoints(float spacing = 10f) {
        foreach (var s in Stretches) {
            float len = s.Length;
            // Segments of 0.1 or shorter collapse to a single point, their midpoint.
            if (len <= 0.1f) { yield return s.Midpoint; continue; }
            // Example: a 25-unit segment with spacing 10 gives floor(2.5) = 2 steps, so points at
            // t = 0, 0.5 and 1; the Max keeps at least one step, so both ends are always yielded.
            int steps = Math.Max(1, (int)Math.Floor(len / spacing));
            // The loop includes both ends, so where one segment's End equals the next segment's
            // Start, that point is yielded twice.
            for (int i = 0; i <= steps; i++) {
                float t = (float)i / (float)steps;
                yield return s.Lerp(t);
            }
        }
    }

    public Vector3 RandomPoint(System.Random rng) {
        if (Stretches.Count == 0) return Vector3.Zero;
        float totalLength = TotalLength;
        if (totalLength <= 0.1f) return Stretches[0].Midpoint;
        // pick is uniform over the summed length, and the running sum finds the segment it falls
        // in. For example, with lengths 10 and 30 and pick 25, the second segment is chosen. The
        // position inside that segment comes from a fresh random t, not from pick.
        float pick = (float)(rng.NextDouble() * totalLength);
        float acc = 0f;
        foreach (var s in Stretches) {
            acc += s.Length;
            if (pick <= acc) {
                return s.Lerp((float)rng.NextDouble());
            }
        }
        // Reached only if float rounding leaves pick above the final running sum.
        return Stretches[Stretches.Count - 1].Midpoint;
    }
}
