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
}
