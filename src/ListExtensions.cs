using GTA;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

public static class ListExtensions
{
    private static readonly Random _random = new Random();

    /// <summary>
    /// Fisher–Yates shuffle in place; lists with 0 or 1 items are left as they are.
    /// </summary>
    public static void Shuffle<T>(this IList<T> list)
    {
        if (list == null || list.Count <= 1) return;

        for (int i = list.Count - 1; i > 0; i--)
        {
            // j lies in 0..i inclusive, which gives every ordering equal probability.
            int j = _random.Next(i + 1);
            T temp = list[i];
            list[i] = list[j];
            list[j] = temp;
        }
    }

    /// <summary>
    /// A random element, or default when the sequence is empty.
    /// </summary>
    public static T GetRandomElement<T>(this IEnumerable<T> source)
    {
        var items = source as IList<T> ?? source.ToList();
        return items.Count == 0 ? default : items[_random.Next(items.Count)];
    }

    /// <summary>
    /// Runs the action on a copy of the set, so the action may add to or remove from it.
    /// </summary>
    public static void ForEach<T>(this HashSet<T> set, Action<T> action)
    {
        foreach (var item in set.ToList()) action(item);
    }
}
