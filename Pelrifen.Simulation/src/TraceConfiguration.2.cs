using System;
using System.IO;

using Pelrifen.Modularity;
using Pelrifen.Expressions;
using Pelrifen.Exploration;
using Pelrifen.Exploration.Compiled;

namespace Pelrifen.Simulation {
    // trace output settings including variable and transition filtering behaviour
    internal sealed class TraceConfiguration {
        // see SimSettings.TraceStream.
        public Stream TraceStream;
        // see SimSettings.TraceStreamFileName.
        public string TraceStreamFileName;
        // see SimSettings.TraceStreamFormat.
        public TraceStreamFormat TraceStreamFormat;
        // transition names to include/skip in simulation traces.
        public Func<string, bool> TraceTransitionFilter;
        // filter to decide which variables to restrict the simulation trace output to.
        public Func<string, bool> TraceVariableFilter;
        // whether to include the initial state in the trace output. see SimSettings.TraceIncludeInitialState.
        public bool TraceIncludeInitialState;
        // see SimSettings.TraceIncludeTraceEnd.
        public bool TraceIncludeTraceEnd;

    }
}
