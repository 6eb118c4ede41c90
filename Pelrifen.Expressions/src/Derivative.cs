/*
 * Represents the derivative of a variable and wraps exactly one VariableReference, which is also
 * its only child. It is serialized as op "der" with the reference under "var". Deserialize rejects
 * any "var" expression that is not a VariableReference. The result type is always real, the
 * expression is never constant, and its expression class is always marked as containing a
 * derivative. IsValid also requires the referenced variable to be continuous.
 */
using System.Collections.Generic;
using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.Expressions
{
    public sealed class Derivative : Expression
    {
        private readonly VariableReference variable;

        /// <summary>
        /// When no location is passed, the node takes the variable's own location.
        /// </summary>
        public Derivative(VariableReference variable, ILocation location = null)
            : base(location ?? variable.Location)
        {
            if (variable is null)
            {
                throw new System.ArgumentNullException(nameof(variable));
            }

            this.variable = variable;
        }

        public override void GetObjectData(ISerializer serializer)
        {
            serializer.AddValue("op", "der");
            serializer.AddValue("var", this.variable);
        }

        internal static Derivative Deserialize(IDeserializer deserializer, Location location)
        {
            var documentPart = (IDocumentPart)deserializer.GetContextValue("document-part");
            var currentLocation = new SerializationLocation(documentPart, location);

            if (!deserializer.HasValue("var"))
            {
                throw new ErrorException(string.Empty, "A derivative must have a \"var\" attribute.", currentLocation);
            }

            if (!deserializer.TryGetValue("var", out Expression variable))
            {
                throw new ErrorException(string.Empty, "Error reading the \"var\" attribute of a derivative.", new SerializationLocation(documentPart, location.PushOnPath("var")));
            }

            if (variable is null)
            {
                throw new ErrorException(string.Empty, "The \"var\" attribute of a derivative must not be null.", new SerializationLocation(documentPart, location.PushOnPath("var")));
            }

            // Any other kind of expression is rejected, even a well-formed one, because the
            // constructor accepts only a VariableReference.
            if (!(variable is VariableReference vr))
            {
                throw new ErrorException(string.Empty, "Invalid value for the \"var\" attribute of a derivative.", new SerializationLocation(documentPart, location.PushOnPath("var")));
            }

            return new Derivative(vr, location: currentLocation);
        }

        public override IEnumerable<Expression> Children
        {
            get
            {
                yield return this.variable;
            }
        }

        /// <summary>
        /// Always false, whatever the variable is.
        /// </summary>
        public override bool IsConstant
        {
            get { return false; }
        }

        /// <summary>
        /// Ignores both sets and always returns ContainsDerivative.
        /// </summary>
        protected override ExpressionClasses ComputeLocalExpressionClass(HashSet<VariableSymbol> excludeVariables, HashSet<UserDefinedFunctionSymbol> functionsSeen)
        {
            return ExpressionClasses.ContainsDerivative;
        }

        public override ValueSymbolType Type
        {
            get { return RealType.Instance; }
        }

        public override bool IsValid(ComponentErrorHandler eh)
        {
            var valid = base.IsValid(eh);
            var validTypes = true;

            // The continuity check runs only when base validation passed. It compares the
            // variable's type with ContinuousType.Instance using Equals, and any type that does
            // not match is reported at the variable's location.
            if (valid && !ContinuousType.Instance.Equals(this.variable.Type))
            {
                eh(string.Empty, "Type error: expected a continuous variable, found a variable of type \"" + this.variable.Type + "\".", Severity.Error, this.variable.Location);
                validTypes = false;
            }

            return valid & validTypes;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // unchecked lets the sum wrap around on overflow.
                return 933360407
                       + this.variable.GetHashCode();
            }
        }

        /// <summary>
        /// Two derivatives are equal when their variable references are equal. The node's own
        /// location is not compared.
        /// </summary>
        public override bool Equals(Expression element)
        {
            if (ReferenceEquals(this, element))
            {
                return true;
            }

            if (!(element is Derivative op))
            {
                return false;
            }

            return this.variable.Equals(op.variable);
        }

        public VariableReference Variable
        {
            get { return this.variable; }
        }

        public override string ToString()
        {
            return "der()";
        }

        protected internal override TResult Accept<TState, TResult>(ExpressionComputation<TState, TResult> computation, TState state)
        {
            return computation.Compute(this, state);
        }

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
