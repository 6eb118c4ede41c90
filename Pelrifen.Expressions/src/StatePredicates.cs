/*
 * Defines the parameterless state predicates initial, deadlock and timelock as bool-typed property
 * expressions. StatePredicate fixes their shared behaviour: they are never constant, always have
 * bool type, carry the property-operator flag and are always valid. Each sealed subclass supplies
 * only its serialized "op" name, its text form, a fixed hash and type-based equality. One shared
 * instance of each kind is kept in a static field with a dummy location.
 */
using Pelrifen.Modularity;
using Pelrifen.Serialization;
using System;
using System.Collections.Generic;

namespace Pelrifen.Expressions
{
    public abstract class StatePredicate : Expression
    {
        /// <summary>
        /// These shared instances have no source location. Equality ignores location, so they
        /// compare equal to any parsed predicate of the same kind.
        /// </summary>
        public readonly static InitialStatePredicate Initial = new InitialStatePredicate(DummyLocation.Instance);

        public readonly static DeadlockStatePredicate Deadlock = new DeadlockStatePredicate(DummyLocation.Instance);

        public readonly static TimelockStatePredicate Timelock = new TimelockStatePredicate(DummyLocation.Instance);
        
        public StatePredicate(ILocation location)
            : base(location)
        {
        }

        public override bool IsConstant
        {
            get { return false; }
        }

        /// <summary>
        /// Each predicate flags itself as containing a property operator.
        /// </summary>
        protected override ExpressionClasses ComputeLocalExpressionClass(HashSet<VariableSymbol> excludeVariables, HashSet<UserDefinedFunctionSymbol> functionsSeen)
        {
            return ExpressionClasses.ContainsPropertyOperator;
        }

        public override ValueSymbolType Type
        {
            get { return BooleanType.Instance; }
        }

        /// <summary>
        /// A predicate has no operands, so nothing is checked and no error is reported;
        /// base.IsValid is not called.
        /// </summary>
        public override bool IsValid(ComponentErrorHandler eh)
        {
            return true;
        }
    }

    public sealed class InitialStatePredicate : StatePredicate
    {
        public InitialStatePredicate(ILocation location)
            : base(location)
        {
        }

        public override void GetObjectData(ISerializer serializer)
        {
            // Writes only the op name; the location is not serialized.
            serializer.AddValue("op", "initial");
        }

        public override int GetHashCode()
        {
            // A constant hash agrees with Equals, which treats all InitialStatePredicate instances
            // as equal.
            return -559639030;
        }

        public override bool Equals(Expression element)
        {
            // Compares by type only, so predicates at different locations are equal, and null
            // gives false.
            return element is InitialStatePredicate;
        }

        public override string ToString()
        {
            return "initial";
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

    public sealed class DeadlockStatePredicate : StatePredicate
    {
        public DeadlockStatePredicate(ILocation location)
            : base(location)
        {
        }

        public override void GetObjectData(ISerializer serializer)
        {
            // Writes only the op name.
            serializer.AddValue("op", "deadlock");
        }

        public override int GetHashCode()
        {
            // The hash is constant because equality depends only on the type.
            return 333490792;
        }

        public override bool Equals(Expression element)
        {
            // Compares by type only, and null gives false.
            return element is DeadlockStatePredicate;
        }

        public override string ToString()
        {
            return "deadlock";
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

    public sealed class TimelockStatePredicate : StatePredicate
    {
            public TimelockStatePredicate(ILocation location)
                : base(location)
        {
        }

        public override void GetObjectData(ISerializer serializer)
        {
            // Writes only the op name.
            serializer.AddValue("op", "timelock");
        }

        public override int GetHashCode()
        {
            // The hash is constant because equality depends only on the type.
            return -186941991;
        }

        public override bool Equals(Expression element)
        {
            // Compares by type only, and null gives false.
            return element is TimelockStatePredicate;
        }

        public override string ToString()
        {
            return "timelock";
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
