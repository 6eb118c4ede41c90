using System;
using System.Collections.Generic;
using System.Linq;
using Pelrifen.Modularity;

namespace Pelrifen.Expressions
{
    /// <summary>
    /// Extension methods for the <see cref="Assignment" /> class.
    /// </summary>
    public static class AssignmentExtensions
    {
        /// <summary>
        /// Gets the component of an assignment representing the extra operation
        /// that is done if there is an operator assignment, as well as an indication
        /// if this is a commutative operator assignment, if the assignment
        /// has the right form, and <c>null</c> otherwise.
        /// </summary>
        /// <param name="assignment">An atomic assignment.</param>
        /// <returns>
        /// The expression in the atomic assignment that must be applied to the
        /// l-value of that atomic assignment when the assignment is executed,
        /// the type of the operator, and <c>null</c> if the atomic assignment
        /// is not an operator assignment.
        /// </returns>
        public static Tuple<Expression, Type> IsOperatorAssignment(this Assignment assignment)
        {
            // The assignment is an operator assignment only when the right side is a binary
            // operator that has the l-value itself as one operand. The nullable flag records which
            // side it is on, true for left and false for right.
            var inner = assignment.Right as BinaryOperator;
            var isCommutativeOperatorAssignment =
                inner == null ? (bool?)null :
                inner.Left.Equals(assignment.Left) ? true :
                inner.Right.Equals(assignment.Left) ? false : (bool?)null;

            // With the l-value on the right, as in x = a - x, the form is accepted only when the
            // operator is commutative, so it can be read as x = x op a.
            if (!isCommutativeOperatorAssignment.HasValue || (!isCommutativeOperatorAssignment.Value && !inner.IsCommutative))
            {
                // Not a well-formed operator assignment.
                return null;
            }

            // The operand that is not the l-value is returned, together with the operator's
            // runtime type.
            return Tuple.Create(
                isCommutativeOperatorAssignment.Value ? inner.Right : inner.Left,
                inner.GetType());
        }

        /// <summary>
        /// Sequentializes a set of atomic assignments to be executed after another
        /// set of atomic assignments.
        /// </summary>
        /// <param name="first">
        /// An enumerable of sequentialized atomic assignments that are to be
        /// executed before the atomic assignments to be passed as
        /// <paramref name="second" />.
        /// </param>
        /// <param name="second">
        /// An enumerable of atomic assignments that are to be executed after
        /// all atomic assignments that are passed as <paramref name="first" />.
        /// </param>
        /// <returns>
        /// An array of sequentialized atomic assignments.
        /// </returns>
        public static Assignment[] Sequence(this IEnumerable<Assignment> first, IEnumerable<Assignment> second)
        {
            if (first == null)
            {
                throw new ArgumentNullException(nameof(first));
            }

            if (second == null)
            {
                throw new ArgumentNullException(nameof(second));
            }

            // If either side is empty, the other is returned as it is, without any consistency
            // checks or index rewriting.
            if (!first.Any())
            {
                return second.ToArray();
            }

            if (!second.Any())
            {
                return first.ToArray();
            }

            // The sequentializer requires every assignment in first to share one index; otherwise
            // its constructor throws InvalidOperationException.
            var sequentializer = new AssignmentSequentializer(first);
            sequentializer.AddSubsequentAssignmentSet(second);
            return sequentializer.Assignments.ToArray();
        }

        /// <summary>
        /// Maintains state of the sequentialization of a set of atomic
        /// assignments.
        /// </summary>
        private sealed class AssignmentSequentializer : ExpressionTransformer
        {
            /// <summary>
            /// Assignment index of the first set of atomic assignments.
            /// </summary>
            private readonly int firstIndex;

            /// <summary>
            /// For every variable that occurs in a left-hand side of an atomic
            /// assignment, this maps the variable to the number of atomic
            /// assignments in which the variable occurs.
            /// </summary>
            private Dictionary<VariableSymbol, int> variables =
                new Dictionary<VariableSymbol, int>();

            /// <summary>
            /// For every left-hand side of an atomic assignment, this maps the
            /// left-hand side to the atomic assignment.
            /// </summary>
            private Dictionary<LValue, Assignment> assignments =
                new Dictionary<LValue, Assignment>();

