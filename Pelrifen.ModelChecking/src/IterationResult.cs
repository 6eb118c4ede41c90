/*
 * Pairs an iteration status with an interval; implicit conversion lets callers use a result as its
 * interval, dropping the status.
 */
namespace Pelrifen.ModelChecking;

internal struct IterationResult
{
    public Interval Interval;
    public IterationStatus Status;

    public IterationResult(IterationStatus status)
    {
        // A status-only result has no value, since Interval.None has NaN bounds and so HasValue is
        // false.
        Interval = Interval.None;
        Status = status;
    }

    public IterationResult(Interval interval, IterationStatus status)
    {
        Interval = interval;
        Status = status;
    }

    public static implicit operator Interval(IterationResult result) => result.Interval;
}
