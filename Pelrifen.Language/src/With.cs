using System;
using System.Collections.Generic;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Language
{
    /// <summary>
    /// This class represents the behaviour constructs in the TTS language syntaxt tree. It contains a condition and a behaviour
    /// and recognises sequences and channel symbols in the expression.
    /// </summary>
    public sealed class With : Construct
    {   
        /// <summary>
        /// The condition of the guarded behaviour expressed as an Expression.
        /// </summary>
        private readonly Expression condition;

        /// <summary>
        /// The guarded behaviour as a Behaviour structure.
        /// </summary>
        private readonly Construct behaviour;

        /// <summary>
        /// Initialises a new instance of With.
        /// </summary>
        /// <param name="condition">The condition of the secondary clock guarded behaviour expressed as an Expression.</param>
        /// <param name="behaviour">The behaviour that should be executed when the secondary clock is true.</param>
        /// <param name="location">The input location that a construct corresponds to.</param>
        public With(Expression condition, Construct behaviour, ILocation location) : base(location)
        {
            // Both the condition and the guarded behaviour are required. Null is rejected here so
            // later members can use them without checks.
            if(condition == null)
            {
                throw new ArgumentNullException(nameof(condition));
            }

            if(behaviour == null)
            {
                throw new ArgumentNullException(nameof(behaviour));
            }

            this.condition = condition;
            this.behaviour = behaviour;
        }

        #region Properties

        /// <summary>
        /// Enumerable of child Construct. In case of a With, this means that we need to check the behaviour
        /// only.
        /// </summary>
        public override IEnumerable<Construct> Children
        {
            get
            {
                // The condition is not a Construct and is exposed through ChildExpressions
                // instead, so construct traversal reaches only the behaviour.
                yield return behaviour;
            }
        }

        /// <summary>
        /// Enumerable of child expressions. In case of a With, this means that we need to check
        /// the condition.
        /// </summary>
        public override IEnumerable<Expression> ChildExpressions
        {
            get
            {
                // The condition is the only child expression and is reached by expression visitors
                // here.
                yield return condition;
            }
        }

        /// <summary>
        /// The condition of the guarded behaviour expressed as an Expression.
        /// </summary>
        public Expression Condition
        {
            get { return condition; }
        }

        /// <summary>
        /// The guarded behaviour as a Behaviour structure.
        /// </summary>
        public Construct Behaviour
        {
            get { return behaviour; }
        }

        /// <summary>
        /// Get all assignments in the behaviour that is represented by this construct.
        /// </summary>
        /// <param name="index">Index of the current assignment.</param>
        /// <returns>Enumerable of assignments in behaviour.</returns>
        public override IEnumerable<Assignment> GetAssignments(int index = 0)
        {
            // Assignments come only from the guarded behaviour; the condition contributes none.
            return behaviour.GetAssignments(index);
        }

        /// <summary>
        /// String representation of this constrct.
        /// </summary>
        /// <returns>A string representing this construct.</returns>
        public override string ToString()
        {
            // This is a fixed keyword, independent of the condition and the behaviour.
            return "with";
        }

        /// <summary>
        /// Name of the behaviour.
        /// </summary>
        /// <returns>Name of the construct that is refined by this construct.</returns>
        public override string GetName()
        {
            // The node takes the name of its guarded behaviour, so wrapping that behaviour in with
            // leaves its name unchanged.
            return behaviour.GetName();
        }

        /// <summary>
        /// Always accepts the given visitor.
        /// </summary>
        /// <param name="transformer">The visitor to accept. May not be null.</param>
        protected internal override Construct AcceptTraverse(SyntaxTransformer transformer)
        {
            // Double dispatch selects the transformer's With overload.
            return transformer.Traverse(this);
        }

        /// <summary>
        /// Always accepts the given visitor.
        /// </summary>
        /// <param name="transformer">The visitor to accept. May not be null.</param>
        protected internal override Construct AcceptTransform(SyntaxTransformer transformer)
        {
            return transformer.Transform(this);
        }

        #endregion

    }

}
