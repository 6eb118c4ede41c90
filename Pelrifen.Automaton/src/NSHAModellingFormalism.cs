/*
 * Declares the NSHA modelling formalism and checks experiment bindings against an NSHA model's
 * parameters. NSHAModellingFormalism reports its own Guid, its input formalism and its display
 * name, all read from the constants in AutomatonComponents. CheckExperiments compares every
 * binding with every constant that has no value. It reports the first missing or wrongly typed
 * value through the given handler and then stops.
 */
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using System;
using System.Linq;

namespace Pelrifen.Automaton;

public sealed class NSHAModellingFormalism : IModellingFormalism
{
    public Guid InputFormalism => AutomatonComponents.JaniInputFormalism;

    public Guid Id => AutomatonComponents.NSHAModellingFormalism;

    public string Name => "NSHA";
}

public static class NSHAExperimentExtensions
{
    /// <summary>
    /// Returns true when there are no bindings or every check passes. On the first failure it
    /// reports an error through deh and returns false at once, so at most one error is reported for
    /// each call.
    /// </summary>
    public static bool CheckExperiments(this NSHAModel m, System.Collections.Generic.IEnumerable<IExperiment> modelParameters, bool acceptMissingParameters, LocationErrorHandler deh)
    {
        foreach (var binding in modelParameters)
        {
            foreach (var p in m.AutomataNetwork.Constants.Where(c => c.Value == null))
            {
                var value = binding[p.Name];
                // When missing values are accepted, only that parameter is skipped and the checks
                // go on with the next one.
                if (value == TypedValue.Empty)
                {
                    if (acceptMissingParameters)
                    {
                        continue;
                    }
                    else
                    {
                        deh(string.Empty, $"No value specified for model parameter \"{p.Name}\".", Severity.Error);
                        return false;
                    }
                }

                // The Boolean, integer and real checks run in that order, and the first type that
                // accepts the parameter decides the result.
                if (BooleanType.Instance.IsAssignableFrom(p.Type))
                {
                    if (value.Type.Type.Equals(typeof(bool)) && value.Value is bool)
                    {
                        continue;
                    }
                    else
                    {
                        deh(string.Empty, $"Expected Boolean value for model parameter \"{p.Name}\".", Severity.Error);
                        return false;
                    }
                }

                if (IntegerType.Instance.IsAssignableFrom(p.Type))
                {
                    // Both the declared type and the boxed value must agree, and only int or long
                    // pass; a double 3.0 is rejected for an integer parameter.
                    if (value.Type.Type.Equals(typeof(int)) && value.Value is int ||
                        value.Type.Type.Equals(typeof(long)) && value.Value is long)
                    {
                        continue;
                    }
                    else
                    {
                        deh(string.Empty, $"Expected integer value for model parameter \"{p.Name}\".", Severity.Error);
                        return false;
                    }
                }

                if (RealType.Instance.IsAssignableFrom(p.Type))
                {
                    // Real parameters also accept whole numbers, so an int value 3 passes, as do
                    // float, double and Rational values.
                    if (value.Type.Type.Equals(typeof(int)) && value.Value is int ||
                        value.Type.Type.Equals(typeof(long)) && value.Value is long ||
                        value.Type.Type.Equals(typeof(float)) && value.Value is float ||
                        value.Type.Type.Equals(typeof(double)) && value.Value is double ||
                        value.Type.Type.Equals(typeof(Rational)) && value.Value is Rational)
                    {
                        continue;
                    }
                    else
                    {
                        deh(string.Empty, $"Expected real value for model parameter \"{p.Name}\".", Severity.Error);
                        return false;
                    }
                }

                // A parameter whose type is not Boolean, integer or real throws instead of
                // reporting through deh.
                throw new NotSupportedException();
            }
        }

        return true;
    }
}
