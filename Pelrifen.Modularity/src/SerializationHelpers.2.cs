namespace Pelrifen.Modularity
{
    /// <summary>
    /// Utility functions for serialization objects from the core infrastructure.
    /// </summary>
    public static class SerializationHelpers
    {
        /// <summary>
        /// Tests whether a given string contains a valid option/parameter/LDD identifier.
        /// </summary>
        public static bool IsIdentifier(string str)
        {
            // A leading '#' disqualifies the string. Null and empty strings are also rejected.
            return (str != null) && (str.Length > 0) && (str[0] != '#');
        }
    }
}
