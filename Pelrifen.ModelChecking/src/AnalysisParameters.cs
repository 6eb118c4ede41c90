using Pelrifen.Modularity;
using System.CodeDom.Compiler;
using System.ComponentModel;

namespace Pelrifen.ModelChecking
{
    /// <summary>
    /// Specifies the parameters for an analysis.
    /// </summary>
    public abstract class AnalysisParameters : ParameterObject
    {
        /// <summary>
        /// Gets or sets a value indicating whether profiling should be enabled.
        /// </summary>
        /// <value><c>true</c> if profiling should be enabled; otherwise, <c>false</c>.</value>
        [Browsable(true)]
        [Category("Configuration")]
        [DisplayName("Collect diagnostics")]
        [Description("Collect diagnostic information during model checking. May reduce performance.")]
        [DefaultValue(false)]
        public bool CollectDiagnostics { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the access to the runtime state of automata and memory should be limited to the minimum
        /// possible in order to generate correct code.
        /// </summary>
        /// <value><c>true</c> if unsafe code generation should be enabled; otherwise, <c>false</c>.</value>
        [Browsable(true)]
        [Category("Configuration")]
        [DisplayName("Unsafe")]
        [Description("Generate faster code for state-space exploration by omitting some runtime checks.")]
        [DefaultValue(false)]
        public bool GenerateUnsafeCode { get; set; }

        /// <summary>
        /// Gets or sets the integer type to which not explicitly typed integer variables are to be converted.
        /// </summary>
        /// <value>The runtime type to use for unbounded integer values.</value>
        [Browsable(true)]
        [Category("Configuration")]
        [DisplayName("Integer type")]
        [Description("The runtime type to use for unbounded integer values. Default: Int (32 bits signed).")]
        [DefaultValue(IntegerType.Int)]
        public IntegerType DefaultIntegerType { get; set; } = IntegerType.Int;

        /// <summary>
        /// Gets or sets a value indicating whether the model should be unfolded into a single automaton.
        /// </summary>
        /// <value><c>true</c> if the model should be unfolded; otherwise, <c>false</c>.</value>
        [Browsable(true)]
        [Category("Input")]
        [DisplayName("Flatten model")]
        [Description("Roll out the interleaving semantics of all concurrent behaviour.")]
        [DefaultValue(false)]
        public bool FlattenModel { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the model variables should be optimized.
        /// </summary>
        /// <value><c>true</c> if the variables should be optimized; otherwise, <c>false</c>.</value>
        [Browsable(true)]
        [Category("Input")]
        [Description("Optimise the set of variables of the model (default).")]
        [DefaultValue(true)]
        public bool OptimizeVariables { get; set; } = true;

        /// <summary>
        /// Gets or sets a value indicating whether control variables should be expanded into locations.
        /// </summary>
        /// <value><c>true</c> if control variables should be expanded into locations; otherwise, <c>false</c>.</value>
        [Browsable(true)]
        [Category("Input")]
        [Description("Try to detect variables used as location identifiers/program counters and expand them into automaton locations (default).")]
        [DefaultValue(true)]
        public bool ExpandLocationVariables { get; set; } = true;

        /// <summary>
        /// A residual probability for interval abstraction.
        /// </summary>
        [Browsable(true)]
        [Category("Stochastic timed automata")]
        [DisplayName("Residual probability")]
        [Description("The residual probability for interval abstraction of sampling assignments in STA.")]
        [DefaultValue(0.05)]
        public double ResidualProbability { get; set; } = 0.05;

        /// <summary>
        /// Gets or sets a value indicating whether deadlocks should be fixed by adding self-loops.
        /// </summary>
        [Browsable(true)]
        [Category("State space")]
        [DisplayName("Fix deadlocks")]
        [Description("Add self-loops to deadlock states.")]
        [DefaultValue(true)]
        public bool FixDeadlocks { get; set; } = true;

        /// <summary>
        /// Indicates whether partial results are to be returned in case the analysis is aborted before
        /// proper termination.
        /// </summary>
        [Browsable(true)]
        [Category("Output")]
        [DisplayName("Return partial results")]
        [Description("Return partial results when the analysis is aborted before termination.")]
        [DefaultValue(true)]
        public bool ReturnPartialResults { get; set; } = true;

        /// <summary>
        /// Reports every invalid setting through leh instead of stopping at the first one, so the
        /// user sees all problems in one pass.
        /// </summary>
        public override bool IsValid(LocationErrorHandler leh)
        {
            // The base check runs first and unconditionally, so its errors are reported even when
            // the residual probability is also out of range.
            bool baseValid = base.IsValid(leh);
            bool valid = true;
            // The allowed range is (0, 1]: zero and negative values are rejected and 1 is
            // accepted. For example, the default 0.05 passes, 0 fails and 1.5 fails.
            if (ResidualProbability <= 0d || ResidualProbability > 1d)
            {
                // The empty location string is used because the error refers to a setting, not to
                // a place in the model.
                leh(string.Empty, "The residual probability for interval abstraction of sampling assignments in STA must be in (0, 1].", Severity.Error);
                valid = false;
            }
            // The result is false if either the base check or the local check failed.
            return baseValid & valid;
        }
    }
}
