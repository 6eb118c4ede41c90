/*
 * Pairs one benchmark tool with mutable tallies: counts of ok, timed-out and failed runs,
 * incorrect and imprecise results split by whether the result was checked, and a summed time. The
 * counters start at zero and change only through their public setters.
 */
using System;

namespace Pelrifen.Executable;

internal sealed class BenchmarkToolData
{
    /// <summary>
    /// The tool is required and cannot be replaced afterwards; a null tool throws
    /// ArgumentNullException.
    /// </summary>
    public BenchmarkToolData(BenchmarkTool tool)
    {
        if (tool is null)
        {
            throw new ArgumentNullException(nameof(tool));
        }

        Tool = tool;
    }

    public BenchmarkTool Tool
    {
        get;
    }

    public int OkCount
    {
        get;
        set;
    }

    public int TimeoutCount
    {
        get;
        set;
    }

    public int ErrorCount
    {
        get;
        set;
    }

    public int CheckedIncorrectCount
    {
        get;
        set;
    }

    public int UncheckedIncorrectCount
    {
        get;
        set;
    }

    public int CheckedImpreciseCount
    {
        get;
        set;
    }

    public int UncheckedImpreciseCount
    {
        get;
        set;
    }

    public long TotalTime
    {
        get;
        set;
    }
}
