/*
 * Defines a named symbol that carries a synchronization mode, converts each mode to a lowercase
 * keyword, and provides a shared silent label named "tau" whose mode is None.
 */
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Language
{
    using System;

    public class PelrifenEdgeLabel : Symbol
    {
        private readonly SyncMode syncMode;

        public PelrifenEdgeLabel(string name, SyncMode syncMode, ILocation location) :
            base(name, location)
        {
            this.syncMode = syncMode;
        }

        public SyncMode SyncMode { get { return syncMode; } }

        public static string SyncModeToString(SyncMode syncMode)
        {
            switch (syncMode)
            {
                case SyncMode.Binary:
                    return "binary";
                case SyncMode.Broadcast:
                    return "broadcast";
                case SyncMode.PelrifenImpatient:
                    return "impatient";
                case SyncMode.PelrifenPatient:
                    return "patient";
                case SyncMode.None:
                    return "no";
                default:
                    // Any SyncMode value outside the five listed cases throws instead of producing
                    // a keyword.
                    throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// The silent label has no location, and other code can recognise it by reference identity.
        /// </summary>
        public static readonly PelrifenEdgeLabel Silent = new PelrifenEdgeLabel("tau", SyncMode.None, null);
    }
}
