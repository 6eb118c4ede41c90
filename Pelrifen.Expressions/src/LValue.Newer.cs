using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Pelrifen.Modularity;

namespace Pelrifen.Expressions
{
    /// <summary>
    /// Represents an expression on the left hand side of an assignment operator.
    /// </summary>
    [SuppressMessage("Style", "IDE1006", Justification = "Legacy Public API")]
    public abstract class LValue : Expression
    {
        /// <summary>
        /// Forces the class into safe equality mode at runtime.
        /// </summary>
        /// <remarks>This field should always be <c>false</c> during normal operation. It facilitates systematic testing.</remarks>
        [SuppressMessage("Style", "IDE1006", Justification = "Legacy Public API")]
        public static bool OverrideSafeEquality = false;

        /// <summary>
        /// The safe hash is computed lazily on first use and then kept. GetSafeHashCodeValue must
        /// depend only on state that does not change afterwards.
        /// </summary>
        bool safeHashCodeComputed = false;
        int safeHashCode;

        /// <summary>
        /// The root variable symbol referenced by the <see cref="LValue"/>, or null if none.
        /// </summary>
        public abstract VariableSymbol RootVariable { get; }

        /// <summary>
        /// <see cref="Expression.Children"/> excluding subexpressions that occur on the left-hand side of assignments.
        /// </summary>
        public abstract IEnumerable<Expression> RValueChildren { get; }

        /// <summary>
        /// Checks if the expression is safely equal to another expression in a cross-model setting.
        /// </summary>
        /// <remarks>
        /// Safe equality requires that <c>Left.SafeEquals(Right)</c> implies
        /// <c>Left.Equals(Right)</c>.
        /// </remarks>
        /// <param name="element">The other expression.</param>
        public abstract bool SafeEquals(LValue element);

        /// <summary>
        /// <paramref name="location"/> is the location of the expression.
        /// <paramref name="location"/> may be null.
        /// </summary>
        protected LValue(ILocation? location)
            : base(location)
        {
        }

        /// <summary>
        /// Returns a hash code such that <c>Left.SafeEquals(Right)</c> implies
        /// <c>Left.GetSafeHashCode()==Right.GetSafeHashCode()</c>.
        /// </summary>
        /// <returns>A safe hash code.</returns>
        public int GetSafeHashCode()
        {
            // There is no locking. Concurrent first calls may each compute the value, and agree
            // only if GetSafeHashCodeValue is deterministic.
            if (!safeHashCodeComputed)
            {
                safeHashCode = GetSafeHashCodeValue();
                safeHashCodeComputed = true;
            }
            return safeHashCode;
        }
        /// <summary>
        /// Returns a hash code such that <c>Left.SafeEquals(Right)</c> implies
        /// <c>Left.GetSafeHashCode()==Right.GetSafeHashCode()</c>.
        /// </summary>
        /// <returns>A safe hash code.</returns>
        protected abstract int GetSafeHashCodeValue();

        /// <summary>
        /// True if the expression <paramref name="other"/> has a prefix that is
        /// safely equal to this expression.
        /// </summary>
        /// <param name="other">The other expression.</param>
        /// <returns>Safe prefix test result.</returns>
        public bool SafeIsPrefixOf(LValue other)
        {
            // This walks the prefix chain of other recursively, so it tests strict prefixes only.
            // An expression is never its own prefix. For a[i].f, both a[i] and a qualify.
            // Recursion depth equals the chain length.
            return other.Prefix is not null && (SafeEquals(other.Prefix) || SafeIsPrefixOf(other.Prefix));
        }

        /// <summary>
        /// True if the expression <paramref name="other"/> has a prefix that is
        /// equal to this expression.
        /// </summary>
        /// <param name="other">The other expression.</param>
        /// <returns>Prefix test result.</returns>
        public bool IsPrefixOf(LValue other)
        {
            // Same walk as SafeIsPrefixOf, but using Equals instead of SafeEquals.
            return other.Prefix is not null && (Equals(other.Prefix) || IsPrefixOf(other.Prefix));
        }

        /// <summary>
        /// The prefix of a given expression, or <code>null</code> if the expression has no prefix.
        /// </summary>
        public abstract LValue? Prefix
        {
            get;
        }

        /// <summary>
        /// If the expression contains a variable symbol, the bottom-most variable symbol is returned.
        /// Otherwise <code>null</code> is returned.
        /// Prefixes in array value context are not returned.
        /// </summary>
        [System.Obsolete("Use the RootVariable property instead.")]
        public VariableSymbol? ExtractVariableSymbol()
        {
            // This follows Prefix from this expression down to the first VariableReference.
            // Meeting an ArrayValue or DatatypeValue on the way ends the walk with null.
            LValue? current = this;
            VariableReference? variable;
            while ((variable = current as VariableReference) == null)
            {
                if (current is ArrayValue || current is DatatypeValue)
                    return null;
                current = current.Prefix;
            }
            return variable.Variable;
        }
    }
}
