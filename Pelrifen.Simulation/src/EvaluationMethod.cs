/*
 * Statistical evaluation methods that can be chosen per property; Auto is member 0, so the enum's
 * default value is the automatic choice its description calls the default.
 */
using System.ComponentModel;

namespace Pelrifen.Simulation {
    public enum EvaluationMethod : byte {
        [Description("Select the most appropriate method for each property (default)")]
        Auto,
        [Description("New adaptive sampling method by Chen and Xu")]
        Adaptive,
        [Description("Okamoto bound")]
        Okamoto,
        [Description("Confidence intervals")]
        CI,
        [Description("Sequential probability ratio test")]
        SPRT,
    }
}
