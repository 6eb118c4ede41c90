/*
 * Converts a ModelFeatures flag set to and from lowercase hyphenated feature names, using the same
 * nine names in both directions, so a set built from these flags survives a round trip.
 */
namespace Pelrifen.Automaton
{
  public static class ModelFeaturesHelper
  {
    public static string[] ToArray(ModelFeatures modelFeatures)
    {
      // Sizes the result by the number of set bits, then fills it in the fixed order below through
      // an index that starts at -1 and is pre-incremented; for DerivedOperators | Arrays,
      // CountBits gives 2, and the names land at indices 0 and 1.
      var res = new string[Utilities.CountBits((uint)modelFeatures)];
      var i = -1;
      if ((modelFeatures & ModelFeatures.DerivedOperators) == ModelFeatures.DerivedOperators) {
        res[++i] = "derived-operators";
      }
      if ((modelFeatures & ModelFeatures.NondeterministicSelection) == ModelFeatures.NondeterministicSelection) {
        res[++i] = "nondet-selection";
      }
      if ((modelFeatures & ModelFeatures.Arrays) == ModelFeatures.Arrays) {
        res[++i] = "arrays";
      }
      if ((modelFeatures & ModelFeatures.Datatypes) == ModelFeatures.Datatypes) {
        res[++i] = "datatypes";
      }
      if ((modelFeatures & ModelFeatures.Functions) == ModelFeatures.Functions) {
        res[++i] = "functions";
      }
      if ((modelFeatures & ModelFeatures.TrigonometricFunctions) == ModelFeatures.TrigonometricFunctions) {
        res[++i] = "trigonometric-functions";
      } 
      if ((modelFeatures & ModelFeatures.HyperbolicFunctions) == ModelFeatures.HyperbolicFunctions) {
        res[++i] = "hyperbolic-functions";
      }
      if ((modelFeatures & ModelFeatures.NamedExpressions) == ModelFeatures.NamedExpressions) {
        res[++i] = "named-expressions";
      }
      if ((modelFeatures & ModelFeatures.ExitRewards) == ModelFeatures.ExitRewards) {
        res[++i] = "state-exit-rewards";
      }
      return res.ToArray();
    }

    /// <summary>
    /// Starts from None and ORs in the flag for each recognized name, so duplicates are harmless
    /// and an empty array succeeds with None.
    /// </summary>
    public static bool TryParse(string[] array, out ModelFeatures result)
    {
      result = ModelFeatures.None;
      foreach (var s in array) {
        // Matching is exact and case-sensitive; a recognized name continues to the next element,
        // while any other string, null included, falls out of the switch.
        switch (s) {
          case "derived-operators":
            result |= ModelFeatures.DerivedOperators;
            continue;
          case "nondet-selection":
            result |= ModelFeatures.NondeterministicSelection;
            continue;
          case "arrays":
            result |= ModelFeatures.Arrays;
            continue;
          case "datatypes":
            result |= ModelFeatures.Datatypes;
            continue;
          case "functions":
            result |= ModelFeatures.Functions;
            continue;
          case "trigonometric-functions":
            result |= ModelFeatures.TrigonometricFunctions;
            continue;
          case "hyperbolic-functions":
            result |= ModelFeatures.HyperbolicFunctions;
            continue;
          case "named-expressions":
            result |= ModelFeatures.NamedExpressions;
            continue;
          case "state-exit-rewards":
            result |= ModelFeatures.ExitRewards;
            continue;
        }
        // Fails on the first unknown name, leaving result holding the flags gathered before it.
        return false;
      }
      return true;
    }
  }
}
