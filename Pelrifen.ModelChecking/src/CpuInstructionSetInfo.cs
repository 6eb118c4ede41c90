/*
 * Internal codes for CPU vendor, native call outcome and instruction-set support levels.
 */
using System;

namespace Pelrifen.ModelChecking;

internal enum CpuVendor
{
    Other = 0,
    Intel = 1,
    AMD = 2
}

internal enum NativeResult
{
    Finished = 0,
    Cancelled = 1,
    Error = 2
}

[Flags]
internal enum NativeSupport
{
    None = 0,
    Basic = 1,
    /// <summary>
    /// Combines with Basic as a bit flag, so Basic | AVX512 equals 3.
    /// </summary>
    AVX512 = 2
}
