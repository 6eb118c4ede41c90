/*
 * Singleton value for the CTMC option: Name gives the display form CTMC, and ToString gives ctmc,
 * the exact spelling TryParse turns back into Instance.
 */
namespace Pelrifen.Language
{
    public sealed class PelrifenCtmcOption : PelrifenOption
    {
        public static readonly PelrifenOption Instance = new PelrifenCtmcOption();

        private PelrifenCtmcOption()
        {
        }

        public override string Name { get { return "CTMC"; } }

        public override string ToString()
        {
            return "ctmc";
        }

        /// <summary>
        /// Only an exact, case-sensitive match succeeds; any other input, null included, yields a
        /// null option and false.
        /// </summary>
        public static bool TryParse(string value, out PelrifenOption option)
        {
            if (value == "ctmc")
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
            return 372560963;
        }

        /// <summary>
        /// Equality is by type and the hash is a constant, which agree because the private
        /// constructor is only called for Instance.
        /// </summary>
        public override bool Equals(object obj)
        {
            return (obj as PelrifenCtmcOption) != null;
        }
    }
}
