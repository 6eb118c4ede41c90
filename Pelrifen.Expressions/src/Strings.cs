namespace Pelrifen.Expressions
{
    /// <summary>
    /// Message strings of this library.
    /// </summary>
    internal static class Strings
    {
        /// <summary>
        /// The id given to reported errors that have no id of their own.
        /// </summary>
        internal const string ErrorId = "";
    }
}
