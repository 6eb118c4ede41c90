namespace Pelrifen.StateSpace
{
    internal static class ArrayExtensions
    {
        /// <summary>
        /// Returns an array of the given length holding the leading elements of this one; new
        /// slots are default. The array itself is returned when the length already fits.
        /// </summary>
        public static T[] Resize<T>(this T[] array, long length)
        {
            if (array.Length == length)
                return array;

            var result = new T[length];
            Array.Copy(array, result, Math.Min(array.LongLength, length));
            return result;
        }
    }
}
