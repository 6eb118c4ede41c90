/*
 * Checks an automata network's declared types and expressions and reports each problem through a
 * caller-supplied error handler. The public extension wraps the handler in a private checker,
 * which walks the network from the top down: constants, datatypes, global variables, the
 * initial-state restriction, global functions, properties, and then each automaton with its
 * locations, edges, destinations and assignments. Each level folds its children's results with &=,
 * so later items are still checked after an earlier one fails. Within one item, && stops at the
 * first failed check. Small helpers differ only in which expression types and ExpressionClass
 * flags they reject, and the overall result is true only when every check passed.
 */
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using System;
using System.Linq;

namespace Pelrifen.Automaton {
    public static class TypeCheckerExtensions {
        /// <summary>
        /// The handler is required up front because every later check reports through it; a fresh
        /// checker is built per call and keeps no other state.
        /// </summary>
        public static bool CheckTypes(this AutomataNetwork network, ComponentErrorHandler errors) {
            if (errors == null) throw new ArgumentNullException(nameof(errors));
            return new TypeChecker(errors).CheckTypes(network);
        }

        private sealed class TypeChecker {
            private readonly ComponentErrorHandler addError;

            internal TypeChecker(ComponentErrorHandler errors) {
                this.addError = errors;
            }

            internal bool CheckTypes(AutomataNetwork network) {
                bool ok = true;
                // check constants
                foreach (var constant in network.Constants) {
                    // A constant without a value only needs a valid declared type. With a value,
                    // the value must be valid and its type assignable to the declared type. A bad
                    // declared type short-circuits, so the value is then not examined.
                    ok &= CheckTypes(constant.Type) && (constant.Value == null || (constant.Value.IsValid(addError) && CheckTypeEquivalence(constant.Type, constant.Value.Type, constant.Value.Location)));
                }
                // check datatypes
                foreach (var datatype in network.Datatypes) {
                    // Each datatype's own nested types are checked here, because the
                    // ValueSymbolType overload does not recurse into a Datatype it meets as a
                    // nested type. All stops at the first failing nested type.
                    ok &= datatype.NestedTypes.All(CheckTypes);
                }
                // check global variables
                foreach (var variable in network.GlobalVariables) {
                    ok &= CheckTypes(variable.Type);
                }
                // check global init
                ok &= network.InitialStatesRestriction.Expression.IsValid(addError) && CheckBxp(network.InitialStatesRestriction.Expression);
                // check global functions
                foreach (var func in network.GlobalFunctions) {
                    // A function needs valid declared and parameter types, a valid body free of
                    // derivatives, nondeterminism and sampling, and a body type assignable to the
                    // declared type. The checks run in that order, and the first failure ends this
                    // function's checks.
                    ok &= CheckTypes(func.Type) && func.Parameters.All(fp => CheckTypes(fp.Type)) && func.Body.IsValid(addError)
                        && Assert(!func.Body.ExpressionClass.HasFlag(ExpressionClass.Derivative), func.Body.Location, "User-defined functions cannot contain derivatives.")
                        && Assert(!func.Body.ExpressionClass.HasFlag(ExpressionClass.Nondeterministic), func.Body.Location, "User-defined functions cannot be nondeterministic.")
                        && Assert(!func.Body.ExpressionClass.HasFlag(ExpressionClass.Sampling), func.Body.Location, "User-defined functions cannot contain sampling expressions.")
                        && CheckTypeEquivalence(func.Type, func.Body.Type, func.Body.Location);
                }
                // check properties
                foreach (var property in network.Properties) {
                    // Null entries in the property list are skipped rather than reported.
                    ok &= property == null || CheckTypes(property);
                }
                // check automata types
                foreach (var symbol in network.AutomataComposition.Automata) {
                    // The check runs once for each symbol in the composition, so an automaton
                    // reached through two symbols is checked, and reports its errors, twice.
                    ok &= CheckTypes(symbol.Automaton);
                }
                return ok;
            }

