using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Pelrifen.Exploration.Formulas
{
    /// <summary>
    /// Base of the symbolic formulas: booleans, numbers, open constants, variables, intervals and
    /// operations over them.
    /// </summary>
    public abstract class Formula : IEquatable<Formula>
    {
        /// <summary>
        /// Writes the kind byte, then the formula's own data.
        /// </summary>
        public abstract void Serialize(BinaryWriter writer);

        /// <summary>
        /// Reads the kind byte and hands the rest to the Deserialize of that kind.
        /// </summary>
        public static Formula Deserialize(BinaryReader reader)
        {
            switch ((FormulaType)reader.ReadByte())
            {
                case FormulaType.Boolean:
                    return Boolean.Deserialize(reader);
                case FormulaType.Constant:
                    return Constant.Deserialize(reader);
                case FormulaType.Interval:
                    return Interval.Deserialize(reader);
                case FormulaType.Number:
                    return Number.Deserialize(reader);
                case FormulaType.Operation:
                    return Operation.Deserialize(reader);
                case FormulaType.Variable:
                    return Variable.Deserialize(reader);
                default:
                    throw new InvalidDataException();
            }
        }

        public abstract Formula Optimize();

        /// <summary>
        /// Indices of the variables that occur in the formula.
        /// </summary>
        public virtual IEnumerable<int> Variables => Enumerable.Empty<int>();

        public virtual bool Contains(Operator op) => false;

        public virtual bool ContainsInterval => false;

        /// <summary>
        /// Leaves are handed to the replacement as they are.
        /// </summary>
        public virtual Formula Replace(Func<Formula, Formula> replacement) => replacement(this);

        public abstract object Evaluate(Func<int, object> variableValues);

        public abstract System.Linq.Expressions.Expression Compile(Func<int, System.Linq.Expressions.Expression> getVariableAccessExpression);

        /// <summary>
        /// Adds the clauses of the formula's conjunctive normal form. Returns false when the
        /// formula is unsatisfiable; a formula that adds no clause is valid.
        /// </summary>
        protected internal virtual bool GetCNFClauses(HashSet<Formula> clauses)
        {
            clauses.Add(this);
            return true;
        }

        /// <summary>
        /// Adds the clauses of the formula's disjunctive normal form. Returns false when the
        /// formula is valid; a formula that adds no clause is unsatisfiable.
        /// </summary>
        protected internal virtual bool GetDNFClauses(HashSet<Formula> clauses)
        {
            clauses.Add(this);
            return true;
        }

        /// <summary>
        /// The clauses whose conjunction is the formula: none for true, a single false for an
        /// unsatisfiable formula.
        /// </summary>
        public Formula[] GetConjunctiveClauses()
        {
            var clauses = new HashSet<Formula>();
            if (!GetCNFClauses(clauses))
                return new Formula[] { Boolean.False };
            return clauses.ToArray();
        }

        /// <summary>
        /// Negation normal form; with negate set, of the formula's negation.
        /// </summary>
        public virtual Formula ToNNF(bool negate = false)
        {
            if (negate == false)
                return this;
            return new Operation(Operator.Not, new Formula[] { this });
        }

        public abstract void Format(ITextStream stream, OperatorInfo opInfo, Func<int, string> getVariableName, Func<int, string> getConstantName, IFormatProvider provider);

        public abstract bool Equals(Formula other);

        public sealed override bool Equals(object obj) => obj is Formula formula && Equals(formula);

        public abstract override int GetHashCode();
    }
}
