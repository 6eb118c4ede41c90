using System;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Language
{
    #region Auxiliary definitions

    /// <summary>
    /// Represents the different types of calls in an expression.
    /// </summary>
    [Flags]
    public enum CallTypes
    {
        /// <summary>
        /// The element represents to a regular non-tail-recursive procedure call.
        /// </summary>
        Normal = 0,

        /// <summary>
        /// The element represents to a tail-recursive procedure call.
        /// </summary>
        TailRecursive = 1,

        /// <summary>
        /// The element represents a guarded procedure call.
        /// </summary>
        Guarded = 2,

        /// <summary>
        /// The element represents a coimmediate procedure call.
        /// </summary>
        CoImmediate = 4
    }
    #endregion
}
