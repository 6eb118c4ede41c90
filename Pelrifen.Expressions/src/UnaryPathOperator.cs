/*
 * Base for path operators with one boolean operand, kept next to the bounds that PathOperator
 * holds. Serialization, child enumeration, validation, hashing and equality handle the operand
 * first and then pass on to PathOperator for the bounds. Deserialize reads and checks "exp", then
 * hands a closure over it to PathOperator.Deserialize, which reads the bounds and builds the
 * operator through the supplied constructor. Subclasses give the serialized operator name through
 * JaniOperator.
 */
using System;
using System.Collections.Generic;
using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.Expressions
{
    public abstract class UnaryPathOperator : PathOperator
    {
        #region Properties

        protected readonly Expression expression;

        public Expression Expression => expression;

        #endregion

        #region Constructors

        /// <summary>
        /// When location is null, the operand's location is used; the bounds go to the PathOperator
        /// constructor, which rejects a null reward bound array.
        /// </summary>
        protected UnaryPathOperator(Expression expression, ExpressionInterval stepBounds, ExpressionInterval timeBounds, RewardBound[] rewardBounds, ILocation location)
            : base(stepBounds, timeBounds, rewardBounds, location ?? expression.Location)
        {
            if (expression == null)
                throw new ArgumentNullException(nameof(expression));

            this.expression = expression;
        }

        #endregion

        #region Serialization

        public override void GetObjectData(ISerializer serializer)
        {
            // Written as op and exp, then only the bounds that restrict something.
            serializer.AddValue("op", JaniOperator);
            serializer.AddValue("exp", expression);
            base.GetObjectData(serializer);
        }

        protected abstract string JaniOperator { get; }

        /// <summary>
        /// exp must be present, readable and non-null, and it is read before the bounds. The lambda
        /// captures it so PathOperator.Deserialize can build the operator from the parsed bounds
        /// and its own location.
        /// </summary>
        internal static Expression Deserialize(IDeserializer deserializer, Serialization.Location location, Func<Expression, ExpressionInterval, ExpressionInterval, RewardBound[],ILocation, Expression> constructor, string n, string name)
        {
            var documentPart = (IDocumentPart)deserializer.GetContextValue("document-part");
            var iloc = new SerializationLocation(documentPart, location);

            if (!deserializer.HasValue("exp"))
                throw new ErrorException(string.Empty, $"A{n} {name} must have an \"exp\" attribute.", iloc);
            if (!deserializer.TryGetValue("exp", out Expression expression))
                throw new ErrorException(string.Empty, $"Error reading the \"exp\" attribute of a{n} {name}.", 
                    new SerializationLocation(documentPart, location.PushOnPath("exp")));
            if (expression == null)
                throw new ErrorException(string.Empty, $"The \"exp\" attribute of a{n} {name} must not be null.",
                    new SerializationLocation(documentPart, location.PushOnPath("exp")));

            return PathOperator.Deserialize(deserializer, location, (stepBounds, timeBounds, rewardBounds, iloc) => 
            {
                return constructor(expression, stepBounds, timeBounds, rewardBounds, iloc);
            }, n, name);
        }

        #endregion

        #region Validity

        public override IEnumerable<Expression> Children
        {
            get
            {
                // The operand comes first, then the bound expressions from PathOperator.Children.
                yield return expression;
                foreach (var child in base.Children)
                    yield return child;
            }
        }

        public override bool IsValid(ComponentErrorHandler eh)
        {
            var childrenAreValid = base.IsValid(eh);
            var isValid = true;

            // The operand type is checked only after the inherited check passed, so an operand
            // that already failed gets no further type error.
            if (childrenAreValid && !BooleanType.Instance.IsAssignableFrom(expression.Type))
            {
                eh(string.Empty, $"Type error: expected \"bool\", found \"{expression.Type}\".", Severity.Error, expression.Location);
                isValid = false;
            }

            return childrenAreValid && isValid;
        }

        #endregion

        #region Equality and Hashing

        protected override int GetHashCode(int result)
        {
            // For subclass seed s the hash starts as s*31 + h(expression), and then the base folds
            // in the bounds.
            result = result * 31 + expression.GetHashCode();
            return base.GetHashCode(result);
        }

        protected bool Equals(UnaryPathOperator other)
        {
            // other is tested for null here because the base comparison dereferences it without a
            // check.
            return other != null && expression.Equals(other.expression) && base.Equals(other);
        }

        #endregion
    }
}
