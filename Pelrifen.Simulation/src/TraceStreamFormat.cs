/*
 * TraceStreamObserver.Create gives CSVInvariant the invariant culture and every other value the
 * current culture.
 */
using System.ComponentModel;

namespace Pelrifen.Simulation {
    public enum TraceStreamFormat {
        [Description("Comma-separated values (using regional format settings)")]
        CSV,
        [Description("Comma-separated values (using US-English formatting)")]
        CSVInvariant,
    }
}
