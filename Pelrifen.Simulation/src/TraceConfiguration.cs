/*
 * A mutable set of tracing options: target stream or file name, format, transition and variable
 * name filters, and inclusion flags.
 */
using System;
using System.IO;

namespace Pelrifen.Simulation
{
    sealed class TraceConfiguration
    {
        public bool TraceIntermediateDelays;

        public Stream TraceStream;
        public string TraceStreamFileName;
        public TraceStreamFormat TraceStreamFormat;
        public Func<string, bool> TraceTransitionFilter;
        public Func<string, bool> TraceVariableFilter;

        public bool TraceIncludeInitialState;
        public bool TraceIncludeTraceEnd;
    }
}
