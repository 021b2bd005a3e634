// The alleys found so far around the player, each traced once by AlleyFinderSidewalk.
using System.Collections.Generic;
using System.Linq;
using GTA.Math;

/// <summary>
/// How narrow an alley is; the 0 member is wide enough for vehicles.
/// </summary>
public enum AlleyWidth { Wide, VisorAlley, SpringleftAlley, Continuous }

public static class AlleyRegistry
{
    /// <summary>
    /// A gap at least this many metres across lets vehicles in.
    /// </summary>
    private const float VehicleWidth = 4f;

    private static readonly List<Alley> _alleys = new List<Alley>();

    public static IEnumerable<Alley> All => _alleys;

    /// <summary>
    /// The closest alley the finder traces from the position, registered on first sight; null when
    /// none is found.
    /// </summary>
    public static Alley FindNearestAlley(Vector3 position)
    {
        if (!AlleyFinderSidewalk.TryFindClosestAlley(position, out Vector3 begin, out Vector3 end, out float width))
            return null;

        var alley = _alleys.FirstOrDefault(a => a.Stretches.Any(s => s.Start == begin && s.End == end));
        if (alley == null)
        {
            alley = new Alley($"Alley {_alleys.Count + 1}", width >= VehicleWidth ? AlleyWidth.Wide : AlleyWidth.Continuous);
            alley.Stretches.Add(new AlleyStretch(begin, end));
            _alleys.Add(alley);
        }
        return alley;
    }
}
