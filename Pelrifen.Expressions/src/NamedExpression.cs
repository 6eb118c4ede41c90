using System;
using System.Collections.Generic;
using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.Expressions
{
    /// <summary>
    /// A named expression.
    /// </summary>
    public sealed class NamedExpression : Expression
    {
        #region Fields
        /// <summary>
        /// Never null; any string is accepted, including an empty one.
        /// </summary>
        private readonly string name;
        private readonly Expression expression;
        #endregion

        #region Constructors
        /// <summary>
        /// Creates a new named expression.
        /// </summary>
        /// <param name="name">The name to use.</param>
        /// <param name="expression">The expression to name.</param>
        /// <param name="location">The textual location of this element.</param>
        public NamedExpression(string name, Expression expression, ILocation location = null) : base(location ?? expression.Location)
        {
            if ( name == null )
                throw new ArgumentNullException("name");
            if ( expression == null )
                throw new ArgumentNullException("expression");

            this.name = name;
            this.expression = expression;
        }
        #endregion

        #region Serialization
        /// <summary>
        /// Reads data from a serializer a prepares serialization of an object.
        /// </summary>
        /// <param name="serializer">The serializer that receives the object data.</param>
        public override void GetObjectData(ISerializer serializer)
        {
            serializer.AddValue("name", this.name);
            serializer.AddValue("exp", this.expression);
        }

        /// <summary>
        /// The name is accepted as any non-null string and is not checked as an identifier, unlike
        /// the function names in FunctionCall.
        /// </summary>
        internal new static NamedExpression Deserialize(IDeserializer deserializer, Location location)
        {
            var context = (IDocumentPart)deserializer.GetContextValue("document-part");
            var default_loc = new SerializationLocation(context, location);

            if ( !deserializer.TryGetString("name", out string name) )
                throw new ErrorException(string.Empty, "Error reading the \"name\" attribute of a named expression.", new SerializationLocation(context, location.PushOnPath("name")));
            if ( name == null )
                throw new ErrorException(string.Empty, "The \"name\" attribute of a named expression must not be null.", new SerializationLocation(context, location.PushOnPath("name")));

            if ( !deserializer.HasValue("exp") )
                throw new ErrorException(string.Empty, "A named expression must have an \"exp\" attribute.", default_loc);
            if ( !deserializer.TryGetValue("exp", out Expression exp) )
                throw new ErrorException(string.Empty, "Error reading the \"exp\" attribute of a named expression.", new SerializationLocation(context, location.PushOnPath("exp")));
            if ( exp == null )
                throw new ErrorException(string.Empty, "The \"exp\" attribute of a named expression must not be null.", new SerializationLocation(context, location.PushOnPath("exp")));

            return new NamedExpression(name, exp, default_loc);
        }
        #endregion

        #region Properties
        /// <summary>
        /// Gets the subelements of this expression.
        /// </summary>
        public override IEnumerable<Expression> Children
        {
            get
            {
                yield return this.expression;
            }
        }
        #endregion

        #region Type
        /// <summary>
        /// Gets the type of this expression.
        /// </summary>
        public override ValueSymbolType Type
        {
            get
            {
                // The name only labels the expression; type and value come from the inner
                // expression.
                return this.expression.Type;
            }
        }
        #endregion

        #region Comparisons and Hash Code
        /// <summary>
        /// Gets a hash code for this object.
        /// </summary>
        /// <returns>A hash code for this object.</returns>
        public override int GetHashCode()
        {
            // Example: the seed plus the name hash, multiplied by 31, plus the expression hash, so
            // the same expression under two names usually hashes differently.
            return (-645781945 + this.name.GetHashCode()) * 31 + this.expression.GetHashCode();
        }

        /// <summary>
        /// Determines equality to a specified expression.
        /// </summary>
        /// <param name="element">Any expression.</param>
        /// <returns><c>true</c> if this expression is the same as the specified expression; otherwise, <c>false</c>.</returns>
        public override bool Equals(Expression element)
        {
            if ( (object)element == this )
                return true;

            // Names are compared by ordinal string equality.
            return (element is NamedExpression nexp) && this.name == nexp.name && this.expression.Equals(nexp.expression);
        }
        #endregion

        #region Accessors
        /// <summary>
        /// Gets the name.
        /// </summary>
        public string Name
        {
            get
            {
                return this.name;
            }
        }

        /// <summary>
        /// Gets the expression.
        /// </summary>
        public Expression Expression
        {
            get
            {
                return this.expression;
            }
        }

        /// <summary>
        /// Gets a string representation of this object.
        /// </summary>
        /// <returns>A string representation of this object.</returns>
        public override string ToString()
        {
            return this.name + ": " + this.expression.ToString();
        }
        #endregion

        #region Expression Computation/Visiting
        /// <summary>
        /// Accepts the expression computation with no expression transformation.
        /// </summary>
        /// <typeparam name="TState">The state type of the expression computation.</typeparam>
        /// <typeparam name="TResult">The result type of the expression computation.</typeparam>
        /// <param name="computation">The expression computation.</param>
        /// <param name="state">An arbitrary value that is passed on to all node computation operations.</param>
        /// <returns>The computation result at the root of the expression.</returns>
        protected internal override TResult Accept<TState, TResult>(ExpressionComputation<TState, TResult> computation, TState state)
        {
            return computation.Compute(this, state);
        }

        /// <summary>
        /// Accepts an expression transformer for a bottom-up transformation of the expression.
        /// </summary>
        /// <param name="transformer">The expression transformer.</param>
        /// <returns>The transformed expression.</returns>
        protected internal override Expression AcceptTraverse(ExpressionTransformer transformer)
        {
            return transformer.Traverse(this);
        }

        /// <summary>
        /// Accepts an expression transformer for a naive but fast transformation of this expression.
        /// </summary>
        /// <param name="transformer">The expression transformer.</param>
        /// <returns>The transformed expression.</returns>
        protected internal override Expression AcceptTransform(ExpressionTransformer transformer)
        {
            return transformer.Transform(this);
        }
        #endregion
    }
}
