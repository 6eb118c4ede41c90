/*
 * Packs a state index into the low 63 bits of a ulong, and uses the top bit to flag the state as
 * the start of a strongly connected component.
 */
using System.Globalization;

namespace Pelrifen.ModelChecking
{
    public struct SccStateEntry
    {
        const ulong SccStartBit = 0x8000000000000000;
        ulong entry;

        public SccStateEntry(long stateIndex)
        {
            entry = (ulong)stateIndex;
        }

        public long StateIndex => (long)entry & long.MaxValue;
        public bool IsSccStart => (entry & SccStartBit) != 0;

        public void MakeSccStart()
        {
            entry |= SccStartBit;
        }

        public override string ToString()
        {
            // Start entries are printed with "[ " before them, and with " ] " before that unless
            // the index is 0.
            return (IsSccStart ? (StateIndex == 0 ? string.Empty : " ] ") + "[ " : string.Empty) + StateIndex.ToString(CultureInfo.InvariantCulture);
        }
    }
}
