/*
 * Builds readable messages about nondeterminism from the synchronisations involved. Each entry of
 * Synchronisations is either null, shown as "delay", or an array of action names in which null
 * entries are skipped and an empty string is shown as τ. ToLabels turns each entry into one label,
 * and ToString joins the labels into a sentence that follows the message. The two subclasses
 * differ in what they carry: the temporal one holds a time constraint, and the structural one
 * builds its message from an optional reason.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Pelrifen.StateSpace;
using System.Linq;
using Pelrifen.Modularity;

namespace Pelrifen.Simulation
{
  internal abstract class NondeterminismException : Exception
  {
    private readonly string[][] synchronisations;

    protected NondeterminismException(string[][] synchronisations, string message)
      : base(message)
    {
      if (synchronisations == null)
        throw new ArgumentNullException(nameof(synchronisations));
      // At least one entry must be non-null; an empty array, or one holding only nulls, throws.
      if (synchronisations.Length == 0 ||
          synchronisations.All(sync => sync == null)
         )
        throw new ArgumentException();

      this.synchronisations = synchronisations;
    }

    public abstract string Identifier { get; }

    public string[][] Synchronisations { get { return this.synchronisations; } }

    public virtual Severity Severity { get { return Severity.Error; } }

    public override string ToString()
    {
      StringBuilder sb;
      if (String.IsNullOrEmpty(this.Message))
      {
        sb = new StringBuilder("Encountered nondeterminism");
      }
      else
      {
        sb = new StringBuilder(this.Message);
        // Drops a trailing period so the labels can follow, e.g. "Encountered temporal
        // nondeterminism." becomes "Encountered temporal nondeterminism between a and b.".
        if (Message[Message.Length - 1] == '.')
          sb.Remove(sb.Length - 1, 1);
      }
      var labels = this.ToLabels().ToList();
      for (int i = 0; i < labels.Count; i++)
      {
        var label = labels[i];
        if (i == 0)
          sb.Append(labels.Count == 1 ? " for " : " between ");
        sb.Append(label == null ? @"delay" : label);
        // Labels are separated by commas except for the last pair, which gets " and ": three
        // labels x, y, z give " between x, y and z", and a single label gives " for x".
        if (i < labels.Count - 2)
          sb.Append(", ");
        else if (i == labels.Count - 2)
          sb.Append(" and ");
      }
      sb.Append('.');

      return sb.ToString();
    }

    public IEnumerable<string> ToLabels()
    {
      for (int j = 0; j < this.synchronisations.Length; j++)
      {
        var sync = this.synchronisations[j];
        if (sync == null)
        {
          yield return @"delay";
          continue;
        }
        int count = 0;
        string prevNonSilentAction = null;
        var temp = String.Empty;
        // Nulls are skipped and an action equal to the last one kept is dropped, so ["a", null,
        // "a", "b", ""] yields "a/b/τ"; an entry holding only nulls yields an empty label.
        for (int i = 0; i < sync.Length; i++)
        {
          if (sync[i] == null)
            continue;
          else if (sync[i] != prevNonSilentAction)
          {
            prevNonSilentAction = sync[i];
            temp += (sync[i] == String.Empty ? @"τ" : sync[i]) + "/";
            count++;
          }
        }
        if (count > 0)
          temp = temp.Substring(0, temp.Length - 1);

        yield return temp;
      }
    }
  }

  internal sealed class TemporalNondeterminismException : NondeterminismException
  {
    private readonly DoubleIntervalSet timeConstraint;

    public TemporalNondeterminismException(string[][] synchronisations, DoubleIntervalSet timeConstraint)
      : base(synchronisations, "Encountered temporal nondeterminism.")
    {
      this.timeConstraint = timeConstraint;
    }

    public DoubleIntervalSet TimeConstraint { get { return this.timeConstraint; } }

    public override string Identifier { get { return String.Empty; } }
  }

  internal sealed class StructuralNondeterminismException : NondeterminismException
  {
    private readonly string reason;

    public StructuralNondeterminismException(string[][] synchronisations, string reason = null)
      : base(synchronisations, "Encountered structural nondeterminism" + (string.IsNullOrEmpty(reason) ? String.Empty : $" ({reason})") + ".")
    {
      this.reason = reason;
    }

    public override string Identifier
    {
      get
      {
        return String.Empty;
      }
    }
  }
}
