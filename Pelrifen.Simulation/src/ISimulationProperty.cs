/*
 * Defines property kinds as combinable flags and the contract each simulated property type
 * fulfils: an identifying Guid, a compatibility check, binary round-tripping of its data and
 * settings objects, its target set expression, and a factory for per-run evaluators. Data and
 * settings are untyped objects, so each implementation's Serialize and Deserialize methods must be
 * exact inverses for its own object types.
 */
using Pelrifen.Expressions;
using Pelrifen.Exploration;
using Pelrifen.Modularity;
using Pelrifen.Serialization;
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;

namespace Pelrifen.Simulation {
    [Flags]
    internal enum SimulationPropertyKinds {
        Quantitative = 0x0001,
        Qualitative = 0x0002,
        Probability = 0x0004,
        ExpectedValue = 0x0008,
        LongRunAverage = 0x0010,
        NeedsStepAwareScheduler = 0x0020,
        NeedsTimeAwareScheduler = 0x0040,
        NeedsJumpRewardAwareScheduler = 0x0080,
        NeedsRateRewardAwareScheduler = 0x0100,
        /// <summary>
        /// Equals 0x1E0 (0x20 | 0x40 | 0x80 | 0x100), so a nonzero AND with this value means at
        /// least one scheduler-awareness flag is set.
        /// </summary>
        NeedsComplexScheduler = NeedsStepAwareScheduler | NeedsTimeAwareScheduler | NeedsJumpRewardAwareScheduler | NeedsRateRewardAwareScheduler
    }

    internal interface ISimulationProperty {
        Guid Id { get; }

        SimulationPropertyInfo IsCompatible(Property property, ComponentErrorHandler ceh);
        
        void SerializeData(BinaryWriter writer, object data);

        object DeserializeData(BinaryReader reader);

        void SerializeSettings(BinaryWriter writer, object settingsObj);

        object DeserializeSettings(BinaryReader reader);

        Expression GetTargetSetExpression(object data);

        PropertyRunEvaluator<T> CreateRunEvaluator<T>(Network<T> network, object settingsObj, int[] stateExpressionRefs, int[] jumpExpressionRefs, object data, Learner<T> learner) where T : struct, IState<T>;
    }
}
