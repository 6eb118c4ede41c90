/*
 * Maps two state hash codes and a seed to a pseudo-random index through a fixed series of
 * multiplies, shifts and XORs. It also renders an equivalent scheduler as source text. That text
 * holds a Schedule function, one region per network component, the network's hash implementations
 * and a copy of the mixing function, so the exported scheduler repeats the same steps outside the
 * program.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text;
using Pelrifen.Exploration;

namespace Pelrifen.Schedulers
{
    public static partial class LightweightSchedulers
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int DeterministicRandom(int x, int y, long seed, int modulo)
        {
            unchecked
            {
                // Multiplication binds tighter than XOR, so x is scaled before the XOR. The first
                // round's result then feeds the second round together with y and the seed.
                ulong r = 0xAA55596Bul * (uint) x ^ 0x1EF57D8A7B344E7Bul;
                r ^= r >> 29;
                r += r << 16;
                r ^= r >> 21;
                r += r >> 32;
                r = (0xAA55596Bul * ((uint) y ^ (uint) r)) ^ (0xD9EA571C8AF880B6ul + (ulong) seed);
                r ^= r >> 29;
                r += r << 16;
                r ^= r >> 21;
                // Masking with int.MaxValue clears the sign bit, so the value is non-negative and
                // % modulo lands in 0 to modulo-1. For this to hold, modulo must be positive.
                return ((int) (r + (r >> 32)) & int.MaxValue) % modulo;
            }
        }

        public static string GetSchedulerImplementation<T>(Network<T> network)
            where T : struct, IState<T>
        {
            StringBuilder w = new StringBuilder();
            w.AppendLine("int Schedule(T state, int scheduler, int transitionCount)");
            w.AppendLine("{");
            w.AppendLine(
                "\treturn DeterministicRandom(GetHashCode(state), GetAlternativeHashCode(state), scheduler) % transitionCount;");
            w.AppendLine("}");
            w.AppendLine();

            // An initial state is drawn with a fresh Random and copied into nextState. Both are
            // handed by reference to AppendLocationInformation for each component.
            Random random = new Random();
            network.GetInitialState(random, out T state);

            state.CopyTo(out T nextState);
            for (int index = 0; index < network.Components.Length; ++index)
            {
                Component<T> component = network.Components[index];
                w.AppendLine($"#region {component.Name}");
                w.AppendLine();

                AppendLocationInformation(network, component, w, ref state, ref nextState);

                w.AppendLine("#endregion");
                w.AppendLine();
            }

            w.AppendLine(Network<T>.StateHashImplementation);
            w.AppendLine(Network<T>.StateAlternativeHashImplementation);

            // The emitted function performs the same steps but stops before the modulo. The
            // emitted Schedule applies that modulo with transitionCount.
            w.AppendLine("int DeterministicRandom(int x, int y, long seed)");
            w.AppendLine("{");
            w.AppendLine("\tunchecked");
            w.AppendLine("\t{");
            w.AppendLine("\t\tulong r = (2857720171ul * (uint)x) ^ 0x1EF57D8A7B344E7Bul;");
            w.AppendLine("\t\tr ^= r >> 29;");
            w.AppendLine("\t\tr += r << 16;");
            w.AppendLine("\t\tr ^= r >> 21;");
            w.AppendLine("\t\tr += r >> 32;");
            w.AppendLine("\t\tr = (2857720171ul * ((uint)y ^ (uint)r)) ^ (0xD9EA571C8AF880B6ul + (ulong)seed);");
            w.AppendLine("\t\tr ^= r >> 29;");
            w.AppendLine("\t\tr += r << 16;");
            w.AppendLine("\t\tr ^= r >> 21;");
            w.AppendLine("\t\treturn ((int)(r + (r >> 32)) & 0x7FFFFFFF);");
            w.AppendLine("\t}");
            w.AppendLine("}");
            return w.ToString();
        }
    }
}
