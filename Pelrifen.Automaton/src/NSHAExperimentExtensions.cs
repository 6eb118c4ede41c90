/*
 * Validates experiments against an NSHA model's open parameters, meaning the constants that have
 * no value. It checks that each experiment supplies a value of a fitting type and reports the
 * first problem through the location error handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Automaton
{
  public static class NSHAExperimentExtensions
  {
    public static bool CheckExperiments(this NSHAModel m, IEnumerable<IExperiment> modelParameters,
      bool acceptMissingParameters, LocationErrorHandler deh)
    {
      // An empty modelParameters returns true without checking anything; otherwise every
      // experiment is checked against every open constant, and the first error ends the whole
      // check.
      foreach (var experiment in modelParameters) {
        foreach (var c in m.AutomataNetwork.Constants.Where(c => c.Value == null)) {
          var value = experiment[c.Name];
          if (value == TypedValue.Empty) {
            // With acceptMissingParameters, only this constant is skipped; the rest are still
            // type-checked.
            if (acceptMissingParameters) {
              continue;
            }

            deh.Invoke(string.Empty, $"No value specified for model parameter \"{c.Name}\".", Severity.Error);
            return false;
          }

          // Types are tested in the order Boolean, integer, real, and both the declared value type
          // and the runtime value must agree; any other constant type throws
          // NotImplementedException.
          if (BooleanType.Instance.IsAssignableFrom(c.Type)) {
            if (value.Type.Type.Equals(typeof(bool)) && value.Value is bool) {
              continue;
            }

            deh.Invoke(string.Empty, $"Expected Boolean value for model parameter \"{c.Name}\".", Severity.Error);
            return false;
          }

          if (IntegerType.Instance.IsAssignableFrom(c.Type)) {
            if (value.Type.Type.Equals(typeof(int)) && value.Value is int ||
                value.Type.Type.Equals(typeof(long)) && value.Value is long) {
              continue;
            }

            deh.Invoke(string.Empty, $"Expected integer value for model parameter \"{c.Name}\".", Severity.Error);
            return false;
          }

          // Real also accepts integer and rational representations, so an int 3 passes for a real
          // parameter while a double 3.5 fails an integer one.
          if (RealType.Instance.IsAssignableFrom(c.Type)) {
            if (value.Type.Type.Equals(typeof(int)) && value.Value is int ||
                value.Type.Type.Equals(typeof(long)) && value.Value is long ||
                value.Type.Type.Equals(typeof(float)) && value.Value is float ||
                value.Type.Type.Equals(typeof(double)) && value.Value is double ||
                value.Type.Type.Equals(typeof(Rational)) && value.Value is Rational) {
              continue;
            }

            deh.Invoke(string.Empty, $"Expected real value for model parameter \"{c.Name}\".", Severity.Error);
            return false;
          }

          throw new NotImplementedException();
        }
      }

      return true;
    }
  }
}
