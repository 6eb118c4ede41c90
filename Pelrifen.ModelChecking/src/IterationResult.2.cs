/*
 * Pairs an Interval with an IterationStatus; the status-only constructor uses Interval.None, and
 * the implicit conversion lets a result stand where an Interval is expected.
 */
namespace Pelrifen.ModelChecking
{
  internal struct IterationResult
  {
    public Interval Interval;
    public IterationStatus Status;

    public IterationResult(IterationStatus status)
    {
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
}
