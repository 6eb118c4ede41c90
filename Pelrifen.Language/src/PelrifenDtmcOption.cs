/*
 * Singleton value for the DTMC option, with display Name DTMC and source spelling dtmc from
 * ToString, the string TryParse maps back to Instance.
 */
namespace Pelrifen.Language
{
    public sealed class PelrifenDtmcOption : PelrifenOption
    {
        public static readonly PelrifenOption Instance = new PelrifenDtmcOption();

        private PelrifenDtmcOption()
        {
        }

        public override string Name { get { return "DTMC"; } }

        public override string ToString()
        {
            return "dtmc";
        }

        /// <summary>
        /// Exact, case-sensitive comparison; on a mismatch or null, option becomes null and the
        /// result is false.
        /// </summary>
        public static bool TryParse(string value, out PelrifenOption option)
        {
            if (value == "dtmc")
            {
                option = Instance;
                return true;
            }
            else
            {
                option = null;
                return false;
            }
        }

        public override int GetHashCode()
        {
            return 806027275;
        }

        /// <summary>
        /// All instances compare equal and share a fixed hash, which holds together because the
        /// private constructor is used only for Instance.
        /// </summary>
        public override bool Equals(object obj)
        {
            return (obj as PelrifenDtmcOption) != null;
        }
    }
}
