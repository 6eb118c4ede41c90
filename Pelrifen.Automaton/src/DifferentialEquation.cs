using System;
using System.Collections.Generic;
using System.Linq;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Automaton {
    /// <summary> Provides helpers for the <see cref="DifferentialEquation"/> class.</summary>
    public static class DifferentialEquationExtensions {
        /// <summary> Separates the specified <see cref="Expression"/> on all <see cref="DifferentialEquation"/> instances and some remainder <see cref="Expression"/>.</summary>
        /// <param name="invariant"> The <see cref="Expression"/> to separate.</param>
        /// <param name="eqClass"> Determines whether the expression shall be parsed for an hybrid automaton or a hybrid process algebra.</param>
        /// <returns> A <see cref="Pair{First,Second}"/> instance of an <see cref="Expression"/> for the remainder clauses of the invariant after separation and an array of numbered <see cref="DifferentialEquation"/> clauses.</returns>
        /// <exception cref="ErrorException"> The differential equation clause(s) of the invariant does not obey the rules given to the <see cref="DifferentialEquation"/> constructor.</exception>
        public static Pair<Expression, DifferentialEquation[]> ExtractDifferentialEquations(this Expression invariant, DifferentialEquationClass eqClass = DifferentialEquationClass.Automaton) {
            List<DifferentialEquation> clocks = new List<DifferentialEquation>();
            List<Expression> otherClauses = new List<Expression>();
            // Each conjunctive clause either becomes a differential equation or is kept unchanged
            // for the remainder. Parse throws on clauses that involve a derivative but are not a
            // supported equation, so such a clause stops the extraction instead of falling into
            // the remainder.
            foreach(Expression exp in invariant.ToCNFClauses(default(ExpressionClasses))) {
                DifferentialEquation clock = DifferentialEquation.Parse(exp, eqClass);
                if(clock == null) {
                    otherClauses.Add(exp);
                } else {
                    clocks.Add(clock);
                }
            }

            // The remainder is rebuilt at the invariant's location. The equations keep the order
            // of their clauses.
            return Pair.Create(NormalForms.ImplodeCNF(otherClauses, invariant.Location), clocks.ToArray());
        }
    }

    ///<summary>Represents a differential equation of a continuous variable.</summary>
    public sealed class DifferentialEquation {
        private readonly VariableSymbol variable;
        private readonly Expression derivative;
        private readonly ILocation location;

        ///<summary>Initializes a new instance of the DifferentialEquation class.</summary>
        ///<param name="variable">The variable that is derived by this DifferentialEquation.</param>
        ///<param name="derivative">The derivative for variable.</param>
        ///<param name="location">The location of this instance.</param>
        ///<exception cref="ArgumentNullException">variable<para>-or-</para><para>derivative</para><para>-or-</para><para>location</para></exception>
        public DifferentialEquation(VariableSymbol variable, Expression derivative, ILocation location) {
            if (variable == null) {
                throw new ArgumentNullException("variable");
            }

            if (derivative == null) {
                throw new ArgumentNullException("derivative");
            }

            if (location == null) {
                throw new ArgumentNullException("location");
            }

            this.variable = variable;
            this.derivative = derivative;
            this.location = location;
        }

        ///<summary>Parses the specified Expression clause for a differential equation.</summary>
        ///<param name="clause">The clause to parse.</param>
        ///<param name="eqClass">Specifies the equation kind to extract.</param>
        ///<returns>Returns a DifferentialEquation instance on success, null otherwise.</returns>
        ///<exception cref="ArgumentNullException">clause</exception>
        ///<exception cref="ErrorException">The expression is no valid continuous variable definition.</exception>
        ///<exception cref="ArgumentException">If clause is a BooleanAnd.</exception>
        public static DifferentialEquation Parse(Expression clause, DifferentialEquationClass eqClass) {
            if (clause == null) {
                throw new ArgumentNullException("clause");
            }

            // A clause without any derivative is not an equation; null tells the caller to keep it
            // as an ordinary constraint.
            if ((clause.ExpressionClass & ExpressionClasses.Derivative) != ExpressionClasses.Derivative) {
                return null;
            }

            // Conjunctions should already have been split into clauses, so receiving one is a
            // caller error rather than a model error.
            if (clause is BooleanAnd) {
                throw new ArgumentException();
            }

            Equal eq = clause as Equal;
            // Only an equality with a derivative on exactly one side is accepted.
            if (eq == null || (((eq.Left.ExpressionClass & ExpressionClasses.Derivative) == ExpressionClasses.Derivative) && ((eq.Right.ExpressionClass & ExpressionClasses.Derivative) == ExpressionClasses.Derivative))) {
                throw new ErrorException(string.Empty, "Unsupported differential equation.", clause.Location);
            }

            Derivative deriv;
            Expression valExp;
            // The derivative may stand on either side, and the other side becomes the value
            // expression; both orders produce the same equation.
            if ((eq.Left.ExpressionClass & ExpressionClasses.Derivative) == ExpressionClasses.Derivative) {
                deriv = eq.Left as Derivative;
                valExp = eq.Right;
            } else {
                deriv = eq.Right as Derivative;
                valExp = eq.Left;
            }

            // This rejects a side that contains a derivative without being one itself, such as a
            // derivative inside a larger expression.
            if (deriv == null) {
                throw new ErrorException(string.Empty, "Unsupported differential equation.", clause.Location);
            }

            if ((valExp.ExpressionClass & ExpressionClasses.Nondeterministic) == ExpressionClasses.Nondeterministic) {
                throw new ErrorException(string.Empty, "Unsupported differential equation: the derivative value expression must not be nondeterministic.", clause.Location);
            }

            if ((valExp.ExpressionClass & ExpressionClasses.Sampled) == ExpressionClasses.Sampled) {
                throw new ErrorException(string.Empty, "Unsupported differential equation: the derivative value expression must not contain sampling expressions.", clause.Location);
            }

            // Only automata forbid clocks and continuous variables in the value expression; the
            // other equation class allows them.
            if (eqClass == DifferentialEquationClass.Automaton) {
                if ((valExp.ExpressionClass & ExpressionClasses.Clocked) == ExpressionClasses.Clocked) {
                    throw new ErrorException(string.Empty, "Unsupported differential equation: the derivative value expression must not reference clocks.", clause.Location);
                }

                if ((valExp.ExpressionClass & ExpressionClasses.Continuous) == ExpressionClasses.Continuous) {
                    throw new ErrorException(string.Empty, "Unsupported differential equation: the derivative value expresssion must not reference continuous variables.", clause.Location);
                }
            }

            // The equation takes the clause's location, not the location of the whole invariant,
            // so errors point at the exact clause.
            return new DifferentialEquation(deriv.Variable.Variable, valExp, clause.Location);
        }

        ///<summary>Gets the variable that is derived.</summary>
        public VariableSymbol Variable {
            get {
                return this.variable;
            }
        }

        ///<summary>Gets the derivative for the variable.</summary>
        public Expression Derivative {
            get {
                return this.derivative;
            }
        }

        ///<summary>Gets the location of this instance.</summary>
        public ILocation Location {
            get {
                return this.location;
            }
        }
    }
}
