/*
 * Reads the payload of an option-typed l-value: it wraps one l-value and takes that value's
 * element type as its own type. It forwards the root variable, r-value children and prefix to the
 * wrapped l-value, so code walking l-values reaches the underlying variable through it.
 * Deserialize rebuilds it from an "exp" attribute that must decode to an l-value, and IsValid
 * checks the option type only after the wrapped l-value is valid.
 */
using System;
using System.Collections.Generic;
using Pelrifen.Serialization;
using Pelrifen.Modularity;

namespace Pelrifen.Expressions
{
    /// <summary>
    /// Represents extraction of the value of an optional variable.
    /// </summary>
    public sealed class OptionAccess : LValue
    {
        private readonly LValue variable;

        /// <summary>
        /// Constructs an option access expression.
        /// </summary>
        /// <param name="variable">An l-value expression.</param>
        /// <param name="location">A location.</param>
        /// <exception cref="System.ArgumentNullException">variable is null.</exception>
        public OptionAccess(LValue variable, ILocation location = null) : base(location ?? variable.Location)
        {
            if (variable == null)
            {
                throw new System.ArgumentNullException(nameof(variable));
            }
            this.variable = variable;
        }

        public override void GetObjectData(ISerializer serializer)
        {
            // Written as op "oa" with the wrapped l-value under "exp", the form Deserialize reads
            // back.
            serializer.AddValue("op", "oa");
            serializer.AddValue("exp", variable);
        }

        /// <summary>
        /// The op attribute is not read here. A missing exp is reported at the whole access, while
        /// an unreadable, null or non-l-value exp is reported at the exp path.
        /// </summary>
        internal static OptionAccess Deserialize(IDeserializer deserializer, Serialization.Location location)
        {
            IDocumentPart documentPart = (IDocumentPart)deserializer.GetContextValue("document-part");
            SerializationLocation loc = new SerializationLocation(documentPart, location);

            // exp
            if (!deserializer.HasValue("exp"))
            {
                throw new ErrorException(Strings.ErrorId, "An option access must have an \"exp\" attribute.", loc);
            }
            Expression value;
            if (!deserializer.TryGetValue("exp", out value))
            {
                throw new ErrorException(Strings.ErrorId, "Error reading the \"exp\" attribute of an option access.", new SerializationLocation(documentPart, location.PushOnPath("exp")));
            }
            if (value == null)
            {
                throw new ErrorException(Strings.ErrorId, "The \"exp\" attribute of an option access must not be null.", new SerializationLocation(documentPart, location.PushOnPath("exp")));
            }
            // The decoded expression must itself be an l-value; any other expression is rejected.
            LValue expr = value as LValue;
            if (expr == null)
            {
                throw new ErrorException(Strings.ErrorId, "Invalid value for the \"exp\" attribute of an option access.", new SerializationLocation(documentPart, location.PushOnPath("exp")));
            }

            // The access takes the serialization location, not the location of the wrapped
            // l-value.
            return new OptionAccess(expr, loc);
        }

        public override IEnumerable<Expression> Children
        {
            get
            {
                yield return variable;
            }
        }

        /// <summary>
        /// Forwarded, so the access has the same root variable as the wrapped l-value.
        /// </summary>
        public override VariableSymbol RootVariable
        {
            get { return variable.RootVariable; }
        }

        /// <summary>
        /// The access reads nothing of its own beyond what the wrapped l-value reads, so its
        /// r-value children are those of that l-value.
        /// </summary>
        public override IEnumerable<Expression> RValueChildren
        {
            get { return variable.RValueChildren; }
        }

        public override ValueSymbolType Type
        {
            // Unwraps the element type; the cast requires the wrapped type to be an option type,
            // which IsValid checks, and throws InvalidCastException otherwise.
            get { return ((OptionType)variable.Type).ElementType; }
        }

        public override bool IsValid(ComponentErrorHandler eh)
        {
            bool validSubcomponents = base.IsValid(eh);
            bool ownValid = true;

            // check type
            if (validSubcomponents && !(variable.Type is OptionType))
            {
                eh(Strings.ErrorId, String.Format("Type error: expected option type, found \"{0}\".", variable.Type), Severity.Error, variable.Location);
                ownValid = false;
            }

            return validSubcomponents && ownValid;
        }

        public override int GetHashCode()
        {
            return 672700918 + variable.GetHashCode();
        }

        public override bool Equals(Expression element)
        {
            if (ReferenceEquals(this, element))
            {
                return true;
            }

            OptionAccess e = element as OptionAccess;
            // The location is not compared, so two accesses to equal l-values are equal.
            return e != null && this.variable.Equals(e.variable);
        }

        /// <summary>
        /// Gets the optional variable whose value is accessed by this expression.
        /// </summary>
        public LValue Variable
        {
            get { return variable; }
        }

        public override string ToString()
        {
            return "(option)!";
        }

        public override bool SafeEquals(LValue element)
        {
            // Compares structurally through the wrapped l-value's SafeEquals rather than Equals;
            // anything that is not an OptionAccess is unequal.
            OptionAccess expr = element as OptionAccess;
            if (expr == null)
            {
                return false;
            }

            return variable.SafeEquals(expr.variable);
        }

        protected override int GetSafeHashCodeValue()
        {
            // Combines the runtime type's hash with the wrapped l-value's safe hash, matching
            // SafeEquals, which also requires the same type and safely equal contents.
            return Hashing.CombineHashCodes(GetType().GetHashCode(), variable.GetSafeHashCode());
        }

        // implementation of property "Prefix"
        public override LValue Prefix
        {
            // The prefix is the wrapped l-value, one level below this access.
            get { return variable; }
        }

        // implementation of method "Accept"
        protected internal override TResult Accept<TState, TResult>(ExpressionComputation<TState, TResult> computation, TState state)
        {
            // Double dispatch to the computation's OptionAccess overload; AcceptTraverse and
            // AcceptTransform do the same for the transformer.
            return computation.Compute(this, state);
        }

        // implementation of method "AcceptTraverse"
        protected internal override Expression AcceptTraverse(ExpressionTransformer transformer)
        {
            return transformer.Traverse(this);
        }

        protected internal override Expression AcceptTransform(ExpressionTransformer transformer)
        {
            return transformer.Transform(this);
        }
    }
}
