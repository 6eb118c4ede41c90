/*
 * Converts a named value fetched from an experiment into a Pelrifen literal expression, and maps
 * Pelrifen value types to type descriptors. Both methods test candidate types in a fixed order and
 * take the first match, so that order decides the result for a type that accepts several
 * candidates.
 */
using Pelrifen.Modularity;
using System;

namespace Pelrifen.Expressions
{
  public static class PelrifenExperimentExtensions
  {
    public static Expression GetExperimentValue(this IExperiment experiment, string name, ILocation location)
    {
      TypedValue tv = experiment[name];
      // An empty value yields null, as does a type that none of the checks below match.
      if (tv == TypedValue.Empty)
        return null;

      // Reverse map back to abstract data types as found in Pelrifen.

      if (tv.Type.Type.IsAssignableFrom(typeof(int)))
      {
        return new NumericValue((int)tv.Value, location);
      }

      if (tv.Type.Type.IsAssignableFrom(typeof(double)))
      {
        // Floating-point values, both double here and float below, are converted through Rational.
        return new NumericValue(new Rational((double)tv.Value), location);
      }

      if (tv.Type.Type.IsAssignableFrom(typeof(Rational)))
      {
        return new NumericValue((Rational)tv.Value, location);
      }

      if (tv.Type.Type.IsAssignableFrom(typeof(bool)))
      {
        return new BooleanValue((bool)tv.Value, location);
      }

      if (tv.Type.Type.IsAssignableFrom(typeof(long)))
      {
        return new NumericValue((long)tv.Value, location);
      }

      if (tv.Type.Type.IsAssignableFrom(typeof(float)))
      {
        return new NumericValue(new Rational((float)tv.Value), location);
      }

      return null;
    }

    public static ITypeInfo GetTypeInfo(this ValueSymbolType type)
    {
      if (BooleanType.Instance.IsAssignableFrom(type))
      {
        return TypeInfo.Boolean;
      }

      // Integer is tested before real, so a type that both accept maps to TypeInfo.Integer.
      if (IntegerType.Instance.IsAssignableFrom(type))
      {
        return TypeInfo.Integer;
      }

      if (RealType.Instance.IsAssignableFrom(type))
      {
        return TypeInfo.Rational;
      }

      throw new NotImplementedException();
    }
  }
}