            /// <summary>
            /// Mirrors the network-level checks for an automaton's local variables, initial
            /// restriction and functions, then descends into its locations.
            /// </summary>
            private bool CheckTypes(Automaton automaton) {
                bool ok = true;
                // check local variables
                foreach (var variable in automaton.Variables) {
                    ok &= CheckTypes(variable.Type);
                }
                // check local init
                ok &= automaton.InitialStatesRestriction.Expression.IsValid(addError) && CheckBxp(automaton.InitialStatesRestriction.Expression);
                // check local functions
                foreach (var func in automaton.Functions) {
                    ok &= CheckTypes(func.Type) && func.Parameters.All(fp => CheckTypes(fp.Type)) && func.Body.IsValid(addError)
                        && Assert(!func.Body.ExpressionClass.HasFlag(ExpressionClass.Derivative), func.Body.Location, "User-defined functions cannot contain derivatives.")
                        && Assert(!func.Body.ExpressionClass.HasFlag(ExpressionClass.Nondeterministic), func.Body.Location, "User-defined functions cannot be nondeterministic.")
                        && Assert(!func.Body.ExpressionClass.HasFlag(ExpressionClass.Sampling), func.Body.Location, "User-defined functions cannot contain sampling expressions.")
                        && CheckTypeEquivalence(func.Type, func.Body.Type, func.Body.Location);
                }
                // check locations
                foreach (var location in automaton.Locations) {
                    ok &= CheckTypes(location);
                }
                return ok;
            }

            private bool CheckTypes(Location location) {
                bool ok = true;
                // check time progress condition
                ok &= location.TimeProgress.Expression.IsValid(addError) && CheckIxp(location.TimeProgress.Expression);
                // Transient values get the usual assignment checks, and their right-hand sides may
                // also not read clock or continuous variables.
                foreach (var assignment in location.TransientValues) {
                    ok &= CheckTypes(assignment)
                        && Assert(!assignment.Right.ExpressionClass.HasFlag(ExpressionClass.Clock), assignment.Right.Location, "Clock variables are not allowed in transient values.")
                        && Assert(!assignment.Right.ExpressionClass.HasFlag(ExpressionClass.Continuous), assignment.Right.Location, "Continuous variables are not allowed in transient values.");
                }
                // check edges
                foreach (var edge in location.Edges) {
                    ok &= CheckTypes(edge);
                }
                return ok;
            }

            private bool CheckTypes(Edge edge) {
                bool ok = true;
                // check guard
                ok &= edge.Guard.Expression.IsValid(addError) && CheckBxp(edge.Guard.Expression);
                // check rate expression
                if (edge.Rate != null) {
                    // An optional rate must be numeric, assignable to real, deterministic, free of
                    // sampling and derivatives, and may not read clocks or continuous variables.
                    // Errors are reported at the rate's SourceLocation, not at the expression's
                    // location.
                    ok &= edge.Rate.Expression.IsValid(addError) && CheckAxp(edge.Rate.Expression) && CheckTypeEquivalence(RealType.Instance, edge.Rate.Expression.Type, edge.Rate.SourceLocation)
                        && Assert(!edge.Rate.Expression.ExpressionClass.HasFlag(ExpressionClass.Clock), edge.Rate.SourceLocation, "Clock variables are not allowed in rate expressions.")
                        && Assert(!edge.Rate.Expression.ExpressionClass.HasFlag(ExpressionClass.Continuous), edge.Rate.SourceLocation, "Continuous variables are not allowed in rate expressions.");
                }
                // check destinations
                foreach (var destination in edge.Destinations) {
                    ok &= CheckTypes(destination);
                }
                return ok;
            }

            private bool CheckTypes(Destination dest) {
                bool ok = true;
                // check probability expression
                ok &= dest.Probability.Expression.IsValid(addError) && CheckAxp(dest.Probability.Expression);
                foreach (var assignment in dest.Assignments) {
                    ok &= CheckTypes(assignment);
                }
                return ok;
            }

