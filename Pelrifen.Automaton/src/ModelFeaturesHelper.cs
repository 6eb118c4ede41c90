/*
 * Converts between a ModelFeatures flag set and the array of lower-case hyphenated feature names
 * used in JANI documents. ToArray checks the flags in a fixed order and fills a string array, and
 * TryParse turns such an array back into flags by OR-ing one flag per known name.
 */
using System.Linq;

namespace Pelrifen.Automaton;

public static class ModelFeaturesHelper
{
    public static string[] ToArray(ModelFeatures modelFeatures)
    {
        // The array gets one slot per set bit. For example, DerivedOperators | Arrays has two bits
        // set, giving a two-element array filled as ["derived-operators", "arrays"].
        int n = System.Numerics.BitOperations.PopCount((uint)modelFeatures);
        var array = new string[n];

        // Starts at -1 so that the first ++i writes index 0.
        var i = -1;
        if ((modelFeatures & ModelFeatures.DerivedOperators) == ModelFeatures.DerivedOperators)
        {
            array[++i] = "derived-operators";
        }
        if ((modelFeatures & ModelFeatures.NondeterministicSelection) == ModelFeatures.NondeterministicSelection)
        {
            array[++i] = "nondet-selection";
        }
        if ((modelFeatures & ModelFeatures.Arrays) == ModelFeatures.Arrays)
        {
            array[++i] = "arrays";
        }
        if ((modelFeatures & ModelFeatures.Datatypes) == ModelFeatures.Datatypes)
        {
            array[++i] = "datatypes";
        }
        if ((modelFeatures & ModelFeatures.Functions) == ModelFeatures.Functions)
        {
            array[++i] = "functions";
        }
        if ((modelFeatures & ModelFeatures.TrigonometricFunctions) == ModelFeatures.TrigonometricFunctions)
        {
            array[++i] = "trigonometric-functions";
        }
        if ((modelFeatures & ModelFeatures.HyperbolicFunctions) == ModelFeatures.HyperbolicFunctions)
        {
            array[++i] = "hyperbolic-functions";
        }
        if ((modelFeatures & ModelFeatures.NamedExpressions) == ModelFeatures.NamedExpressions)
        {
            array[++i] = "named-expressions";
        }
        if ((modelFeatures & ModelFeatures.ExitRewards) == ModelFeatures.ExitRewards)
        {
            array[++i] = "state-exit-rewards";
        }

        // Returns a new copy of the filled array through LINQ.
        return array.ToArray<string>();
    }

    /// <summary>
    /// An empty array gives None and true. A name that repeats only sets its flag again. The first
    /// unknown name returns false, with result holding the flags parsed before it.
    /// </summary>
    public static bool TryParse(string[] array, out ModelFeatures result)
    {
        result = ModelFeatures.None;

        foreach (var feature in array)
        {
            switch (feature)
            {
                case "derived-operators":
                    result |= ModelFeatures.DerivedOperators;
                    break;
                case "nondet-selection":
                    result |= ModelFeatures.NondeterministicSelection;
                    break;
                case "arrays":
                    result |= ModelFeatures.Arrays;
                    break;
                case "datatypes":
                    result |= ModelFeatures.Datatypes;
                    break;
                case "functions":
                    result |= ModelFeatures.Functions;
                    break;
                case "trigonometric-functions":
                    result |= ModelFeatures.TrigonometricFunctions;
                    break;
                case "hyperbolic-functions":
                    result |= ModelFeatures.HyperbolicFunctions;
                    break;
                case "named-expressions":
                    result |= ModelFeatures.NamedExpressions;
                    break;
                case "state-exit-rewards":
                    result |= ModelFeatures.ExitRewards;
                    break;
                // Names are matched exactly and are case-sensitive, so "Arrays" is rejected.
                default:
                    return false;
            }
        }

        return true;
    }
}
