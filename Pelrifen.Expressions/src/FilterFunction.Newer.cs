using System.Diagnostics.CodeAnalysis;

namespace Pelrifen.Expressions;

/// <summary>
/// Member names follow the filter function names.
/// </summary>
[SuppressMessage("ReSharper", "InconsistentNaming", Justification = "Correct names of filter functions.")]
public enum FilterFunction {
    Min,
    Max,
    Sum,
    Avg,
    Count,
    ForAll,
    Exists,
    ArgMin,
    ArgMax,
    Values,
}
