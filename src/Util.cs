// Shared helpers: random numbers, clamping and the companion script's presence.
using System;
using System.IO;

public static class Util
{
    private static readonly Random _random = new Random();

    /// <summary>min inclusive, maxExclusive exclusive.</summary>
    public static int RandomInt(int min, int maxExclusive) => _random.Next(min, maxExclusive);

    public static int RandomInt(int maxExclusive) => _random.Next(maxExclusive);

    public static float RandomFloat(float min, float max) => min + (float)_random.NextDouble() * (max - min);

    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;

    /// <summary>
    /// The companion script counts as present when its DLL sits beside this one, as the deprecated
    /// files are looked for.
    /// </summary>
    public static bool HoodcoreExist() => File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Hoodcore.dll"));

    /// <summary>The folder the companion's gang files are loaded from.</summary>
    public static bool HoodcoreDirExist() => Directory.Exists("scripts/Hoodcore");
}

public static class EnumExtensions
{
    public static T GetRandomValue<T>() where T : Enum
    {
        var values = (T[])Enum.GetValues(typeof(T));
        return values[Util.RandomInt(values.Length)];
    }
}
