/*
 * Defines the user-facing settings shared by model-checking analyses, annotated with
 * System.ComponentModel attributes for display and grouping in a property editor, plus a range
 * check. DefaultValue attributes only describe the defaults; the starting values come from the
 * property initialisers, which match them. CollectDiagnostics, GenerateUnsafeCode and FlattenModel
 * start at false as the bool default.
 */
using System.ComponentModel;

namespace Pelrifen.ModelChecking
{
  public abstract class AnalysisParameters : Modularity.ParameterObject
  {
    [Browsable(true)]
    [Category("Configuration")]
    [DisplayName("Collect diagnostics")]
    [Description("Collect diagnostic information during model checking. May reduce performance.")]
    [DefaultValue(false)]
    public bool CollectDiagnostics { get; set; }
    [Browsable(true)]
    [Category("Configuration")]
    [DisplayName("Integer type")]
    [Description("The runtime type to use for unbounded integer values. Default: Int (32 bits signed).")]
    [DefaultValue(IntegerType.Int)]
    public IntegerType DefaultIntegerType { get; set; } = IntegerType.Int;
    [Browsable(true)]
    [Category("Configuration")]
    [DisplayName("Unsafe")]
    [Description("Generate faster code for state-space exploration by omitting some runtime checks.")]
    [DefaultValue(false)]
    public bool GenerateUnsafeCode { get; set; }

    /// <summary>
    /// Read when AnalysisEngine builds its conversion graph: OptimizeVariables is passed to the
    /// variable optimization step, while ExpandLocationVariables and FlattenModel decide whether
    /// their steps are in the sequence.
    /// </summary>
    [Browsable(true)]
    [Category("Input")]
    [Description("Optimise the set of variables of the model (default).")]
    [DefaultValue(true)]
    public bool OptimizeVariables { get; set; } = true;
    [Browsable(true)]
    [Category("Input")]
    [Description("Try to detect variables used as location identifiers/program counters and expand them into automaton locations (default).")]
    [DefaultValue(true)]
    public bool ExpandLocationVariables { get; set; } = true;
    [Browsable(true)]
    [Category("Input")]
    [DisplayName("Flatten model")]
    [Description("Roll out the interleaving semantics of all concurrent behaviour.")]
    [DefaultValue(false)]
    public bool FlattenModel { get; set; }

    /// <summary>
    /// Passed to interval abstraction only for STA models; IsValid limits it to (0, 1].
    /// </summary>
    [Browsable(true)]
    [Category("Stochastic timed automata")]
    [DisplayName("Residual probability")]
    [Description("The residual probability for interval abstraction of sampling assignments in STA.")]
    [DefaultValue(0.05)]
    public double ResidualProbability { get; set; } = 0.05;

    [Browsable(true)]
    [Category("State space")]
    [DisplayName("Fix deadlocks")]
    [Description("Add self-loops to deadlock states.")]
    [DefaultValue(true)]
    public bool FixDeadlocks { get; set; } = true;
    
    [Browsable(true)]
    [Category("Output")]
    [DisplayName("Return partial results")]
    [Description("Return partial results when the analysis is aborted before termination.")]
    [DefaultValue(true)]
    public bool ReturnPartialResults { get; set; } = true;

    /// <summary>
    /// Base validation runs first and its result is kept separately, so its messages are still
    /// reported when the residual probability is also out of range. The check accepts 1 and the
    /// default 0.05 but rejects 0, negatives and values above 1 such as 1.5.
    /// </summary>
    public override bool IsValid(Modularity.LocationErrorHandler leh)
    {
      bool superIsValid = base.IsValid(leh);
      bool alphaValid = true;
      if (ResidualProbability <= 0d || ResidualProbability > 1d)
      {
        leh(string.Empty, "The residual probability for interval abstraction of sampling assignments in STA must be in (0, 1].", Modularity.Severity.Error);
        alphaValid = false;
      }
      return superIsValid && alphaValid;
    }
  }
}
