namespace Pelrifen.Expressions {

    /// <summary>
    /// Represents the type of a scalar variable.
    /// </summary>
    public abstract class AtomicType : ValueSymbolType {
        /// <summary>
        /// Scalar types have no nested types.
        /// </summary>
        protected AtomicType() {
        }
    }
}
