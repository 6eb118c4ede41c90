namespace Pelrifen.Modularity
{
    /// <summary>
    /// Represents an experiment parameter; these are declared individually, as opposed to the set of <see cref="IParameterObject"/>.
    /// </summary>
    public interface IExperimentParameter
    {
        /// <summary>
        /// Gets the name of this <see cref="IExperimentParameter"/>; this is displayed for the user.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Gets the type of values accepted by this <see cref="IExperimentParameter"/>.
        /// </summary>
        ITypeInfo Type { get; }

        /// <summary>
        /// The default value for this experiment parameter.
        /// </summary>
        /// <remarks>
        /// The type of this value must match the <see cref="Type"/>'s <see cref="ITypeInfo.Type"/> property.
        /// </remarks>
        object DefaultValue { get; }

        /// <summary>
        /// If <see langword="true"/>, each <see cref="IModelConversion"/> and <see cref="IAnalysisEngine"/> experiment may set any value for this <see cref="Type"/>, including the <see cref="TypedValue"/> that satisfies <c>(value == null) &amp;&amp; (type == null)</c>.
        /// </summary>
        /// <remarks>
        /// If an <see cref="IModelConversion"/> or <see cref="IAnalysisEngine"/> should yield an <see cref="IModel"/> or <see cref="AnalysisDataSet"/> containing an experiment whose <see cref="TypedValue"/> do not satisfy the respective <see cref="TypedValue"/>'s <see cref="TypedValue.Value"/> and <see cref="TypedValue.Type"/>, this will cause an error.
        /// </remarks>
        bool IsOptional { get; }
    }
}
