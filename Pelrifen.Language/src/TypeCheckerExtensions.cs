/*
 * Type-checks either a construct tree or a whole process symbol and reports each problem through
 * the caller's error handler with code "M2001". The public extension methods check the handler and
 * build a fresh TypeChecker, whose only state is that handler. Construct checking picks a Compute
 * overload by runtime type in Dispatch; most overloads first call CheckChildren, which feeds every
 * child construct back into Dispatch, so the whole tree is walked. Process checking covers
 * constants, datatypes, variables, functions, properties, behaviour and child processes. The
 * CheckSxp, CheckBxp, CheckIxp and CheckAxp helpers set which expression classes each context
 * rejects.
 */
using System;
using System.Linq;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Language
{
    /// <summary>
    /// This class provides extension methods for checking the type correctness of an element.
    /// </summary>
    public static class TypeCheckerExtensions
    {
        #region Element interface

        /// <summary>
        /// Checks the type correctness of the specified element.
        /// </summary>
        /// <param name="element">The element to be checked.</param>
        /// <returns><see langword="true"/> if the element does not contain any type errors; otherwise, <see langword="false"/> .</returns>
        public static bool CheckTypes(this Construct element, ComponentErrorHandler errors)
        {
            // The handler is rejected here rather than inside the checker, because Error invokes
            // it for every reported problem.
            if (errors is null)
            {
                throw new ArgumentNullException(nameof(errors));
            }

            // A new checker is built on every call, so no results or errors carry over between
            // calls.
            return new TypeChecker(errors).CheckTypes(element);
        }

        /// <summary>
        /// Checks the type correctness of the specified process.
        /// </summary>
        /// <param name="process">The process symbol to be checked.</param>
        /// <returns><see langword="true"/> if the process does not contain any type errors; otherwise, <see langword="false"/> .</returns>
        public static bool CheckTypes(this ProcessSymbol process, ComponentErrorHandler errors)
        {
            if (errors is null)
            {
                throw new ArgumentNullException(nameof(errors));
            }

            return new TypeChecker(errors).CheckTypes(process);
        }
        #endregion

        #region Helper functions

        /// <summary>
        /// Holds the error handler and implements every check; each check returns false on failure
        /// and reports through Error or Assert, but a few paths fail silently (see
        /// CheckTypeEquivalence).
        /// </summary>
        private sealed class TypeChecker
        {
            /// <summary>
            /// Invoked with an error code, a formatted message, a severity and a location for each
            /// reported problem.
            /// </summary>
            private readonly ComponentErrorHandler addError;

            internal TypeChecker(ComponentErrorHandler errors)
            {
                addError = errors;
            }

            internal bool CheckTypes(Construct element)
            {
                return Dispatch(element);
            }

            internal bool CheckTypes(ProcessSymbol process)
            {
                // Each member is combined with &=, which evaluates its right side even when result
                // is already false, so every member is checked and reported; within one member, &&
                // stops at the first failing check.
                var result = true;

                foreach (var constant in process.Constants)
                {
                    // A constant with no value passes once its type checks; otherwise the value
                    // must be valid and its type assignable to the declared type. Unlike variable
                    // initial values, no derivative check is made here.
                    result &= CheckTypes(constant.Type) && (constant.Value is null || (constant.Value.IsValid(addError) && CheckTypeEquivalence(constant.Type, constant.Value.Type, constant.Value.Location)));
                }

                foreach (var dataType in process.Datatypes)
                {
                    result &= CheckTypes(dataType);
                }

                // Variables and InitialValues are read by the same index, so InitialValues needs
                // an entry for every variable position.
                for (var i = 0; i < process.Variables.Length; i++)
                {
                    var variable = process.Variables[i];
                    var value = process.InitialValues[i];

                    // A null initial value is accepted; a non-null one must also be free of
                    // derivatives via CheckSxp.
                    result &= CheckTypes(variable.Type) && (value is null || (value.IsValid(addError) && CheckSxp(value) && CheckTypeEquivalence(variable.Type, value.Type, value.Location)));
                }

                foreach (var function in process.Functions)
                {
                    // The return type and every parameter type are checked first; All stops at the
                    // first bad parameter type, so later ones go unreported. The body must be
                    // valid, must not be derivative, nondeterministic or sampling, and its type
                    // must be assignable to the return type.
                    result &= CheckTypes(function.Type) && function.Parameters.All(fp => CheckTypes(fp.Type)) && function.Body.IsValid(addError) && Assert(!function.Body.ExpressionClass.HasFlag(ExpressionClass.Derivative), function.Body.Location, "User-defined functions cannot contain derivatives.") && Assert(!function.Body.ExpressionClass.HasFlag(ExpressionClass.Nondeterministic), function.Body.Location, "User-defined functions cannot be nondeterministic.") && Assert(!function.Body.ExpressionClass.HasFlag(ExpressionClass.Sample), function.Body.Location, "User-defined functions cannot contain sampling expressions.") && CheckTypeEquivalence(function.Type, function.Body.Type, function.Body.Location);
                }
                
                foreach (var property in process.Properties)
                {
                    // A null property counts as passing.
                    result &= property is null || CheckTypes(property);
                }

                if (process.Behaviour != null)
                {
                    result &= CheckTypes(process.Behaviour);
                }

                foreach (var childProcess in process.ChildProcesses)
                {
                    // Child processes are checked recursively by this same checker, so their
                    // errors go to the same handler.
                    result &= childProcess is null || CheckTypes(childProcess);
                }

                return result;
            }

            /// <summary>
            /// A null type or any type that is neither bounded nor composite passes without checks.
            /// </summary>
            private bool CheckTypes(ValueSymbolType type)
            {
                if (type is BoundedType boundedType)
                {
                    var result = true;

                    if (boundedType.LowerBound != null)
                    {
                        // The lower bound is assigned with = since it is the first check; the
                        // upper bound uses &= so both bounds are checked. The base-type rule is
                        // tested once per present bound, so an unbounded type never has its base
                        // type checked, and a wrong base type with both bounds is reported twice.
                        result = boundedType.LowerBound.IsValid(addError) && Assert(!boundedType.LowerBound.ExpressionClass.HasFlag(ExpressionClass.Derivative), boundedType.LowerBound.Location, "The bounds of a bounded type cannot depend on a derivative.") && Assert(!boundedType.LowerBound.ExpressionClass.HasFlag(ExpressionClass.Nondeterministic), boundedType.LowerBound.Location, "The bounds of a bounded type cannot be nondeterministic.") && Assert(!boundedType.LowerBound.ExpressionClass.HasFlag(ExpressionClass.Sample), boundedType.LowerBound.Location, "The bounds of a bounded type must not be random.") && Assert(IntegerType.Instance.Equals(boundedType.BaseType) || RealType.Instance.Equals(boundedType.BaseType), boundedType.LowerBound.Location, "The base type of a bounded type must be int or real.");
                    }

                    if (boundedType.UpperBound != null)
                    {
                        result &= boundedType.UpperBound.IsValid(addError) &&
                            Assert(!boundedType.UpperBound.ExpressionClass.HasFlag(ExpressionClass.Derivative), boundedType.UpperBound.Location, "The bounds of a bounded type cannot depend on a derivative.") &&
                            Assert(!boundedType.UpperBound.ExpressionClass.HasFlag(ExpressionClass.Nondeterministic), boundedType.UpperBound.Location, "The bounds of a bounded type cannot be nondeterministic.") &&
                            Assert(!boundedType.UpperBound.ExpressionClass.HasFlag(ExpressionClass.Sample), boundedType.UpperBound.Location, "The bounds of a bounded type must not be random.") &&
                            Assert(IntegerType.Instance.Equals(boundedType.BaseType) || RealType.Instance.Equals(boundedType.BaseType), boundedType.UpperBound.Location,
                                "The base type of a bounded type must be int or real.");
                    }

                    return result;
                }
                else if (type is CompositeType compositeType)
                {
                    // Datatype instances pass without inspecting nested types; other composite
                    // types recurse, and All stops at the first failing nested type.
                    return compositeType is Datatype || compositeType.NestedTypes.All(CheckTypes);
                }

                return true;
            }

            /// <summary>
            /// A property must have a valid expression and a non-blank name, and its expression
            /// must be boolean or assignable to real, free of derivatives, nondeterminism and
            /// sampling.
            /// </summary>
            private bool CheckTypes(Property element)
            {
                if(!element.Expression.IsValid(addError))
                {
                    return false;
                }

                if (string.IsNullOrWhiteSpace(element.Name))
                {
                    Error(element.Location, "Properties must be named.");
                    return false;
                }

                // The boolean test reports nothing, so an expression that is neither boolean nor
                // real-compatible yields one "Expected real" error from CheckTypeEquivalence.
                if (BooleanType.Instance.IsAssignableFrom(element.Expression.Type) || CheckTypeEquivalence(RealType.Instance, element.Expression.Type, element.Expression.Location))
                {
                    return Assert(!element.Expression.ExpressionClass.HasFlag(ExpressionClass.Derivative), element.Expression.Location, "Derivatives are not allowed in properties.") && Assert(!element.Expression.ExpressionClass.HasFlag(ExpressionClass.Nondeterministic), element.Expression.Location, "Properties must be deterministic.") && Assert(!element.Expression.ExpressionClass.HasFlag(ExpressionClass.Sample), element.Expression.Location, "Sampling expressions are not allowed in properties.");
                }

                return false;
            }

            private bool CheckChildren(Construct element)
            {
                // Child constructs go back through Dispatch, while child expressions are only
                // tested for validity. Because of &&, child expressions are skipped once any child
                // construct fails, and All stops at the first failure in each list.
                return element.Children.All(child => Dispatch(child)) && element.ChildExpressions.All(child => child.IsValid(addError));
            }

            /// <summary>
            /// Makes no type demand; it only rejects derivatives.
            /// </summary>
            private bool CheckSxp(Expression expression)
            {
                return Assert(!expression.ExpressionClass.HasFlag(ExpressionClass.Derivative), expression.Location, "Derivatives are not allowed here.");
            }

            /// <summary>
            /// Requires a boolean type and rejects derivatives, nondeterminism and sampling; used
            /// for guards, deadlines and "with" conditions.
            /// </summary>
            private bool CheckBxp(Expression expression)
            {
                return CheckTypeEquivalence(BooleanType.Instance, expression.Type, expression.Location) && Assert(!expression.ExpressionClass.HasFlag(ExpressionClass.Derivative), expression.Location, "Derivatives are not allowed here.") && Assert(!expression.ExpressionClass.HasFlag(ExpressionClass.Nondeterministic), expression.Location, "Nondeterministic expressions are not allowed here.") && Assert(!expression.ExpressionClass.HasFlag(ExpressionClass.Sample), expression.Location, "Sampling expressions are not allowed here.");
            }

            /// <summary>
            /// Looser than CheckBxp: still boolean, but only sampling is rejected, so invariant
            /// conditions may contain derivatives and nondeterministic parts.
            /// </summary>
            private bool CheckIxp(Expression expression)
            {
                return CheckTypeEquivalence(BooleanType.Instance, expression.Type, expression.Location) && Assert(!expression.ExpressionClass.HasFlag(ExpressionClass.Sample), expression.Location, "Sampling expressions are not allowed here.");
            }

            /// <summary>
            /// Same exclusions as CheckBxp, but requires a numeric type instead of boolean; used
            /// for weights and rates.
            /// </summary>
            private bool CheckAxp(Expression expression)
            {
                return Assert(expression.Type.IsNumeric, expression.Location, "Expression must be of numeric type.") && Assert(!expression.ExpressionClass.HasFlag(ExpressionClass.Derivative), expression.Location, "Derivatives are not allowed here.") && Assert(!expression.ExpressionClass.HasFlag(ExpressionClass.Nondeterministic), expression.Location, "Nondeterministic expressions are not allowed here.") && Assert(!expression.ExpressionClass.HasFlag(ExpressionClass.Sample), expression.Location, "Sampling expressions are not allowed here.");
            }

            private bool CheckTypeEquivalence(ValueSymbolType expectedType, ValueSymbolType actualType, ILocation location)
            {
                // A missing type on either side fails without reporting anything, so the caller
                // gets false with no message.
                if (expectedType is null || actualType is null)
                {
                    return false;
                }

                if (!expectedType.IsAssignableFrom(actualType))
                {
                    // Both types are passed as format arguments, so the message shows their string
                    // forms.
                    Error(location, "Incompatible expression type: Expected {0}, found {1}.", expectedType, actualType);
                    return false;
                }

                return true;
            }

            private bool Assert(bool value, ILocation location, string message, params object[] args)
            {
                if(!value)
                {
                    Error(location, message, args);
                }

                // Returning the tested value unchanged lets Assert calls be chained with && after
                // other checks.
                return value;
            }

            private void Error(ILocation location, string message, params object[] args)
            {
                // Every error uses the same code and the default Severity value; the message is
                // built with string.Format, so args fill the message's numbered placeholders.
                addError("M2001", string.Format(message, args), default(Severity), location);
            }

            #region Element dispatchier methods

            /// <summary>
            /// The first matching arm wins, and any construct without its own arm falls through to
            /// the generic Compute, which only checks children.
            /// </summary>
            private bool Dispatch(Construct element) => element switch
            {
                Delay delayElement => Compute(delayElement),
                Guard guardElement => Compute(guardElement),
                Invariant invariantElement => Compute(invariantElement),
                ProbabilisticAlternative probabilisticAlternativeElement => Compute(probabilisticAlternativeElement),
                ProcessCall processCallElement => Compute(processCallElement),
                Rate rateElement => Compute(rateElement),
                StaticInvariant staticInvariantElement => Compute(staticInvariantElement),
                StaticWith staticWithElement => Compute(staticWithElement),
                Urgent urgentElement => Compute(urgentElement),
                With withElement => Compute(withElement),
                _ => Compute(element),
            };

            private bool Compute(Construct element)
            {
                return CheckChildren(element);
            }

            private bool Compute(Assignment element)
            {
                // The non-short-circuit & between the two validity calls makes both sides report
                // their errors; after that, && stops at the first failure. The right side must
                // match the left's type and have no derivatives; the left side may not be
                // derivative, nondeterministic or sampling.
                return element.Left.IsValid(addError) & element.Right.IsValid(addError) && CheckTypeEquivalence(element.Left.Type, element.Right.Type, element.Right.Location) && CheckSxp(element.Right) && Assert(!element.Left.ExpressionClass.HasFlag(ExpressionClass.Derivative), element.Left.Location, "Derivatives are not allowed on the left-hand side of an assignment.") && Assert(!element.Left.ExpressionClass.HasFlag(ExpressionClass.Nondeterministic), element.Left.Location, "The left-hand side of an assignment must be deterministic.") && Assert(!element.Left.ExpressionClass.HasFlag(ExpressionClass.Sample), element.Left.Location, "Sampling expressions are not allowed on the left-hand side of an assignment.");
            }

            private bool Compute(Delay element)
            {
                // The delay amount must be real-assignable, free of derivatives and deterministic;
                // the condition must pass CheckBxp and contain no continuous variables.
                return CheckChildren(element) && CheckTypeEquivalence(RealType.Instance, element.Expression.Type, element.Expression.Location) && CheckSxp(element.Expression) && Assert(!element.Expression.ExpressionClass.HasFlag(ExpressionClass.Nondeterministic), element.Condition.Location, "Delay expressions cannot be nondeterministic.") && CheckBxp(element.Condition) && Assert(!element.Condition.ExpressionClass.HasFlag(ExpressionClass.Continuous), element.Condition.Location, "Continuous variables are not allowed in delay conditions.");
            }

            private bool Compute(Guard element)
            {
                // A guard condition must pass CheckBxp.
                return CheckChildren(element) && CheckBxp(element.Condition);
            }

            private bool Compute(Invariant element)
            {
                // Invariant conditions use the looser CheckIxp rules.
                return CheckChildren(element) && CheckIxp(element.Condition);
            }

            private bool Compute(ProbabilisticAlternative element)
            {
                // Every weight must pass CheckAxp and every assignment goes through the assignment
                // rules; All stops at the first failing alternative.
                return CheckChildren(element) && element.WeightedAlternatives.All(walt => CheckAxp(walt.Weight) && walt.Assignments.All(assgn => Compute(assgn)));
            }

            private bool Compute(ProcessCall element)
            {
                if(!CheckChildren(element))
                {
                    return false;
                }

                // Only non-null declared parameters are counted, and a null parameter array counts
                // as zero; for example, declared parameters [a, null, b] give a count of 2.
                var parameterCount = element.Process.Parameters == null ? 0 : element.Process.Parameters.Count(p => p != null);

                if (parameterCount != element.Parameters.Length)
                {
                    // The counts are formatted with the invariant culture before being inserted
                    // into the message.
                    Error(element.Location, "Wrong number of parameters in process call: Expected {0}, found {1}.", parameterCount.ToString(System.Globalization.CultureInfo.InvariantCulture), element.Parameters.Length.ToString(System.Globalization.CultureInfo.InvariantCulture));

                    return false;
                }

                var result = true;

                // Arguments are matched to declared parameters by position; &= makes every
                // argument get checked, and each must also be free of derivatives.
                for (var i = 0; i < element.Parameters.Length; i++)
                {
                    result &= CheckTypeEquivalence(element.Process.Parameters[i].Type, element.Parameters[i].Type, element.Parameters[i].Location) && CheckSxp(element.Parameters[i]);
                }

                return result;
            }

            private bool Compute(Rate element)
            {
                // The rate must be real-assignable and pass CheckAxp, and may not mention clock or
                // continuous variables.
                return CheckChildren(element) && CheckTypeEquivalence(RealType.Instance, element.RateExpression.Type, element.RateExpression.Location) && CheckAxp(element.RateExpression) && Assert(!element.RateExpression.ExpressionClass.HasFlag(ExpressionClass.Clock), element.RateExpression.Location, "Clock variables are not allowed in rate expressions.") && Assert(!element.RateExpression.ExpressionClass.HasFlag(ExpressionClass.Continuous), element.RateExpression.Location, "Continuous variables are not allowed in rate expressions.");
            }

            private bool Compute(StaticInvariant element)
            {
                // Uses the same rules as Invariant.
                return CheckChildren(element) && CheckIxp(element.Condition);
            }

            private bool Compute(StaticWith element)
            {
                // Uses the same rules as With.
                return CheckChildren(element) && CheckBxp(element.Condition) && Assert(!element.Condition.ExpressionClass.HasFlag(ExpressionClass.Clock), element.Condition.Location, "Clock variables are not allowed in the condition of a \"with\" construct.") && Assert(!element.Condition.ExpressionClass.HasFlag(ExpressionClass.Continuous), element.Condition.Location, "Continuous variables are not allowed in the condition of a \"with\" construct.");
            }

            private bool Compute(Urgent element)
            {
                // A deadline condition must pass CheckBxp and be free of derivatives.
                return CheckChildren(element) && CheckBxp(element.Condition) && Assert(!element.Condition.ExpressionClass.HasFlag(ExpressionClass.Derivative), element.Condition.Location, "Derivatives are not allowed in deadlines.");
            }

            private bool Compute(With element)
            {
                // The condition must pass CheckBxp and may not mention clock or continuous
                // variables.
                return CheckChildren(element) && CheckBxp(element.Condition) && Assert(!element.Condition.ExpressionClass.HasFlag(ExpressionClass.Clock), element.Condition.Location, "Clock variables are not allowed in the condition of a \"with\" construct.") && Assert(!element.Condition.ExpressionClass.HasFlag(ExpressionClass.Continuous), element.Condition.Location, "Continuous variables are not allowed in the condition of a \"with\" construct.");
            }

            #endregion
            #endregion
        }
    }
}