            /// <summary>
            /// Constructs a sequentializer for the given assignment indices.
            /// </summary>
            /// <param name="firstAssignments">First atomic assignments.</param>
            public AssignmentSequentializer(IEnumerable<Assignment> firstAssignments)
            {
                // Every assignment in the first set must share one index, and that index is given
                // to all sequenced results. The GetValueOrDefault below yields zero only if the
                // set is empty.
                int? firstIndex = null;
                foreach (var assignment in firstAssignments)
                {
                    if (!firstIndex.HasValue)
                    {
                        firstIndex = assignment.Index;
                    }
                    else if (firstIndex.Value != assignment.Index)
                    {
                        throw new InvalidOperationException();
                    }

                    // The count per root variable lets the check in Transform(LValue) reject reads
                    // of a variable that was only partly assigned in the first set.
                    var rootVar = assignment.Left.RootVariable;
                    if (this.variables.ContainsKey(rootVar))
                    {
                        this.variables[rootVar]++;
                    }
                    else
                    {
                        this.variables.Add(rootVar, 1);
                    }

                    if (this.assignments.ContainsKey(assignment.Left))
                    {
                        // Duplicate identical assignments to one l-value are merged; conflicting
                        // right-hand sides for the same l-value are an error.
                        if (!this.assignments[assignment.Left].Right.Equals(assignment.Right))
                        {
                            throw new ErrorException(string.Empty, "Cannot assign different right-hand sides to the same left-hand side in one set of atomic assignments.", assignment.Location);
                        }
                    }
                    else
                    {
                        this.assignments.Add(assignment.Left, assignment);
                    }
                }

                this.firstIndex = firstIndex.GetValueOrDefault();
            }

            /// <summary>
            /// Adds a second set of atomic assignments to the sequentializer.
            /// The second set of atomic assignments are to be executed after
            /// the initial set of atomic assignments.
            /// </summary>
            /// <param name="secondAssignments">Second atomic assignments.</param>
            public void AddSubsequentAssignmentSet(IEnumerable<Assignment> secondAssignments)
            {
                // Clone the assignment set in case we run into a runtime
                // exception. In that case, the original assignment set must
                // remain intact.
                var tempVariables = new Dictionary<VariableSymbol, int>(this.variables);
                var tempAssignments = new Dictionary<LValue, Assignment>(this.assignments);

                foreach (var assignment in secondAssignments)
                {
                    Assignment transformed;
                    try
                    {
                        // The second assignment is rewritten in terms of the values before the
                        // first set: reads of l-values assigned by the first set are replaced by
                        // their right-hand sides, and the result takes the first set's index. Any
                        // failure, including unsupported l-value forms, is reported as one
                        // sequentialisation error.
                        transformed = new Assignment(this.TransformInsideLValue(assignment.Left), this.DoTransform(assignment.Right), this.firstIndex, assignment.Location);
                    }
                    catch
                    {
                        throw new ErrorException(string.Empty, "Unable to sequentialise assignments.", assignment.Location);
                    }

                    // First determine all left-hand-side/right-hand-side pairs
                    // that have the same left-hand side or one of its prefixes.
                    var toBeRemoved = new HashSet<Assignment>();
                    // This loop goes over this.assignments, not the temporary copy, so the second
                    // set is always matched against the first set alone.
                    foreach (var first in this.assignments.Values)
                    {
                        var firstLeft = first.Left;
                        // The loop walks up the prefixes of each first-set l-value, so assigning
                        // a[i] in the second set also overrides a first-set assignment to a[i].f.
                        do
                        {
                            if (transformed.Left.Equals(firstLeft))
                            {
                                toBeRemoved.Add(first);

                                if (tempAssignments.Remove(first.Left))
                                {
                                    var removedRootVar = first.Left.RootVariable;
                                    // The root variable count is decremented only when the removal
                                    // actually happened, so a first-set entry already removed by
                                    // an earlier second-set assignment is not counted twice.
                                    if (--tempVariables[removedRootVar] == 0)
                                    {
                                        tempVariables.Remove(removedRootVar);
                                    }
                                }

                                break;
                            }

                            var prefix = firstLeft.Prefix;
                            firstLeft = prefix;
                        }
                        while (firstLeft != null);
                    }

                    // All the determined assignments will be "overwritten" by the assignment
                    // in the body of the loop. However, there must not be another
                    // remaining left-hand side with the same root variable.
                    var rootVar = transformed.Left.RootVariable;
                    // Any first-set assignment that remains and shares the root variable would
                    // have to be combined with a partial overwrite, which is not supported, so it
                    // is rejected.
                    if (this.assignments.Values
                        .Except(toBeRemoved)
                        .Select(firstAssgn => firstAssgn.Left.RootVariable)
                        .Any(firstRootVar => firstRootVar == rootVar))
                    {
                        throw new ErrorException(string.Empty, "Unable to sequentialise assignments.", assignment.Location);
                    }

                    // At this point, we can rest assured that the root variable
                    // matches no remaining assignments that are to be executed in the first
                    // set. Simply register the new assignment.
                    if (tempVariables.ContainsKey(rootVar))
                    {
                        tempVariables[rootVar]++;
                    }
                    else
                    {
                        tempVariables.Add(rootVar, 1);
                    }

                    // An equal assignment that is already present is tolerated, which lets the
                    // second set repeat itself.
                    if (!tempAssignments.ContainsKey(transformed.Left))
                    {
                        tempAssignments.Add(transformed.Left, transformed);
                    }
                    else if (!tempAssignments[transformed.Left].Equals(transformed))
                    {
                        // This should never happen.
                        throw new ErrorException(string.Empty, "Inconsistent assignments.", assignment.Location);
                    }
                }

                // The updated maps are committed only after every assignment has succeeded, so any
                // exception leaves the sequentializer unchanged.
                this.variables = tempVariables;
                this.assignments = tempAssignments;
            }

