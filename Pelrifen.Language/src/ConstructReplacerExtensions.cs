using System;
using Pelrifen.Expressions;

namespace Pelrifen.Language
{
    /// <summary>
    /// Extension methods for replacing construct syntax elements.
    /// </summary>
    public static class ConstructReplacerExtensions
    {
        /// <summary>
        /// Applies one caller-supplied replacement to constructs or to expressions, while the other
        /// kind is passed through unchanged.
        /// </summary>
        private sealed class Replacer : SyntaxTransformer
        {
            /// <summary>
            /// Null replacements become identity functions, so only the kind that was supplied is
            /// rewritten.
            /// </summary>
            private Func<Construct, Construct> cReplacement;
            private readonly Func<Expression, Expression> eReplacement;

            public Replacer(Func<Construct, Construct> cReplacement = null, Func<Expression, Expression> eReplacement = null)
            {
                this.cReplacement = cReplacement ?? (c => c);
                this.eReplacement = eReplacement ?? (e => e);
            }

            /// <summary>
            /// DoTransform walks the tree and calls the overrides below, which pick the replacement
            /// to apply.
            /// </summary>
            public Construct Replace(Construct element)
            {
                return DoTransform(element);
            }

            protected override Expression Transform(Expression element)
            {
                return eReplacement(element);
            }

            protected internal override Construct Transform(Construct element)
            {
                return cReplacement(element);
            }
        }

        /// <summary>
        /// Custom syntax replacement.
        /// </summary>
        /// <param name="element">The construct element to process.</param>
        /// <param name="replacement">The replacement function.</param>
        /// <returns>The replaced construct element.</returns>
        public static Construct Replace(this Construct element, Func<Construct, Construct> replacement)
        {
            // Only constructs are replaced; expressions inside them are kept as they are.
            var replacer = new Replacer(cReplacement: replacement);
            return replacer.Replace(element);
        }

        /// <summary>
        /// Custom expression replacement.
        /// </summary>
        /// <param name="element">The construct element to process.</param>
        /// <param name="replacement">The replacement function.</param>
        /// <returns>The replaced construct element.</returns>
        public static Construct Replace(this Construct element, Func<Expression, Expression> replacement)
        {
            // Only expressions are replaced; the construct structure is preserved.
            var replacer = new Replacer(eReplacement: replacement);
            return replacer.Replace(element);
        }
    }
}
