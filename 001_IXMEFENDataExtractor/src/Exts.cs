/*
 * Split lazily cuts a sequence into consecutive pieces of at most size items, and ConsoleProgress
 * rewrites one console line with a percentage.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IXMEFEN.DataExtractor
{
    internal static class Exts
    {
        public static IEnumerable<IEnumerable<T>> Split<T>(this IEnumerable<T> list, int size)
        {
            var i = list.Skip(0);
            while (true)
            {
                IEnumerable<T> x = i.Take(size);
                // Count enumerates the piece, and a size of zero or less yields no pieces.
                if (x.Count() <= 0) yield break;
                yield return x;
                i = i.Skip(size);
            }
        }
        public static void ConsoleProgress(int total, int done)
        {
            float progressPercentage = done * 100.0f / total;
            Console.Write($"Progress: {progressPercentage,6:N2}%\r");
        }

    }
}
