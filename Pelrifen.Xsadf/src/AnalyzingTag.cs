/*
 * Bit flags for selecting what to analyze; members can be combined, and None sets no bit.
 */
using System;

namespace Pelrifen.Xsadf
{
    [Flags]
    public enum AnalyzingTag : byte
    {
        None = 0x00,
        EnergyConsumption = 0x01,
        ScenarioCompletion = 0x02,
        ChannelOccupancy = 0x04,
        SubscenarioCompletion = 0x08,
    }
}
