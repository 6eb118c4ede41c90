/*
 * Byte tags for four kinds of batch result; RunBatchResult is zero, the default value.
 */
using Pelrifen.Exploration;
using MathNet.Numerics.LinearAlgebra.Double;

namespace Pelrifen.Simulation {
    internal enum BatchResultType : byte {
        RunBatchResult,
        ImportanceBoundsBatchResult,
        ImportanceLevelsBatchResult,
        LevelUpProbabilitiesBatchResult
    }
}
