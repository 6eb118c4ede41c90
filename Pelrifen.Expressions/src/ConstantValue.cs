/*
 * Represents one of two built-in real constants, π or e. It round-trips through a "constant"
 * attribute whose text is "π" or "e": GetObjectData writes that text, and Deserialize accepts only
 * those two spellings. Its type is always real, and RationalApproximation supplies a fraction for
 * code that needs a rational value instead of the symbol.
 */
using System;

using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.Expressions
{
    public sealed class ConstantValue : Expression
    {
        /// <summary>
        /// These names, "PI" and "E", differ from the serialized spellings "π" and "e".
        /// </summary>
        public static readonly string[] BuiltInConstants = new[] { "PI", "E" };

        private readonly MathematicalConstant value;

        public ConstantValue(MathematicalConstant value, ILocation location) : base(location)
        {
            this.value = value;
        }

        public override void GetObjectData(ISerializer serializer)
        {
            // Any value other than Pi is written as "e".
            serializer.AddValue("constant", this.value == MathematicalConstant.Pi ? "π" : "e");
        }

        public static ConstantValue Deserialize(IDeserializer deserializer, Location location)
        {
            var dp = (IDocumentPart)deserializer.GetContextValue("document-part");
            var source = new SerializationLocation(dp, location);
            // A failed read and a null result are reported separately, both at the attribute's
            // path; after that only exact, case-sensitive matches pass, so "pi" or "E" is rejected
            // as unsupported.
            if (!deserializer.TryGetString("constant", out String c))
            {
                throw new ErrorException(String.Empty,
                    "Error reading the \"constant\" attribute of a mathematical constant expression.",
                    new SerializationLocation(dp, location.PushOnPath("constant")));
            }
            if (c == null)
            {
                throw new ErrorException(String.Empty,
                    "The \"constant\" attribute of a mathematical constant expression must not be null.",
                    new SerializationLocation(dp, location.PushOnPath("constant")));
            }
            if (c != "π" && c != "e")
            {
                throw new ErrorException(String.Empty,
                    "Unsupported mathematical constant \"" + c + "\".", new SerializationLocation(dp, location.PushOnPath("constant")));
            }
            // After validation, "π" maps to Pi and the only other accepted text maps to E.
            var value = c == "π" ? MathematicalConstant.Pi : MathematicalConstant.E;
            return new ConstantValue(value, source);
        }

        public override ValueSymbolType Type => RealType.Instance;

        public override Boolean IsValid(ComponentErrorHandler eh)
        {
            return true;
        }

        public override Boolean Equals(Expression element)
        {
            if (ReferenceEquals(this, element))
            {
                return true;
            }

            if (!(element is ConstantValue c))
            {
                return false;
            }

            // Compares the enum only; location is ignored, in line with the hash below.
            return c.value == this.value;
        }

        public override Int32 GetHashCode()
        {
            return 245003279 + this.value.GetHashCode();
        }

        public MathematicalConstant Value => this.value;

        public Rational RationalApproximation
        {
            get
            {
                // 355/113 ≈ 3.1415929, within about 3e-7 of π.
                if (this.value == MathematicalConstant.Pi)
                {
                    return new Rational(355L, 113L);
                }
                // Every value other than Pi takes this fraction.
                return new Rational(848456353L, 312129649L);
            }
        }

        public override String ToString()
        {
            // Matches GetObjectData: only Pi prints as "π", everything else as "e".
            if (this.value != MathematicalConstant.Pi)
            {
                return "e";
            }
            return "π";
        }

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
