/*
 * Bit-flag set of analysis phases, each holding its own bit so they combine freely.
 */
using System;

namespace Pelrifen.ModelChecking;

[Flags]
public enum StopAnalysisPhases : byte
{
    None = 0x00,
    Exploration = 0x01,
    /// <summary>
    /// For example, Exploration | Precomputations equals 0x03.
    /// </summary>
    Precomputations = 0x02,
    MaximalEndComponents = 0x04,
    EssentialStates = 0x08,
    StronglyConnectedComponents = 0x10
}