            private bool CheckTypes(Assignment assgn) {
                // The single & validates both sides even when the left is invalid. If both sides
                // are invalid, both sets of errors are reported before && stops the chain. The
                // right side only has derivatives forbidden, through CheckSxp, while the left side
                // is barred from derivatives, nondeterminism and sampling.
                return assgn.Left.IsValid(addError) & assgn.Right.IsValid(addError)
                    && CheckTypeEquivalence(assgn.Left.Type, assgn.Right.Type, assgn.Right.Location)
                    && CheckSxp(assgn.Right)
                    // check left-hand side of assignment
                    && Assert(!assgn.Left.ExpressionClass.HasFlag(ExpressionClass.Derivative), assgn.Left.Location, "Derivatives are not allowed on the left-hand side of an assignment.")
                    && Assert(!assgn.Left.ExpressionClass.HasFlag(ExpressionClass.Nondeterministic), assgn.Left.Location, "The left-hand side of an assignment must be deterministic.")
                    && Assert(!assgn.Left.ExpressionClass.HasFlag(ExpressionClass.Sampling), assgn.Left.Location, "Sampling expressions are not allowed on the left-hand side of an assignment.");
            }

            private bool CheckTypes(ValueSymbolType type) {
                // Each present bound must be valid, deterministic, not sampled and free of
                // derivatives. The int-or-real base-type rule is checked once per bound, so with
                // both bounds and a wrong base type the error appears twice. With neither bound,
                // the base type is not checked at all.
                if (type is BoundedType boundedType) {
                    bool ok = true;
                    if (boundedType.LowerBound != null) {
                        ok &= boundedType.LowerBound.IsValid(addError)
                            && Assert(!boundedType.LowerBound.ExpressionClass.HasFlag(ExpressionClass.Derivative), boundedType.LowerBound.Location, "The bounds of a bounded type cannot depend on a derivative.")
                            && Assert(!boundedType.LowerBound.ExpressionClass.HasFlag(ExpressionClass.Nondeterministic), boundedType.LowerBound.Location, "The bounds of a bounded type cannot be nondeterministic.")
                            && Assert(!boundedType.LowerBound.ExpressionClass.HasFlag(ExpressionClass.Sampling), boundedType.LowerBound.Location, "The bounds of a bounded type must not be random.")
                            && Assert(IntegerType.Instance.Equals(boundedType.BaseType) || RealType.Instance.Equals(boundedType.BaseType), boundedType.LowerBound.Location, "The base type of a bounded type must be int or real.");
                    }
                    if (boundedType.UpperBound != null) {
                        ok &= boundedType.UpperBound.IsValid(addError)
                            && Assert(!boundedType.UpperBound.ExpressionClass.HasFlag(ExpressionClass.Derivative), boundedType.UpperBound.Location, "The bounds of a bounded type cannot depend on a derivative.")
                            && Assert(!boundedType.UpperBound.ExpressionClass.HasFlag(ExpressionClass.Nondeterministic), boundedType.UpperBound.Location, "The bounds of a bounded type cannot be nondeterministic.")
                            && Assert(!boundedType.UpperBound.ExpressionClass.HasFlag(ExpressionClass.Sampling), boundedType.UpperBound.Location, "The bounds of a bounded type must not be random.")
                            && Assert(IntegerType.Instance.Equals(boundedType.BaseType) || RealType.Instance.Equals(boundedType.BaseType), boundedType.UpperBound.Location, "The base type of a bounded type must be int or real.");
                    }
                    return ok;
                }
                // Composite types other than datatypes recurse into their nested types. Datatypes
                // are left to the network-level loop, and every other type passes.
                if (type is CompositeType composite && !(composite is Datatype) && !composite.NestedTypes.All(CheckTypes)) {
                    return false;
                }
                return true;
            }

