/*
 * Represents reading a named member of a structured value, such as s.x, as an assignable location.
 * The structure operand must itself be assignable, which Deserialize enforces; IsValid then checks
 * that its type is a datatype declaring the member, and Type looks up the member's type by name.
 * Root variable, r-value children and prefix all come from the structure, so a chain a.b.c
 * resolves back to a. Two parallel equality schemes exist: Equals with GetHashCode, and SafeEquals
 * with GetSafeHashCodeValue, which recurse through the structure's matching methods.
 */
using System;
using System.Collections.Generic;

using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.Expressions
{
    public sealed class DatatypeAccess : LValue
    {
        private readonly LValue structure;
        private readonly String memberName;

        /// <summary>
        /// Without an explicit location, the access takes the location of its structure operand.
        /// </summary>
        public DatatypeAccess(LValue structure, String memberName, ILocation location = null) : base(location ?? structure.Location)
        {
            if (structure == null)
            {
                throw new ArgumentNullException("structure");
            }
            if (memberName == null)
            {
                throw new ArgumentNullException("memberName");
            }

            this.structure = structure;
            this.memberName = memberName;
        }

        public override void GetObjectData(ISerializer serializer)
        {
            serializer.AddValue("op", "da");
            serializer.AddValue("exp", this.structure);
            serializer.AddValue("member", memberName);
        }

        /// <summary>
        /// Checks run in order: "exp" is present, readable, not null and an l-value; then "member"
        /// is present, readable and a valid identifier. The first failure throws, and every error
        /// except a missing attribute points at the attribute's own path.
        /// </summary>
        internal static DatatypeAccess Deserialize(IDeserializer deserializer, Location location)
        {
            var dp = (IDocumentPart)deserializer.GetContextValue("document-part");
            var source = new SerializationLocation(dp, location);
            if (!deserializer.HasValue("exp"))
            {
                throw new ErrorException(String.Empty,
                    "A datatype member access must have an \"exp\" attribute.", source);
            }
            if (!deserializer.TryGetValue<Expression>("exp", out Expression expression))
            {
                throw new ErrorException(String.Empty,
                    "Error reading the \"exp\" attribute of a datatype member access.",
                    new SerializationLocation(dp, location.PushOnPath("exp")));
            }
            if (expression == null)
            {
                throw new ErrorException(String.Empty,
                    "The \"exp\" attribute of a datatype member access must not be null.",
                    new SerializationLocation(dp, location.PushOnPath("exp")));
            }
            // A non-assignable expression, such as a Boolean literal, is rejected here because the
            // constructor takes an LValue.
            if (!(expression is LValue operand))
            {
                throw new ErrorException(String.Empty,
                    "Invalid value for the \"exp\" attribute of a datatype member access.",
                    new SerializationLocation(dp, location.PushOnPath("exp")));
            }
            if (!deserializer.HasValue("member"))
            {
                throw new ErrorException(String.Empty,
                    "A datatype member access must have a \"member\" attribute.", source);
            }
            if (!deserializer.TryGetValue<String>("member", out String member))
            {
                throw new ErrorException(String.Empty,
                    "Error reading the \"member\" attribute of a datatype member access.",
                    new SerializationLocation(dp, location.PushOnPath("member")));
            }
            if (!SerializationHelpers.IsIdentifier(member))
            {
                throw new ErrorException(String.Empty,
                    "Invalid identifier.", new SerializationLocation(dp, location.PushOnPath("member")));
            }
            return new DatatypeAccess(operand, member, source);
        }

        /// <summary>
        /// Only the structure is a child; the member name is plain text, not an expression.
        /// </summary>
        public override IEnumerable<Expression> Children
        {
            get
            {
                yield return this.structure;
            }
        }

        public override VariableSymbol RootVariable => this.structure.RootVariable;

        /// <summary>
        /// The member name adds no evaluated operands, so the r-value children are exactly those of
        /// the structure.
        /// </summary>
        public override IEnumerable<Expression> RValueChildren => this.structure.RValueChildren;

        public override ValueSymbolType Type
        {
            get
            {
                // Assumes IsValid passed: the cast throws for a structure that is not a datatype,
                // and an unknown name makes IndexOf return a negative index.
                var type = (Datatype)this.structure.Type;
                return type.Members[type.IndexOf(this.memberName)].Type;
            }
        }

        public override Boolean IsValid(ComponentErrorHandler eh)
        {
            var first = base.IsValid(eh);
            var second = true;
            if (first)
            {
                // The two errors exclude each other: the member lookup runs only once the
                // structure is known to be a datatype.
                if (!(this.structure.Type is Datatype type))
                {
                    eh(String.Empty,
                        "Type error: expected datatype, found \"" + this.structure.Type + "\".", Severity.Error,
                        this.structure.Location);
                    second = false;
                }
                else if (type.IndexOf(this.memberName) < 0)
                {
                    eh(String.Empty,
                        "No member named \"" + memberName + "\" exists in datatype \"" + type.Name + "\".",
                        Severity.Error, this.Location);
                    second = false;
                }
            }
            return first & second;
        }

        public override Int32 GetHashCode()
        {
            // Mixes in the member name before the structure: (seed + name hash) * 31 + structure
            // hash.
            return (-574387629 + this.memberName.GetHashCode()) * 31 + this.structure.GetHashCode();
        }

        public override Boolean Equals(Expression element)
        {
            if (ReferenceEquals(this, element))
            {
                return true;
            }
            if (!(element is DatatypeAccess c))
            {
                return false;
            }
            // Names are compared with string ==, which is ordinal and case-sensitive, so "X" and
            // "x" are different members.
            return this.memberName == c.memberName && this.structure.Equals(c.structure);
        }

        public LValue Structure => this.structure;
        public String MemberName => this.memberName;

        public override String ToString()
        {
            // Prints only the member suffix, such as ".x", without the structure.
            return "." + MemberName;
        }

        public override Boolean SafeEquals(LValue element)
        {
            // Same shape as Equals but recursing through SafeEquals, and without the same-instance
            // shortcut.
            if (!(element is DatatypeAccess c))
            {
                return false;
            }
            return this.memberName == c.memberName && this.structure.SafeEquals(c.structure);
        }

        protected override Int32 GetSafeHashCodeValue()
        {
            // Seeded with 1, giving 31 * (31 * 1 + name hash) + the structure's GetSafeHashCode.
            var hash = 1;
            hash = 31 * hash + this.memberName.GetHashCode();
            hash = 31 * hash + this.structure.GetSafeHashCode();
            return hash;
        }

        /// <summary>
        /// For a.b the prefix is a, so code can walk an access chain outward one step at a time.
        /// </summary>
        public override LValue Prefix => this.structure;

        protected internal override TResult Accept<TState, TResult>(ExpressionComputation<TState, TResult> computation,
            TState state)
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
