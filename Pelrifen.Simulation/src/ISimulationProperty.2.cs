using System.IO;
using Pelrifen.Expressions;
using Pelrifen.Exploration;
using System;
using Pelrifen.Modularity;

namespace Pelrifen.Simulation
{
    /// <summary>
    /// Flag values are powers of two so kinds can be combined, e.g. Quantitative | Probability is
    /// 5.
    /// </summary>
    [Flags]
    internal enum SimulationPropertyKinds
    {
        Quantitative = 1,
        Qualitative = 2,
        Probability = 4,
        ExpectedValue = 8,
        LongRunAverage = 16
    }

    internal interface ISimulationProperty
    {
        /// <summary>
        /// Identifies the property type, so serialized data and settings can be given back to the
        /// matching implementation.
        /// </summary>
        Guid Id { get; }
        
        /// <summary>
        /// Returns true if this type of property can simulate the given property.
        /// </summary>
        SimulationPropertyInfo IsCompatible(Property property, ComponentErrorHandler ceh);

        /// <summary>
        /// Serializes a data object of this type.
        /// </summary>
        void SerializeData(BinaryWriter writer, object data);
        /// <summary>
        /// Creates an instance of a data object of this type.
        /// </summary>
        /// <param name="reader">The BinaryReader from which data is read.</param>
        /// <returns>A data instance of this type.</returns>
        object DeserializeData(BinaryReader reader);

        /// <summary>
        /// DeserializeSettings must read exactly what SerializeSettings wrote, in the same order.
        /// </summary>
        void SerializeSettings(BinaryWriter writer, object settingsObj);
        object DeserializeSettings(BinaryReader reader);
        
        /// <summary>
        /// Constructs an expression that evaluates to a state set,
        /// given a data object of this type.
        /// </summary>
        Expression GetTargetSetExpression(object data);

        /// <summary>
        /// Constructs a run evaluator instance from the given data.
        /// </summary>
        /// <param name="network">Network on which to evaluate the run evaluator instance.</param>
        /// <param name="stateExpressionRefs">References for the state expressions.</param>
        /// <param name="jumpExpressionRefs">References for the jump expressions.</param>
        /// <param name="data">Data describing which type of run evaluator to create.</param>
        /// <returns>The new run evaluator.</returns>
        PropertyRunEvaluator<T> CreateRunEvaluator<T>(Network<T> network, object settingsObj, int[] stateExpressionRefs, int[] jumpExpressionRefs, object data)
            where T : struct, IState<T>;
    }
}
