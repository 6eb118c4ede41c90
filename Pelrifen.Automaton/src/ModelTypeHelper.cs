/*
 * Maps each ModelType to a timed or untimed class and converts model types to and from their
 * lower-case JANI names. ToString and TryParse use the same twelve names, so a parsed name
 * converts back to the same string.
 */
using System;

namespace Pelrifen.Automaton;

public static class ModelTypeHelper
{
    /// <summary>
    /// LTS, DTMC and MDP have no time, and the other nine listed types are timed; any other value,
    /// Invalid included, throws InvalidOperationException.
    /// </summary>
    public static bool IsTimed(this ModelType modelType)
    {
        return modelType switch
        {
            ModelType.LTS or ModelType.DTMC or ModelType.MDP => false,
            ModelType.CTMC or ModelType.CTMDP or ModelType.MA or ModelType.TA or ModelType.PTA or ModelType.STA or ModelType.HA or ModelType.PHA or ModelType.SHA => true,
            _ => throw new InvalidOperationException(),
        };
    }

    /// <summary>
    /// This is a plain static method and not an extension, so it is called as
    /// ModelTypeHelper.ToString(type); any value outside the twelve listed throws.
    /// </summary>
    public static string ToString(ModelType modelType)
    {
        return modelType switch
        {
            ModelType.LTS => "lts",
            ModelType.DTMC => "dtmc",
            ModelType.CTMC => "ctmc",
            ModelType.MDP => "mdp",
            ModelType.CTMDP => "ctmdp",
            ModelType.MA => "ma",
            ModelType.TA => "ta",
            ModelType.PTA => "pta",
            ModelType.STA => "sta",
            ModelType.HA => "ha",
            ModelType.PHA => "pha",
            ModelType.SHA => "sha",
            _ => throw new InvalidOperationException(),
        };
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so "DTMC" fails; on failure result is set to
    /// ModelType.Invalid, which IsTimed and ToString reject.
    /// </summary>
    public static bool TryParse(string str, out ModelType result)
    {
        switch (str)
        {
            case "lts":
                result = ModelType.LTS;
                return true;
            case "dtmc":
                result = ModelType.DTMC;
                return true;
            case "ctmc":
                result = ModelType.CTMC;
                return true;
            case "mdp":
                result = ModelType.MDP;
                return true;
            case "ctmdp":
                result = ModelType.CTMDP;
                return true;
            case "ma":
                result = ModelType.MA;
                return true;
            case "ta":
                result = ModelType.TA;
                return true;
            case "pta":
                result = ModelType.PTA;
                return true;
            case "sta":
                result = ModelType.STA;
                return true;
            case "ha":
                result = ModelType.HA;
                return true;
            case "pha":
                result = ModelType.PHA;
                return true;
            case "sha":
                result = ModelType.SHA;
                return true;
            default:
                result = ModelType.Invalid;
                return false;
        }
    }
}
