using System;

namespace IXMEFEN.DataValidator
{
    internal static class Exts
    {
        public static void ConsoleProgress(int total, int done)
        {
            // Float division, so total 0 gives Infinity or NaN rather than throwing. For example,
            // total 250 and done 100 gives " 40.00%".
            var progress = done * 100f / total;
            // '\r' returns the cursor so each update overwrites the same console line.
            Console.Write($"Progress: {progress,6:N2}%\r");
        }
    }
}
