/*
 * Rewrites a boolean expression as a formula over numbered literals, where each literal is a
 * subexpression whose non-shared variables belong to at most one automaton. The expression is
 * first converted to negation normal form, and then Or and And nodes are split recursively. A
 * subexpression that is local to a single owner stays whole as a literal. Operators are then
 * remapped through the supplied mapping. The result is null when some part cannot be split or when
 * an operator has no mapping. Literal numbers are finally mapped into a dictionary of expressions
 * that is shared across calls.
 */
using Pelrifen.Automaton;
using Pelrifen.Exploration.Formulas;
using Pelrifen.Expressions;
using System;
using System.Collections.Generic;

namespace Pelrifen.StateSpace
{
    /// <summary>
    /// Variable i in Formula stands for literal i. LiteralOwners[i] is the owner index found for
    /// that literal, and LiteralIndices[i] is its position in the shared expressions dictionary.
    /// </summary>
    public sealed class ComponentisedExpression
    {
        public Formula Formula { get; }
        public int[] LiteralOwners { get; }
        public int[] LiteralIndices { get; }

        public ComponentisedExpression(Formula formula, int[] literalOwners, int[] literalIndices)
        {
            if (formula == null)
                throw new ArgumentNullException(nameof(formula));
            if (literalOwners == null)
                throw new ArgumentNullException(nameof(literalOwners));
            if (literalIndices == null)
                throw new ArgumentNullException(nameof(literalIndices));

            Formula = formula;
            LiteralOwners = literalOwners;
            LiteralIndices = literalIndices;
        }

        public static ComponentisedExpression ComponentiseExpression(
            Expression expression,
            StateProjections projections,
            Func<Operator, Operator?> operatorMapping,
            Dictionary<Expression, int> expressionsDict)
        {
            // literalIndices numbers literal expressions in the order they are found, starting at
            // 0. literalOwners maps each of those numbers to its owner.
            var literalIndices = new Dictionary<Expression, int>();
            var literalOwners = new Dictionary<int, int>();
            var automataComposition = projections.Model.AutomataComposition;
            var compFormula = ComponentiseExpression(
                automataComposition,
                projections.VariableProjections,
                Expressions.NormalForms.ToNNF(expression),
                literalIndices,
                literalOwners);
            if (compFormula == null)
                return null;

            // The local numbers are 0 to Count-1 with no gaps, so the owners fit straight into a
            // dense array.
            var literalOwnersA = new int[literalIndices.Count];
            for (var i = 0; i < literalOwnersA.Length; i++)
                literalOwnersA[i] = literalOwners[i];

            try
            {
                // An unmapped operator is signalled by an exception carrying a fixed message,
                // which aborts the Replace traversal. The catch below turns that message into a
                // null result and rethrows every other exception.
                compFormula = compFormula.Replace(f =>
                {
                    if (f is Operation op)
                    {
                        var newOperator = operatorMapping(op.Operator);
                        if (newOperator == null)
                            throw new Exception("Unsupported operator.");
                        return new Operation(newOperator.Value, op.Operands);
                    }

                    return f;
                });
            }
            catch (Exception ee)
            {
                if (ee.Message == "Unsupported operator.")
                    return null;

                throw;
            }

            var literalIndicesA = new int[literalIndices.Count];
            // A literal missing from the shared dictionary gets the next free index. For example,
            // a dictionary with 3 entries gives a new literal index 3. The same literal expression
            // therefore gets the same index in every expression that uses the dictionary.
            foreach (var literal in literalIndices)
            {
                if (!expressionsDict.ContainsKey(literal.Key))
                    expressionsDict.Add(literal.Key, expressionsDict.Count);

                literalIndicesA[literal.Value] = expressionsDict[literal.Key];
            }

            return new ComponentisedExpression(compFormula, literalOwnersA, literalIndicesA);
        }

        /// <summary>
        /// Returns a Variable for a known or local subexpression, an Operation for a splittable Or
        /// or And, and null otherwise. A null from either operand makes the whole result null.
        /// </summary>
        private static Formula ComponentiseExpression(
            AutomataComposition automataComposition,
            ICollection<VariableSymbol>[] variableProjections,
            Expression expression,
            Dictionary<Expression, int> literalIndices,
            Dictionary<int, int> literalOwners)
        {
            // Check if expression is known as atom
            if (literalIndices.ContainsKey(expression))
                return new Variable(literalIndices[expression]);

            // or if the expression is local to an automaton (i.e., determine owner)
            var owner = GetExpressionComponent(automataComposition, variableProjections, expression);
            if (owner != null)
            {
                // The owner is stored under literalIndices.Count before the expression is added,
                // so both dictionaries use the same new number.
                literalOwners.Add(literalIndices.Count, owner.Value);
                literalIndices.Add(expression, literalIndices.Count);
                return new Variable(literalIndices[expression]);
            }

            // Check for expression structure
            if (expression is BooleanOr disjunction)
            {
                var compDisjLeft = ComponentiseExpression(automataComposition, variableProjections, disjunction.Left, literalIndices, literalOwners);
                var compDisjRight = ComponentiseExpression(automataComposition, variableProjections, disjunction.Right, literalIndices, literalOwners);
                if (compDisjLeft == null || compDisjRight == null)
                    return null;
                return new Operation(Operator.Or, compDisjLeft, compDisjRight);
            }

            if (expression is BooleanAnd conjunction)
            {
                var compConjLeft = ComponentiseExpression(automataComposition, variableProjections, conjunction.Left, literalIndices, literalOwners);
                var compConjRight = ComponentiseExpression(automataComposition, variableProjections, conjunction.Right, literalIndices, literalOwners);
                if (compConjLeft == null || compConjRight == null)
                    return null;
                return new Operation(Operator.And, compConjLeft, compConjRight);
            }

            // A subexpression that is neither local nor an Or or And cannot be split, so the whole
            // result becomes null.
            return null;
        }

        /// <summary>
        /// variableProjections[0] holds shared variables, which are ignored, and
        /// variableProjections[i + 1] holds those of automaton i. The result is null when variables
        /// from two different automata occur. It is -1 when every variable is shared or there are
        /// none, and -1 is not null, so such an expression still becomes a literal with owner -1.
        /// </summary>
        private static int? GetExpressionComponent(
            AutomataComposition automataComposition,
            ICollection<VariableSymbol>[] variableProjections,
            Expression expression)
        {
            var owner = -1;

            foreach (var variable in expression.Variables)
            {
                if (variableProjections[0].Contains(variable))
                    continue;

                for (var i = 0; i < automataComposition.Automata.Length; i++)
                {
                    if (variableProjections[i + 1].Contains(variable))
                    {
                        // The first automaton that holds a variable becomes the owner. A variable
                        // held by any other automaton makes the result null.
                        if (owner == -1)
                            owner = i;
                        else if (owner != i)
                            return null;
                    }
                }
            }

            return owner;
        }
    }
}
