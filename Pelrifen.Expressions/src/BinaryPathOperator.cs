/*
 * Base for path operators with two boolean operands, kept next to the step, time and reward bounds
 * that PathOperator holds. Construction, serialization, child enumeration, validation and hashing
 * each handle the two operands first and then pass on to the PathOperator members for the bounds.
 * Deserialize reads and checks "left" and "right", then gives PathOperator.Deserialize a closure
 * over them; that method reads the bounds and calls the supplied constructor. Subclasses supply
 * the serialized operator name through JaniOperator.
 */
using System;
using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.Expressions
{
    public abstract class BinaryPathOperator : PathOperator
    {
        #region Properties

        /// <summary>
        /// Both operands are readonly and set once in the constructor, so an instance's operands
        /// never change after creation.
        /// </summary>
        protected readonly Expression left;

        protected readonly Expression right;

        public Expression Left => left;

        public Expression Right => right;

        #endregion

        #region Constructors

        /// <summary>
        /// When location is null, the operator's location is the merge of the two operands'
        /// locations. The bounds go to the PathOperator constructor, which rejects a null reward
        /// bound array.
        /// </summary>
        protected BinaryPathOperator(Expression left, Expression right, ExpressionInterval stepBounds, ExpressionInterval timeBounds, RewardBound[] rewardBounds, ILocation location)
            : base(stepBounds, timeBounds, rewardBounds, location ?? left.Location.Merge(right.Location))
        {
            if (left == null)
                throw new ArgumentNullException(nameof(left));
            if (right == null)
                throw new ArgumentNullException(nameof(right));

            this.left = left;
            this.right = right;
        }

        #endregion

        #region Serialization

        public override void GetObjectData(ISerializer serializer)
        {
            // The operator name and operands are written first. The base then adds only the bounds
            // that restrict something, so an operator with no bounds serializes as just op, left
            // and right.
            serializer.AddValue("op", JaniOperator);
            serializer.AddValue("left", left);
            serializer.AddValue("right", right);
            base.GetObjectData(serializer);
        }

        protected abstract string JaniOperator { get; }

        /// <summary>
        /// n and name only fill the error messages. n follows the article "A"/"a", so "n" makes it
        /// read "an" before a name that starts with a vowel.
        /// </summary>
        internal static Expression Deserialize(IDeserializer deserializer, Serialization.Location location, Func<Expression,Expression,ExpressionInterval,ExpressionInterval,RewardBound[],ILocation,Expression> constructor, string n, string name)
        {
            var documentPart = (IDocumentPart)deserializer.GetContextValue("document-part");
            var iloc = new SerializationLocation(documentPart, location);

            // Each operand passes three checks in turn: present, readable as an Expression, and
            // not null. A missing attribute is reported at the operator's location, the other two
            // at the attribute's own path.
            if (!deserializer.HasValue("left"))
                throw new ErrorException(string.Empty, $"A{n} {name} must have a \"left\" attribute.", iloc);
            if (!deserializer.TryGetValue("left", out Expression left))
                throw new ErrorException(string.Empty, $"Error reading the \"left\" attribute of a{n} {name}.",
                    new SerializationLocation(documentPart, location.PushOnPath("left")));
            if (left == null)
                throw new ErrorException(string.Empty, $"The \"left\" attribute of a{n} {name} must not be null.",
                    new SerializationLocation(documentPart, location.PushOnPath("left")));

            if (!deserializer.HasValue("right"))
                throw new ErrorException(string.Empty, $"A{n} {name} must have a \"right\" attribute.", iloc);
            if (!deserializer.TryGetValue("right", out Expression right))
                throw new ErrorException(string.Empty, $"Error reading the \"right\" attribute of a{n} {name}.",
                    new SerializationLocation(documentPart, location.PushOnPath("right")));
            if (right == null)
                throw new ErrorException(string.Empty, $"The \"right\" attribute of a{n} {name} must not be null.",
                    new SerializationLocation(documentPart, location.PushOnPath("right")));

            // The operands are read before the bounds, outside the context value that
            // PathOperator.Deserialize pushes. The lambda captures them, and the location it
            // receives replaces the iloc built here.
            return PathOperator.Deserialize(deserializer, location, (stepBounds, timeBounds, rewardBounds,iloc) => { 
                return constructor(left, right, stepBounds, timeBounds, rewardBounds, iloc); 
            }, n, name);
        }

        #endregion

        #region Validity

        public override System.Collections.Generic.IEnumerable<Expression> Children
        {
            get
            {
                // Operands come first, then the bound expressions that PathOperator.Children
                // yields.
                yield return left;
                yield return right;
                foreach (var child in base.Children)
                    yield return child;
            }
        }

        public override bool IsValid(ComponentErrorHandler eh)
        {
            var childrenAreValid = base.IsValid(eh);
            var isValid = true;

            // Operand types are checked only when the inherited check passed, so operands that
            // already failed get no extra type error. A false from either stage makes the result
            // false.
            if (childrenAreValid)
            {
                if (!BooleanType.Instance.IsAssignableFrom(left.Type))
                {
                    eh(string.Empty, $"Type error: expected \"bool\", found \"{left.Type}\".", Severity.Error, left.Location);
                    isValid = false;
                }
                if (!BooleanType.Instance.IsAssignableFrom(right.Type))
                {
                    eh(string.Empty, $"Type error: expected \"bool\", found \"{right.Type}\".", Severity.Error, right.Location);
                    isValid = false;
                }
            }

            return childrenAreValid && isValid;
        }

        #endregion

        #region Equality and Hashing

        protected override int GetHashCode(int result)
        {
            // The subclass seed is folded with each operand in order and then with the bounds. For
            // seed s: (s*31 + h(left))*31 + h(right), then the base terms, so swapping the
            // operands normally changes the hash.
            result = result * 31 + left.GetHashCode();
            result = result * 31 + right.GetHashCode();
            return base.GetHashCode(result);
        }

        protected bool Equals(BinaryPathOperator other)
        {
            // Operands are compared by position, so an operator with left and right swapped is not
            // equal to the original.
            return other != null && left.Equals(other.left) && right.Equals(other.right) && base.Equals(other);
        }

        #endregion
    }
}
