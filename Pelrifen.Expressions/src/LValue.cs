using System;
using System.Collections.Generic;
using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.Expressions
{
    /// <summary>
    /// An lvalue (representing a storage location).
    /// </summary>
    public abstract class LValue : Expression
    {
        /// <summary>
        /// This is a global static switch with no synchronization. Its effect is defined outside
        /// this class.
        /// </summary>
        public static bool OverrideSafeEquality;

        #region Fields
        /// <summary>
        /// The value is computed once on first use and then cached. This assumes the lvalue's
        /// structure never changes after GetSafeHashCode is first called.
        /// </summary>
        private bool safeHashCodeComputed;
        private int safeHashCode;
        #endregion

        #region Constructors
        /// <summary>
        /// Creates a new lvalue.
        /// </summary>
        /// <param name="location">The textual location of this element.</param>
        protected LValue(ILocation location) : base(location)
        {
            this.safeHashCodeComputed = false;
        }
        #endregion

        #region Abstract Properties
        /// <summary>
        /// Gets the variable that contains this lvalue.
        /// </summary>
        public abstract VariableSymbol RootVariable
        {
            get;
        }

        /// <summary>
        /// Gets the children of this expression that are rvalues.
        /// </summary>
        /// <remarks>
        /// array[i*i+i].field[j+1] has one rvalue child (i*i+i) and one lvalue child (array[i*i+i].field[j+1]).
        /// </remarks>
        public abstract IEnumerable<Expression> RValueChildren
        {
            get;
        }
        #endregion

        #region Abstract Methods
        /// <summary>
        /// Determines whether the specified lvalue represents the same location in memory as this one.
        /// </summary>
        /// <param name="element">An lvalue to compare against.</param>
        /// <returns><c>true</c> if the <paramref name="element" /> represents the same storage location; otherwise, <c>false</c>.</returns>
        public abstract bool SafeEquals(LValue element);

        /// <summary>
        /// Computes the hash code for this instance. Do not call this directly but use GetSafeHashCode() instead
        /// to work around a C# bug not allowing to call overridden virtual methods from the base implementation.
        /// </summary>
        /// <returns>A hash code for this object.</returns>
        protected abstract int GetSafeHashCodeValue();

        /// <summary>
        /// Gets a safe hash code that is guaranteed to model SafeEquals.
        /// </summary>
        /// <returns>A hash code for this object.</returns>
        public int GetSafeHashCode()
        {
            if ( !this.safeHashCodeComputed )
            {
                // The value comes from the subclass and is stored before the flag is set, so a
                // throwing subclass leaves the flag false and the next call retries.
                this.safeHashCode = this.GetSafeHashCodeValue();
                this.safeHashCodeComputed = true;
            }

            return this.safeHashCode;
        }
        #endregion

        #region Properties
        /// <summary>
        /// Gets the prefix of this lvalue (or <c>null</c> if this lvalue has no prefix).
        /// </summary>
        public abstract LValue Prefix
        {
            get;
        }
        #endregion
        
        /// <summary>
        /// Determines whether this lvalue is a prefix of the specified lvalue, using safe equality.
        /// </summary>
        /// <param name="other">An lvalue to compare against.</param>
        /// <returns><c>true</c> if the <paramref name="other" /> has this lvalue as its prefix or the prefix of its prefix; otherwise, <c>false</c>.</returns>
        public bool SafeIsPrefixOf(LValue other)
        {
            // Walks up other's prefix chain: a is a prefix of a[i].f, because a[i] and then a are
            // tried. An lvalue is never a prefix of itself.
            return other.Prefix != null && (this.SafeEquals(other.Prefix) || this.SafeIsPrefixOf(other.Prefix));
        }

        /// <summary>
        /// Determines whether this lvalue is a prefix of the specified lvalue.
        /// </summary>
        /// <param name="other">An lvalue to compare against.</param>
        /// <returns><c>true</c> if the <paramref name="other" /> has this lvalue as its prefix or the prefix of its prefix; otherwise, <c>false</c>.</returns>
        public bool IsPrefixOf(LValue other)
        {
            return other.Prefix != null && (this.Equals(other.Prefix) || this.IsPrefixOf(other.Prefix));
        }

        /// <summary>
        /// Extracts the variable symbol in this lvalue.
        /// </summary>
        /// <returns>The variable symbol referenced by this lvalue.</returns>
        [Obsolete("Use the RootVariable property instead.")]
        public VariableSymbol ExtractVariableSymbol()
        {
            // Walks the prefix chain until a variable reference is found. An array or datatype
            // literal on the chain yields null.
            LValue temp = this;
            VariableReference varref = null;

            while ( (varref = temp as VariableReference) == null )
            {
                if ( temp is ArrayValue || temp is DatatypeValue )
                    return null;
                else
                    temp = temp.Prefix;
            }

            return varref.Variable;
        }
    }
}