            private bool CheckTypes(Property element) {
                // A property must be valid, then named, then either boolean or assignable to real.
                // When neither holds, CheckTypeEquivalence reports the error as a mismatch against
                // real, and the method returns false.
                if (!element.Expression.IsValid(addError)) return false;
                if (string.IsNullOrWhiteSpace(element.Name)) {
                    Error(element.Location, "Properties must be named.");
                    return false;
                } else if (BooleanType.Instance.IsAssignableFrom(element.Expression.Type) || CheckTypeEquivalence(RealType.Instance, element.Expression.Type, element.Expression.Location)) {
                    return Assert(!element.Expression.ExpressionClass.HasFlag(ExpressionClass.Derivative), element.Expression.Location, "Derivatives are not allowed in properties.")
                        && Assert(!element.Expression.ExpressionClass.HasFlag(ExpressionClass.Nondeterministic), element.Expression.Location, "Properties must be deterministic.")
                        && Assert(!element.Expression.ExpressionClass.HasFlag(ExpressionClass.Sampling), element.Expression.Location, "Sampling expressions are not allowed in properties.");
                }
                return false;
            }

            /// <summary>
            /// Used for assignment right-hand sides, which only forbid derivatives.
            /// </summary>
            private bool CheckSxp(Expression expression) {
                return Assert(!expression.ExpressionClass.HasFlag(ExpressionClass.Derivative), expression.Location, "Derivatives are not allowed here.");
            }

            /// <summary>
            /// Used for guards and initial restrictions: a boolean with no derivative,
            /// nondeterminism or sampling.
            /// </summary>
            private bool CheckBxp(Expression expression) {
                return CheckTypeEquivalence(BooleanType.Instance, expression.Type, expression.Location)
                    && Assert(!expression.ExpressionClass.HasFlag(ExpressionClass.Derivative), expression.Location, "Derivatives are not allowed here.")
                    && Assert(!expression.ExpressionClass.HasFlag(ExpressionClass.Nondeterministic), expression.Location, "Nondeterministic expressions are not allowed here.")
                    && Assert(!expression.ExpressionClass.HasFlag(ExpressionClass.Sampling), expression.Location, "Sampling expressions are not allowed here.");
            }

            /// <summary>
            /// Used for time progress conditions.
            /// </summary>
            private bool CheckIxp(Expression expression) {
                return CheckTypeEquivalence(BooleanType.Instance, expression.Type, expression.Location)
                    && Assert(!expression.ExpressionClass.HasFlag(ExpressionClass.Sampling), expression.Location, "Sampling expressions are not allowed here.");
            }

            /// <summary>
            /// Uses IsNumeric rather than assignability, so any numeric type is accepted and no
            /// type-mismatch message is produced.
            /// </summary>
            private bool CheckAxp(Expression expression) {
                return Assert(expression.Type.IsNumeric, expression.Location, "Expression must be of numeric type.")
                    && Assert(!expression.ExpressionClass.HasFlag(ExpressionClass.Derivative), expression.Location, "Derivatives are not allowed here.")
                    && Assert(!expression.ExpressionClass.HasFlag(ExpressionClass.Nondeterministic), expression.Location, "Nondeterministic expressions are not allowed here.")
                    && Assert(!expression.ExpressionClass.HasFlag(ExpressionClass.Sampling), expression.Location, "Sampling expressions are not allowed here.");
            }

            private bool CheckTypeEquivalence(ValueSymbolType expectedType, ValueSymbolType actualType, ILocation location) {
                // A null type fails without a report of its own.
                if (expectedType == null || actualType == null) {
                    return false;
                } else if (!expectedType.IsAssignableFrom(actualType)) {
                    Error(location, "Incompatible expression type: Expected {0}, found {1}.", expectedType.ToString(), actualType.ToString());
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Returns the condition unchanged so it can be chained with &amp;&amp; and &amp;=
            /// while logging on failure.
            /// </summary>
            private bool Assert(bool value, ILocation location, string message, params object[] args) {
                if (!value) {
                    Error(location, message, args);
                }
                return value;
            }

            private void Error(ILocation location, string message, params object[] args) {
                // Messages always pass through string.Format, even without arguments, so a message
                // with literal braces needs them doubled. Every report has an empty first argument
                // and Severity.Error.
                addError(string.Empty, string.Format(message, args), Severity.Error, location);
            }
        }
    }
}
