using System.ComponentModel;

namespace Pelrifen.Simulation
{
    /// <summary>
    /// Specifies the internal format of results and traces.
    /// </summary>
    public enum TraceStreamFormat
    {
        /// <summary>
        /// Comma separated results/values using the regional format settings
        /// </summary>
        [Description(@"Comma-separated values (using regional format settings)")]
        CSV = 0,
        
        /// <summary>
        /// Comma separated results/values using US-English formatting
        /// </summary>
        [Description(@"Comma-separated values (using US-English formatting)")]
        CSVInvariant = 1
    }
}
