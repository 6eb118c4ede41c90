using System.ComponentModel;

namespace Pelrifen.Modularity
{
    /// <summary>
    /// Represents currently available output formats to standard output.
    /// </summary>
    public enum AnalysisDataFormat
    {
        /// <summary>
        /// The same textual format as written to standard output (default).
        /// </summary>
        [Description("The same textual format as written to standard output (default).")]
        Text,

        /// <summary>
        /// The JSON-based format used for the Quantitative Verification Benchmark Set.
        /// </summary>
        [Description("The JSON-based format used for the Quantitative Verification Benchmark Set.")]
        Json,

        /// <summary>
        /// One property and the corresponding result per line.
        /// </summary>
        [Description("One property and the corresponding result per line.")]
        Minimal
    }
}
