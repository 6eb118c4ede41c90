/*
 * Holds running tallies for one BenchmarkTool: outcome counts and total time. All start at zero
 * and are set by callers.
 */
using System;

namespace Pelrifen.Executable
{
    internal sealed class BenchmarkToolData
    {
        public BenchmarkTool Tool { get; }
        public int OkCount { get; set; } = 0;
        public int TimeoutCount { get; set; } = 0;
        public int ErrorCount { get; set; } = 0;
        public int CheckedIncorrectCount { get; set; } = 0;
        public int UncheckedIncorrectCount { get; set; } = 0;
        public long TotalTime { get; set; } = 0;

        public BenchmarkToolData(BenchmarkTool tool)
        {
            // Rejecting null here means Tool is never null afterwards.
            if(tool == null)
            {
                throw new ArgumentNullException(nameof(tool));
            }
            Tool = tool;
        }
    }
}
