/*
 * Small numeric helpers: a percentage of Globals.fullSize, bytes to megabytes, and kilobytes per
 * second measured against a stopwatch.
 */
using System.Diagnostics;

namespace Selrifen.Patcher.Source_files
{
    class Computer
    {
        public static long ComputePercent(long Size)
        {
            // A zero or negative total reports completion instead of dividing by zero.
            if (Globals.fullSize <= 0L) return 100L;
            return Size * 100L / Globals.fullSize;
        }

        public static double ComputeDownloadSize(double Size)
        {
            return Size / 1024d / 1024d;
        }

        public static double ComputeDownloadSpeed(double Size, Stopwatch stopWatch)
        {
            return Size / 1024d / stopWatch.Elapsed.TotalSeconds;
        }
    }
}
