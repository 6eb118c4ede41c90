/*
 * Singleton value for the CTMDP option: Name gives the display form CTMDP, and ToString gives
 * ctmdp, the exact spelling this type's TryParse accepts.
 */
namespace Pelrifen.Language
{
    public sealed class PelrifenCtmdpOption : PelrifenOption
    {
        public static readonly PelrifenOption Instance = new PelrifenCtmdpOption();

        private PelrifenCtmdpOption()
        {
        }

        public override string Name { get { return "CTMDP"; } }

        public override string ToString()
        {
            return "ctmdp";
        }

        /// <summary>
        /// Only an exact, case-sensitive match returns Instance; anything else, null included, sets
        /// option to null and returns false.
        /// </summary>
        public static bool TryParse(string value, out PelrifenOption option)
        {
            if (value == "ctmdp")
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
            return -226071267;
        }

        /// <summary>
        /// Every PelrifenCtmdpOption counts as equal and all share one constant hash, consistent
        /// since the constructor is private and runs only for Instance.
        /// </summary>
        public override bool Equals(object obj)
        {
            return (obj as PelrifenCtmdpOption) != null;
        }
    }
}
