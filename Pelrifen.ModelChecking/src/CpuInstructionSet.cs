using System.ComponentModel;

namespace Pelrifen.ModelChecking;

/// <summary>
/// Byte-sized so that it can be passed compactly to native code; the member order fixes the
/// underlying values 0, 1 and 2.
/// </summary>
public enum FpPrecision : byte
{
    /// <summary>
    /// 64-bit double precision.
    /// </summary>
    [Description("64-bit double precision.")]
    Double,

    /// <summary>
    /// 80-bit extended precision (only with the x87 instruction set).
    /// </summary>
    [Description("80-bit extended precision (only with the x87 instruction set).")]
    Extended,

    /// <summary>
    /// 32-bit single precision.
    /// </summary>
    [Description("32-bit single precision.")]
    Single
}

/// <summary>
/// Safe rounding picks the rounding direction for each operation so that computed bounds err on the
/// conservative side.
/// </summary>
public enum FpRounding : byte
{
    /// <summary>
    /// Round to nearest, ties to even (default).
    /// </summary>
    [Description("Round to nearest, ties to even (default).")]
    Default,

    /// <summary>
    /// Round to safe results depending on the operation and its context.
    /// </summary>
    [Description("Round to safe results depending on the operation and its context.")]
    Safe
}

/// <summary>
/// Values are fixed by declaration order; X87 is required for Extended precision.
/// </summary>
public enum Fpu : byte
{
    /// <summary>
    /// Leave the choice to the compiler/JIT (default).
    /// </summary>
    [Description("Leave the choice to the compiler/JIT (default).")]
    Default,

    /// <summary>
    /// Use the x87 floating-point instructions.
    /// </summary>
    [Description("Use the x87 floating-point instructions.")]
    X87,

    /// <summary>
    /// Use SSE floating-point instructions.
    /// </summary>
    [Description("Use SSE floating-point instructions.")]
    SSE,

    /// <summary>
    /// Use AVX-512 floating-point instructions. Requires a CPU supporting the AVX-512 F and DQ instruction sets.
    /// </summary>
    [Description("Use AVX-512 floating-point instructions. Requires a CPU supporting the AVX-512 F and DQ instruction sets.")]
    AVX512
}
