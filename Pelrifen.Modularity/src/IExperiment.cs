using System;
using System.Collections.Generic;

namespace Pelrifen.Modularity
{
    /// <summary>
    /// Identifies a concrete experiment carried out by an <see cref="IAnalysisEngine"/>, described by the value assigned to each <see cref="IExperimentParameter"/>.
    /// </summary>
    public interface IExperiment
    {
        /// <summary>
        /// Gets the value of the <see cref="IExperimentParameter"/> with the specified name.
        /// </summary>
        /// <param name="parameterName">The specified parameter name.</param>
        TypedValue this[string parameterName] { get; }

        /// <summary>
        /// Gets an enumeration of all the parameter names.
        /// </summary>
        IEnumerable<string> Parameters { get; }

        /// <summary>
        /// Gets the number of parameter in this <see cref="IExperiment"/>.
        /// </summary>
        int Count { get; }

        /// <summary>
        /// Gets all the values, separated by a comma.
        /// </summary>
        /// <remarks>
        /// Each value is formatted using the <see cref="IFormatProvider"/> returned by the corresponding <see cref="IExperimentParameter"/>.
        /// </remarks>
        string ToString();

        /// <summary>
        /// Gets all the values, formatted using the specified <paramref name="provider"/>.
        /// </summary>
        /// <param name="provider">The <see cref="IFormatProvider"/> to use.</param>
        /// <remarks>
        /// Each value is formatted using the <paramref name="provider"/>.
        /// </remarks>
        string ToString(IFormatProvider provider);
    }
}
