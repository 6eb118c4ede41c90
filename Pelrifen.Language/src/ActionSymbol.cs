namespace Pelrifen.Language
{
    /// <summary>
    /// Action symbols.
    /// </summary>
    public static class ActionSymbol
    {
        /// <summary>
        /// Special action: <c>break</c>.
        /// </summary>
        public static readonly PelrifenEdgeLabel BreakAction = new PelrifenEdgeLabel("break", SyncMode.None, null);

        /// <summary>
        /// Special action: <c>⊥</c> (commit(?) to exception).
        /// </summary>
        public static readonly PelrifenEdgeLabel ErrorAction = new PelrifenEdgeLabel("⊥", SyncMode.None, null);
    }
}
