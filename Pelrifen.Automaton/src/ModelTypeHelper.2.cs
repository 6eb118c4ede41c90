/*
 * Classifies ModelType values as timed or untimed and maps them to and from their lowercase short
 * names; ToString and TryParse are inverses over the twelve named types.
 */
using System;

namespace Pelrifen.Automaton
{
  public static class ModelTypeHelper
  {
    /// <summary>
    /// Extension method: LTS, DTMC and MDP are untimed and the nine other named types are timed,
    /// while any other value, Invalid included, throws InvalidOperationException.
    /// </summary>
    public static bool IsTimed(this ModelType modelType)
    {
      switch (modelType) {
        case ModelType.LTS:
        case ModelType.DTMC:
        case ModelType.MDP:
          return false;
        case ModelType.CTMC:
        case ModelType.CTMDP:
        case ModelType.MA:
        case ModelType.TA:
        case ModelType.PTA:
        case ModelType.STA:
        case ModelType.HA:
        case ModelType.PHA:
        case ModelType.SHA:
          return true;
        default:
          throw new InvalidOperationException();
      }
    }

    /// <summary>
    /// A static method that takes the value, not an override or an extension, so it is called as
    /// ModelTypeHelper.ToString(type); unnamed values throw, as in IsTimed.
    /// </summary>
    public static string ToString(ModelType modelType)
    {
      switch (modelType) {
        case ModelType.LTS:
          return "lts";
        case ModelType.DTMC:
          return "dtmc";
        case ModelType.CTMC:
          return "ctmc";
        case ModelType.MDP:
          return "mdp";
        case ModelType.CTMDP:
          return "ctmdp";
        case ModelType.MA:
          return "ma";
        case ModelType.TA:
          return "ta";
        case ModelType.PTA:
          return "pta";
        case ModelType.STA:
          return "sta";
        case ModelType.HA:
          return "ha";
        case ModelType.PHA:
          return "pha";
        case ModelType.SHA:
          return "sha";
        default:
          throw new InvalidOperationException();
      }
    }

    /// <summary>
    /// Match is exact and case-sensitive: "MDP" fails, setting result to ModelType.Invalid and
    /// returning false; each break leaves the switch for the shared return true.
    /// </summary>
    public static bool TryParse(string str, out ModelType result)
    {
      switch (str) {
        case "lts":
          result = ModelType.LTS;
          break;
        case "dtmc":
          result = ModelType.DTMC;
          break;
        case "ctmc":
          result = ModelType.CTMC;
          break;
        case "mdp":
          result = ModelType.MDP;
          break;
        case "ctmdp":
          result = ModelType.CTMDP;
          break;
        case "ma":
          result = ModelType.MA;
          break;
        case "ta":
          result = ModelType.TA;
          break;
        case "pta":
          result = ModelType.PTA;
          break;
        case "sta":
          result = ModelType.STA;
          break;
        case "ha":
          result = ModelType.HA;
          break;
        case "pha":
          result = ModelType.PHA;
          break;
        case "sha":
          result = ModelType.SHA;
          break;
        default:
          result = ModelType.Invalid;
          return false;
      }
      return true;
    }
  }
}
