using System.ComponentModel;
using Pelrifen.Modularity;

namespace Pelrifen.Planning
{
    /// <summary>
    /// Base for planning analysis settings; every property carries a default that matches its
    /// DefaultValue attribute, so designers that reset to defaults see the same values as a fresh
    /// instance.
    /// </summary>
    public abstract class AnalysisParameters : ParameterObject
    {
        /// <summary>Collect diagnostic information during model checking.</summary>
        [Browsable(true)]
        [Category("Configuration")]
        [DisplayName("Collect diagnostics")]
        [Description("Collect diagnostic information during model checking. May reduce performance.")]
        [DefaultValue(false)]
        public bool CollectDiagnostics { get; set; } = false;

        /// <summary>Generate code that is faster, but without proper handling of runtime issues.</summary>
        [Browsable(true)]
        [Category("Configuration")]
        [DisplayName("Unsafe")]
        [Description("Generate faster code for state-space exploration by omitting some runtime checks.")]
        [DefaultValue(false)]
        public bool GenerateUnsafeCode { get; set; } = false;

        /// <inheritdoc />
        public override bool IsValid(LocationErrorHandler leh) { return base.IsValid(leh); }

        /// <summary>The default integer type</summary>
        [Browsable(true)]
        [Category("Configuration")]
        [DisplayName("Integer type")]
        [Description("The runtime type to use for unbounded integer values. Default: Int (32 bits signed).")]
        [DefaultValue(IntegerType.Int)]
        public IntegerType DefaultIntegerType { get; set; } = IntegerType.Int;

        // input

        /// <summary>Optimise the set of variables.</summary>
        [Browsable(true)]
        [Category("Input")]
        [Description("Optimise the set of variables of the model (default).")]
        [DefaultValue(true)]
        public bool OptimizeVariables { get; set; } = true;

        /// <summary>Expands location variables and location update assignments.</summary>
        [Browsable(true)]
        [Category("Input")]
        [Description("Try to detect variables used as location identifiers/program counters and expand them into automaton locations (default).")]
        [DefaultValue(true)]
        public bool ExpandLocationVariables { get; set; } = true;

        // state space

        /// <summary>Fix deadlocks by adding self loops.</summary>
        [Browsable(true)]
        [Category("State space")]
        [DisplayName("Fix deadlocks")]
        [Description("Add self-loops to deadlock states.")]
        [DefaultValue(true)]
        public bool FixDeadlocks { get; set; } = true;

        // output

        /// <summary>Return partial results in case the analysis had to be stopped before it has finished.</summary>
        [Browsable(true)]
        [Category("Output")]
        [DisplayName("Return partial results")]
        [Description("Return partial results when the analysis is aborted before termination.")]
        [DefaultValue(true)]
        public bool ReturnPartialResults { get; set; } = true;
    }
}