            /// <summary>
            /// Gets the sequentialized atomic assignments.
            /// </summary>
            public IEnumerable<Assignment> Assignments
            {
                get
                {
                    return this.assignments.Values;
                }
            }

            /// <summary>
            /// Transforms the sub-expressions of an l-value.
            /// </summary>
            /// <param name="element">The l-value to be transformed.</param>
            /// <returns>
            /// The transformed l-value.
            /// </returns>
            private LValue TransformInsideLValue(LValue element)
            {
                // The variable at the root of an l-value is the write target and is kept as it is.
                // Only the subexpressions inside it, such as array indexers, are rewritten to
                // values from before the first set.
                if (element is VariableReference variableReference)
                {
                    return variableReference;
                }

                if (element is ArrayAccess arrayAccess)
                {
                    return new ArrayAccess(this.TransformInsideLValue(arrayAccess.Array), this.DoTransform(arrayAccess.Indexer), arrayAccess.Location);
                }

                if (element is DatatypeAccess datatypeAccess)
                {
                    return new DatatypeAccess(this.TransformInsideLValue(datatypeAccess.Structure), datatypeAccess.MemberName, datatypeAccess.Location);
                }

                if (element is OptionAccess optionAccess)
                {
                    return new OptionAccess(this.TransformInsideLValue(optionAccess.Variable), optionAccess.Location);
                }

                throw new NotSupportedException();
            }

            /// <summary>
            /// Transforms a function call.
            /// </summary>
            /// <param name="element">Function call to be transformed.</param>
            /// <returns>
            /// If not all uses of variables within the function call have been
            /// rewritten due to atomic assignments, an exception is thrown.
            /// Otherwise, the unmodified function call is returned.
            /// </returns>
            protected internal override Expression Transform(FunctionCall element)
            {
                // A function call may read variables indirectly, so any call that touches a
                // variable assigned in the first set cannot be rewritten and is refused.
                if (element.Variables.Any(this.variables.ContainsKey))
                {
                    throw new ErrorException(string.Empty, "Unable to sequentialise assignments due to function call.", element.Location);
                }

                return element;
            }

            /// <summary>
            /// Transforms an l-value.
            /// </summary>
            /// <param name="element">L-value to be transformed.</param>
            /// <returns>
            /// If the l-value contains sampling expression or a nondeterminism
            /// expression, an exception is thrown.
            /// If the l-value is assigned to by one of the assignments of the
            /// first assignment set, the right-hand side of the atomic assignment,
            /// which overrides the assignment, is returned.
            /// If the l-value has a prefix that is not overridden in the first
            /// assignment set, the l-value itself is returned. It is not possible
            /// for an l-value to be partially overridden in the first assignment
            /// set. That either means that the l-value variable is not assigned
            /// to in the first assignment set.
            /// </returns>
            protected internal override Expression Transform(LValue element)
            {
                if (this.assignments.ContainsKey(element))
                {
                    var rhs = this.assignments[element].Right;
                    // A sampling or nondeterministic right-hand side cannot be copied into a later
                    // expression, since each copy could evaluate to a different value.
                    if ((rhs.ExpressionClass & ExpressionClasses.ContainsSampling) == ExpressionClasses.ContainsSampling)
                    {
                        throw new ErrorException(string.Empty, "Unable to sequentialise assignments due to sampling expression.", rhs.Location);
                    }

                    if ((rhs.ExpressionClass & ExpressionClasses.ContainsNondeterminism) == ExpressionClasses.ContainsNondeterminism)
                    {
                        throw new ErrorException(string.Empty, "Unable to sequentialise assignments due to nondeterministic expression.", rhs.Location);
                    }

                    return rhs;
                }

                // When the root variable is assigned in the first set but this exact l-value is
                // not, for example a[j] read after a[i] was set, its value depends on the
                // assignment, so it is refused.
                if (element.RootVariable != null && this.variables.ContainsKey(element.RootVariable))
                {
                    throw new ErrorException(string.Empty, "Unable to sequentialise assignments.", element.Location);
                }

                return this.TransformInsideLValue(element);
            }
        }
    }
}
