namespace Pelrifen.Language
{
    public abstract class PelrifenOption
    {
        public abstract string Name { get; }

        public static bool TryParse(string value, out PelrifenOption option)
        {
            // Only CTMC and DTMC are tried here, so "ctmdp" is not recognised by this method and
            // yields false.
            if (PelrifenCtmcOption.TryParse(value, out option))
                return true;
            if (PelrifenDtmcOption.TryParse(value, out option))
                return true;
            option = null;
            return false;
        }
    }
}
