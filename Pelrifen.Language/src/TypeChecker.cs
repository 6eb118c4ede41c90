namespace Pelrifen.Language
{
    using System;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using Pelrifen.Automaton;
    using Pelrifen.Expressions;
    using Pelrifen.Modularity;

    public static class TypeCheckerExtensions
    {
        /// <summary>
        /// Both entry points reject a null handler up front and create a fresh checker per call,
        /// which holds no state besides the handler.
        /// </summary>
        public static bool CheckTypes(this Construct element, ComponentErrorHandler errors)
        {
            if (errors is null)
            {
                throw new ArgumentNullException(nameof(errors));
            }

            return new TypeChecker(errors).CheckTypes(element);
        }

        public static bool CheckTypes(this ProcessSymbol process, ComponentErrorHandler errors)
        {
            if (errors is null)
            {
                throw new ArgumentNullException(nameof(errors));
            }

            return new TypeChecker(errors).CheckTypes(process);
        }

        /// <summary>
        /// Walks declarations and constructs and reports each broken rule through the handler.
        /// Every check returns false on failure, so results can be combined with &amp;&amp; or
        /// &amp;=.
        /// </summary>
        private sealed class TypeChecker
        {
            private readonly ComponentErrorHandler addError;

            internal TypeChecker(ComponentErrorHandler errors)
            {
                this.addError = errors;
            }

            /// <summary>
            /// Checks if the specified functionality element type checks.
            /// </summary>
            /// <param name="element">
            /// The element.
            /// </param>
            /// <returns>
            /// <c>true</c> if the specified element type checks; otherwise, <c>false</c>.
            /// </returns>
            internal bool CheckTypes(Construct element)
            {
                return this.Dispatch(element);
            }

            /// <summary>
            /// Checks if the specified process type checks.
            /// </summary>
            /// <param name="process">
            /// The process.
            /// </param>
            /// <returns>
            /// <c>true</c> if the specified process type checks; otherwise, <c>false</c>.
            /// </returns>
            internal bool CheckTypes(ProcessSymbol process)
            {
                // An empty process passes.
                bool result = true;

                foreach (ConstantSymbol constant in process.Constants)
                {
                    // Each declaration is folded in with &=, which does not short-circuit. Every
                    // constant, datatype, variable, function, property and child is therefore
                    // checked, and all their errors are reported even after one fails. Within one
                    // declaration, && stops at the first failed check. A constant without a value
                    // only needs a well-formed type.
                    result &= this.CheckTypes(constant.Type) && (constant.Value is null ||
                        (constant.Value.IsValid(this.addError) &&
                        this.CheckTypeEquivalence(constant.Type, constant.Value.Type, constant.Value.Location)));
                }

                foreach (Datatype datatype in process.Datatypes)
                {
                    result &= this.CheckTypes(datatype);
                }

                for (int i = 0; i < process.Variables.Length; i++)
                {
                    VariableSymbol variable = process.Variables[i];
                    // Initial values are paired with variables by index, so InitialValues must be
                    // at least as long as Variables. A null entry means the variable has no
                    // initial value.
                    Expression initialValue = process.InitialValues[i];

                    // Initial values must be valid, free of derivatives and assignable to the
                    // declared type. These are checked in that order, so a later check never runs
                    // on a value that failed an earlier one.
                    result &= this.CheckTypes(variable.Type) && (initialValue is null ||
                        (initialValue.IsValid(this.addError) && this.CheckSxp(initialValue) &&
                        this.CheckTypeEquivalence(variable.Type, initialValue.Type, initialValue.Location)));
                }

                foreach (UserDefinedFunctionSymbol function in process.Functions)
                {
                    // A function body must be valid, free of derivatives, nondeterminism and
                    // sampling, and assignable to the return type. All stops at the first
                    // parameter whose type fails, and then the body is not checked at all.
                    result &= this.CheckTypes(function.Type) &&
                        function.Parameters.All(
                        fp =>
                        {
                            return this.CheckTypes(fp.Type);
                        })
                        &&
                        function.Body.IsValid(this.addError)
                        &&
                        this.Assert(
                        (function.Body.ExpressionClass & ExpressionClasses.ContainsDerivative) !=
                        ExpressionClasses.ContainsDerivative,
                        function.Body.Location,
                        "User-defined functions cannot contain derivatives.")
                        &&
                        this.Assert(
                        (function.Body.ExpressionClass & ExpressionClasses.ContainsNondeterminism) !=
                        ExpressionClasses.ContainsNondeterminism,
                        function.Body.Location,
                        "User-defined functions cannot be nondeterministic.")
                        &&
                        this.Assert(
                        (function.Body.ExpressionClass & ExpressionClasses.ContainsSampling) !=
                        ExpressionClasses.ContainsSampling,
                        function.Body.Location,
                        "User-defined functions cannot contain sampling expressions.")
                        &&
                        this.CheckTypeEquivalence(function.Type, function.Body.Type, function.Body.Location);
                }

                foreach (Property property in process.Properties)
                {
                    // Null entries in Properties are skipped and count as passing.
                    result &= property is null || this.CheckTypes(property);
                }

                // A process without behaviour is checked on its declarations alone.
                if (process.Behaviour is not null)
                {
                    result &= this.CheckTypes(process.Behaviour);
                }

                foreach (ProcessSymbol child in process.ChildProcesses)
                {
                    // Child processes are checked recursively with the same handler; null entries
                    // are skipped and count as passing.
                    result &= child is null || this.CheckTypes(child);
                }

                return result;
            }

            private bool CheckTypes(ValueSymbolType type)
            {
                // Both bounds are optional. A bounded type with neither bound passes without any
                // check, including the base-type rule. That rule is tested only next to a present
                // bound and is reported at that bound's location.
                if (type is BoundedType bound)
                {
                    var result = true;

                    if (bound.LowerBound is not null)
                    {
                        // The rules are checked in order and stop at the first violation. Each
                        // failure is reported at the bound expression itself.
                        result =
                            bound.LowerBound.IsValid(this.addError) &&
                            this.Assert(
                            (bound.LowerBound.ExpressionClass & ExpressionClasses.ContainsDerivative) !=
                            ExpressionClasses.ContainsDerivative,
                            bound.LowerBound.Location,
                            "The bounds of a bounded type cannot depend on a derivative.") &&
                            this.Assert(
                            (bound.LowerBound.ExpressionClass & ExpressionClasses.ContainsNondeterminism) !=
                            ExpressionClasses.ContainsNondeterminism,
                            bound.LowerBound.Location,
                            "The bounds of a bounded type cannot be nondeterministic.") &&
                            this.Assert(
                            (bound.LowerBound.ExpressionClass & ExpressionClasses.ContainsSampling) !=
                            ExpressionClasses.ContainsSampling,
                            bound.LowerBound.Location,
                            "The bounds of a bounded type must not be random.") &&
                            this.Assert(
                            IntegerType.Instance.Equals(bound.BaseType) || RealType.Instance.Equals(bound.BaseType),
                            bound.LowerBound.Location,
                            "The base type of a bounded type must be int or real.");
                    }

                    if (bound.UpperBound is not null)
                    {
                        result &=
                            bound.UpperBound.IsValid(this.addError) &&
                            this.Assert(
                            (bound.UpperBound.ExpressionClass & ExpressionClasses.ContainsDerivative) !=
                            ExpressionClasses.ContainsDerivative,
                            bound.UpperBound.Location,
                            "The bounds of a bounded type cannot depend on a derivative.") &&
                            this.Assert(
                            (bound.UpperBound.ExpressionClass & ExpressionClasses.ContainsNondeterminism) !=
                            ExpressionClasses.ContainsNondeterminism,
                            bound.UpperBound.Location,
                            "The bounds of a bounded type cannot be nondeterministic.") &&
                            this.Assert(
                            (bound.UpperBound.ExpressionClass & ExpressionClasses.ContainsSampling) !=
                            ExpressionClasses.ContainsSampling,
                            bound.UpperBound.Location,
                            "The bounds of a bounded type must not be random.") &&
                            this.Assert(
                            IntegerType.Instance.Equals(bound.BaseType) || RealType.Instance.Equals(bound.BaseType),
                            bound.UpperBound.Location,
                            "The base type of a bounded type must be int or real.");
                    }

                    return result;
                }

                // Types other than bounded and composite types always pass. Datatypes are accepted
                // here without descending into their nested types. Other composite types pass only
                // if every nested type does, and All stops at the first failure.
                return type is not CompositeType composite
                        || type is Datatype
                        || composite.NestedTypes.All(this.CheckTypes);
            }

            /// <summary>
            /// Checks if the specified property type checks.
            /// </summary>
            /// <param name="element">
            /// The property.
            /// </param>
            /// <returns>
            /// <c>true</c> if the specified property type checks; otherwise, <c>false</c>.
            /// </returns>
            private bool CheckTypes(Property element)
            {
                // An invalid expression is rejected before anything else, so the name, type and
                // class rules never run on it.
                if (!element.Expression.IsValid(this.addError))
                {
                    return false;
                }

                // A name that is null, empty or only whitespace counts as missing.
                if (string.IsNullOrWhiteSpace(element.Name))
                {
                    this.Error(element.Location, "Properties must be named.");
                    return false;
                }

                // The boolean test calls IsAssignableFrom directly, so it reports nothing. The
                // real check runs only when the expression is not boolean, and its error then
                // names real as the expected type. So a property must be boolean or assignable to
                // real.
                if (BooleanType.Instance.IsAssignableFrom(element.Expression.Type)
                    || this.CheckTypeEquivalence(RealType.Instance, element.Expression.Type, element.Expression.Location))
                {
                    // The class rules are checked in order and stop at the first violation, so one
                    // property gets at most one of these three errors.
                    if (this.Assert(
                        (element.Expression.ExpressionClass & ExpressionClasses.ContainsDerivative) !=
                        ExpressionClasses.ContainsDerivative,
                        element.Expression.Location,
                        "Derivatives are not allowed in properties.")
                        &&
                        this.Assert(
                        (element.Expression.ExpressionClass & ExpressionClasses.ContainsNondeterminism) !=
                        ExpressionClasses.ContainsNondeterminism,
                        element.Expression.Location,
                        "Properties must be deterministic."))
                    {
                        return this.Assert(
                             (element.Expression.ExpressionClass & ExpressionClasses.ContainsSampling) !=
                             ExpressionClasses.ContainsSampling,
                             element.Expression.Location,
                             "Sampling expressions are not allowed in properties.");
                    }
                }

                // Reached when the type check failed, which was already reported, or when an
                // assertion failed.
                return false;
            }

            /// <summary>
            /// Checks if the children of the specified element type check.
            /// </summary>
            /// <param name="element">
            /// The element.
            /// </param>
            /// <returns>
            /// <c>true</c> if the children of the specified element type check; otherwise, <c>false</c>.
            /// </returns>
            private bool CheckChildren(Construct element)
            {
                // Sub-constructs are dispatched before the element's own expressions are
                // validated. Both All calls stop at the first failure, so a failing child skips
                // every later child and all child expressions.
                return element.Children.All(
                    child =>
                    {
                        return this.Dispatch(child);
                    })
                    &&
                    element.ChildExpressions.All(
                    child =>
                    {
                        return child.IsValid(this.addError);
                    })
                    ;
            }

            /// <summary>
            /// Checks if the specified state expression type checks.
            /// </summary>
            /// <remarks>
            /// <para>A state expression can be of any type. It cannot contain derivatives.</para></remarks>
            /// <param name="expression">
            /// The expression.
            /// </param>
            /// <returns>
            /// <c>true</c> if the specified state expression type checks; otherwise, <c>false</c>.
            /// </returns>
            private bool CheckSxp(Expression expression)
            {
                return this.Assert(
                (expression.ExpressionClass & ExpressionClasses.ContainsDerivative) !=
                ExpressionClasses.ContainsDerivative,
                expression.Location,
                "Derivatives are not allowed here.");
            }

            /// <summary>
            /// Checks if the specified boolean expression type checks.
            /// </summary>
            /// <remarks>
            /// <para>
            /// A boolean expression must be of type boolean. It cannot contain derivatives, nondeterminism, or sampling.
            /// </para>
            /// </remarks>
            /// <param name="expression">
            /// The expression.
            /// </param>
            /// <returns>
            /// <c>true</c> if the specified boolean expression type checks; otherwise, <c>false</c>.
            /// </returns>
            private bool CheckBxp(Expression expression)
            {
                // The type check comes first, and each assertion is skipped once an earlier one
                // fails. A single expression therefore gets at most one error from here.
                return this.CheckTypeEquivalence(BooleanType.Instance, expression.Type, expression.Location)
                    && this.Assert(
                            (expression.ExpressionClass & ExpressionClasses.ContainsDerivative) !=
                            ExpressionClasses.ContainsDerivative,
                            expression.Location,
                            "Derivatives are not allowed here.")
                    && this.Assert(
                            (expression.ExpressionClass & ExpressionClasses.ContainsNondeterminism) !=
                            ExpressionClasses.ContainsNondeterminism,
                            expression.Location,
                            "Nondeterministic expressions are not allowed here.")
                    && this.Assert(
                            (expression.ExpressionClass & ExpressionClasses.ContainsSampling) !=
                            ExpressionClasses.ContainsSampling,
                            expression.Location,
                            "Sampling expressions are not allowed here.");
            }

            /// <summary>
            /// Checks if the specified invariant expression type checks.
            /// </summary>
            /// <remarks>
            /// <para>
            /// An invariant expression must be of type boolean. It cannot contain sampling expressions.
            /// </para>
            /// </remarks>
            /// <param name="expression">
            /// The expression.
            /// </param>
            /// <returns>
            /// <c>true</c> if the specified invariant expression type checks; otherwise, <c>false</c>.
            /// </returns>
            private bool CheckIxp(Expression expression)
            {
                // Unlike CheckBxp, derivatives and nondeterminism are accepted here. The type
                // check runs first, and sampling is tested only if it passes.
                return this.CheckTypeEquivalence(BooleanType.Instance, expression.Type, expression.Location)
                    && this.Assert(
                            (expression.ExpressionClass & ExpressionClasses.ContainsSampling) !=
                            ExpressionClasses.ContainsSampling,
                            expression.Location,
                            "Sampling expressions are not allowed here.");
            }

            /// <summary>
            /// Checks if the specified action expression type checks.
            /// </summary>
            /// <remarks>
            /// <para>
            /// An action expression must be of a numeric type. It cannot contain derivatives, nondeterminism, or sampling.
            /// </para>
            /// </remarks>
            /// <param name="expression">
            /// The expression.
            /// </param>
            /// <returns>
            /// <c>true</c> if the specified action expression type checks; otherwise, <c>false</c>.
            /// </returns>
            private bool CheckAxp(Expression expression)
            {
                // Only IsNumeric is required here. A caller that needs real must check that itself
                // first, as Rate does.
                return this.Assert(
                        expression.Type.IsNumeric,
                        expression.Location,
                        "Expression must be of numeric type.")
                    && this.Assert(
                            (expression.ExpressionClass & ExpressionClasses.ContainsDerivative) !=
                            ExpressionClasses.ContainsDerivative,
                            expression.Location,
                            "Derivatives are not allowed here.")
                    && this.Assert(
                            (expression.ExpressionClass & ExpressionClasses.ContainsNondeterminism) !=
                            ExpressionClasses.ContainsNondeterminism,
                            expression.Location,
                            "Nondeterministic expressions are not allowed here.")
                    && this.Assert(
                            (expression.ExpressionClass & ExpressionClasses.ContainsSampling) !=
                            ExpressionClasses.ContainsSampling,
                            expression.Location,
                            "Sampling expressions are not allowed here.");
            }

            /// <summary>
            /// Checks if the specified types are compatible.
            /// </summary>
            /// <param name="expectedType">
            /// The expected type.
            /// </param>
            /// <param name="actualType">
            /// The actual type.
            /// </param>
            /// <param name="location">
            /// The location.
            /// </param>
            /// <returns>
            /// <c>true</c> if the types are compatible; otherwise, <c>false</c>.
            /// </returns>
            private bool CheckTypeEquivalence(
                ValueSymbolType expectedType,
                ValueSymbolType actualType,
                ILocation location)
            {
                // A missing type yields false without adding an error, so the caller fails with no
                // message from this method.
                if (expectedType is null || actualType is null)
                {
                    return false;
                }

                // Assignability is directional: the actual type must be assignable to the expected
                // one.
                if (!expectedType.IsAssignableFrom(actualType))
                {
                    this.Error(
                        location,
                        "Incompatible expression type: Expected {0}, found {1}.",
                        expectedType.ToString(),
                        actualType.ToString());

                    return false;
                }

                return true;
            }

            /// <summary>
            /// Asserts that the specified value is true.
            /// </summary>
            /// <remarks>
            /// If the specified the value is not true, the specified error message is added to the error handler.
            /// </remarks>
            /// <param name="value">
            /// The value to assert.
            /// </param>
            /// <param name="location">
            /// The location.
            /// </param>
            /// <param name="message">
            /// The message.
            /// </param>
            /// <param name="args">
            /// The arguments.
            /// </param>
            /// <returns>
            /// <c>true</c> if the value is asserted to be true; otherwise, <c>false</c>.
            /// </returns>
            private bool Assert(bool value, ILocation location, string message, params object[] args)
            {
                // Returning the tested value lets checks be chained with && while each failure is
                // still reported.
                if (!value)
                {
                    this.Error(location, message, args);
                }

                return value;
            }

            /// <summary>
            /// Reports an error to the error handler.
            /// </summary>
            /// <param name="location">
            /// The location.
            /// </param>
            /// <param name="message">
            /// The message.
            /// </param>
            /// <param name="args">
            /// The arguments.
            /// </param>
            private void Error(ILocation location, string message, params object[] args)
            {
                // Every type error uses code M2001 with Error severity. The message always goes
                // through string.Format, even with no arguments, so a literal brace in a message
                // must be doubled or it throws FormatException.
                this.addError("M2001", string.Format(message, args), Severity.Error, location);
            }

            /// <summary>
            /// Dispatches the specified element.
            /// </summary>
            /// <param name="element">
            /// The element.
            /// </param>
            /// <returns>
            /// <c>true</c> if the specified element type checks; otherwise, <c>false</c>.
            /// </returns>
            private bool Dispatch(Construct element)
            {
                // Cases are tested top to bottom, so a type deriving from an earlier case's type
                // would be routed to that earlier case. Any other construct only has its children
                // and child expressions checked.
                switch (element)
                {
                    case Delay e:
                        return this.Compute(e);
                    case Guard e:
                        return this.Compute(e);
                    case Invariant e:
                        return this.Compute(e);
                    case ProbabilisticAlternative e:
                        return this.Compute(e);
                    case ProcessCall e:
                        return this.Compute(e);
                    case Rate e:
                        return this.Compute(e);
                    case StaticInvariant e:
                        return this.Compute(e);
                    case StaticWith e:
                        return this.Compute(e);
                    case Urgent e:
                        return this.Compute(e);
                    case With e:
                        return this.Compute(e);
                    default:
                        return this.Compute(element);
                }
            }

            /// <summary>
            /// Computes the specified element.
            /// </summary>
            /// <param name="element">
            /// The element.
            /// </param>
            /// <returns>
            /// <c>true</c> if the specified element type checks; otherwise, <c>false</c>.
            /// </returns>
            private bool Compute(Construct element)
            {
                return this.CheckChildren(element);
            }

            /// <summary>
            /// Computes the specified element.
            /// </summary>
            /// <param name="element">
            /// The element.
            /// </param>
            /// <returns>
            /// <c>true</c> if the specified element type checks; otherwise, <c>false</c>.
            /// </returns>
            private bool Compute(Assignment element)
            {
                // The single & evaluates both IsValid calls, so errors on both sides are reported.
                // It binds tighter than &&, so the remaining checks run only when both sides are
                // valid. The types are compared first. Then the right side must be free of
                // derivatives. Then the left side must have no derivatives, nondeterminism or
                // sampling. Each step runs only if the previous one passed.
                return element.Left.IsValid(this.addError)
                       & element.Right.IsValid(this.addError)
                       &&
                       this.CheckTypeEquivalence(element.Left.Type, element.Right.Type, element.Right.Location)
                       && this.CheckSxp(element.Right)
                       && this.Assert(
                              (element.Left.ExpressionClass & ExpressionClasses.ContainsDerivative) !=
                              ExpressionClasses.ContainsDerivative,
                              element.Left.Location,
                              "Derivatives are not allowed on the left-hand side of an assignment.")
                       && this.Assert(
                              (element.Left.ExpressionClass & ExpressionClasses.ContainsNondeterminism) !=
                              ExpressionClasses.ContainsNondeterminism,
                              element.Left.Location,
                              "The left-hand side of an assignment must be deterministic.")
                       && this.Assert(
                              (element.Left.ExpressionClass & ExpressionClasses.ContainsSampling) !=
                              ExpressionClasses.ContainsSampling,
                              element.Left.Location,
                              "Sampling expressions are not allowed on the left-hand side of an assignment.");
            }

            /// <summary>
            /// Computes the specified element.
            /// </summary>
            /// <param name="element">
            /// The element.
            /// </param>
            /// <returns>
            /// <c>true</c> if the specified element type checks; otherwise, <c>false</c>.
            /// </returns>
            private bool Compute(Delay element)
            {
                // The delay expression must be assignable to real, free of derivatives and
                // deterministic; sampling is not rejected in it. The condition must be a boolean
                // expression and cannot read continuous variables. Each step runs only if the
                // previous one passed.
                return this.CheckChildren(element)
                       &&
                       this.CheckTypeEquivalence(
                            RealType.Instance, element.Expression.Type, element.Expression.Location)
                       && this.CheckSxp(element.Expression)
                       && this.Assert(
                            (element.Expression.ExpressionClass & ExpressionClasses.ContainsNondeterminism) !=
                            ExpressionClasses.ContainsNondeterminism,
                            element.Condition.Location,
                            "Delay expressions cannot be nondeterministic.")
                       && this.CheckBxp(element.Condition)
                       && this.Assert(
                            (element.Condition.ExpressionClass & ExpressionClasses.ContainsContinuousVariable) !=
                            ExpressionClasses.ContainsContinuousVariable,
                            element.Condition.Location,
                            "Continuous variables are not allowed in delay conditions.");
            }

            /// <summary>
            /// Computes the specified element.
            /// </summary>
            /// <param name="element">
            /// The element.
            /// </param>
            /// <returns>
            /// <c>true</c> if the specified element type checks; otherwise, <c>false</c>.
            /// </returns>
            private bool Compute(Guard element)
            {
                return this.CheckChildren(element) && this.CheckBxp(element.Condition);
            }

            /// <summary>
            /// Computes the specified element.
            /// </summary>
            /// <param name="element">
            /// The element.
            /// </param>
            /// <returns>
            /// <c>true</c> if the specified element type checks; otherwise, <c>false</c>.
            /// </returns>
            private bool Compute(Invariant element)
            {
                return this.CheckChildren(element) && this.CheckIxp(element.Condition);
            }

            /// <summary>
            /// Computes the specified element.
            /// </summary>
            /// <param name="element">
            /// The element.
            /// </param>
            /// <returns>
            /// <c>true</c> if the specified element type checks; otherwise, <c>false</c>.
            /// </returns>
            private bool Compute(ProbabilisticAlternative element)
            {
                // Each alternative needs a numeric weight and valid assignments. All stops at the
                // first failing alternative, and within one alternative at the first failing
                // assignment, so later ones are not reported. Assignments are checked only here,
                // since Dispatch has no case for them.
                return this.CheckChildren(element) 
                    && element.WeightedAlternatives.All(
                        walt => this.CheckAxp(walt.Weight) && walt.Assignments.All(assgn => this.Compute(assgn)));
            }

            /// <summary>
            /// Computes the specified element.
            /// </summary>
            /// <param name="element">
            /// The element.
            /// </param>
            /// <returns>
            /// <c>true</c> if the specified element type checks; otherwise, <c>false</c>.
            /// </returns>
            private bool Compute(ProcessCall element)
            {
                // If the children fail, argument count and types are not checked.
                if (!this.CheckChildren(element))
                {
                    return false;
                }

                // Null entries in the callee's parameter list are not counted. A null list counts
                // as zero, so only a call with no arguments matches it.
                int count = element.Process.Parameters == null 
                    ? 0 
                    : element.Process.Parameters.Count(p => p is not null);

                if (count != element.Parameters.Length)
                {
                    // Counts are formatted with the invariant culture so the message does not vary
                    // with the current culture.
                    this.Error(
                        element.Location,
                        "Wrong number of parameters in process call: Expected {0}, found {1}.",
                        count.ToString(System.Globalization.NumberFormatInfo.InvariantInfo),
                        element.Parameters.Length.ToString(System.Globalization.NumberFormatInfo.InvariantInfo));

                    return false;
                }

                bool check = true;
                // Every argument is folded in with &=, so all mismatches are reported. For each
                // argument the type comes first, and the derivative rule runs only if the type
                // matches.
                for (int argIx = 0; argIx < element.Parameters.Length; argIx++)
                {
                    check &= this.CheckTypeEquivalence(
                        element.Process.Parameters[argIx].Type,
                        element.Parameters[argIx].Type,
                        element.Parameters[argIx].Location)
                        && this.CheckSxp(element.Parameters[argIx]);
                }
                return check;
            }

            /// <summary>
            /// Computes the specified element.
            /// </summary>
            /// <param name="element">
            /// The element.
            /// </param>
            /// <returns>
            /// <c>true</c> if the specified element type checks; otherwise, <c>false</c>.
            /// </returns>
            private bool Compute(Rate element)
            {
                // The rate must be assignable to real and then pass the action-expression rules.
                // It also must not read clocks or continuous variables. Each step runs only if the
                // previous one passed.
                return this.CheckChildren(element)
                       &&
                       this.CheckTypeEquivalence(
                           RealType.Instance, element.RateExpression.Type, element.RateExpression.Location)
                       && this.CheckAxp(element.RateExpression)
                       && this.Assert(
                              (element.RateExpression.ExpressionClass & ExpressionClasses.ContainsClockVariable) !=
                              ExpressionClasses.ContainsClockVariable,
                              element.RateExpression.Location,
                              "Clock variables are not allowed in rate expressions.")
                       && this.Assert(
                              (element.RateExpression.ExpressionClass & ExpressionClasses.ContainsContinuousVariable) !=
                              ExpressionClasses.ContainsContinuousVariable,
                              element.RateExpression.Location,
                              "Continuous variables are not allowed in rate expressions.");
            }

            /// <summary>
            /// Computes the specified element.
            /// </summary>
            /// <param name="element">
            /// The element.
            /// </param>
            /// <returns>
            /// <c>true</c> if the specified element type checks; otherwise, <c>false</c>.
            /// </returns>
            private bool Compute(StaticInvariant element)
            {
                return this.CheckChildren(element) && this.CheckIxp(element.Condition);
            }

            /// <summary>
            /// Computes the specified element.
            /// </summary>
            /// <param name="element">
            /// The element.
            /// </param>
            /// <returns>
            /// <c>true</c> if the specified element type checks; otherwise, <c>false</c>.
            /// </returns>
            private bool Compute(StaticWith element)
            {
                // A with condition is a boolean expression that also cannot read clocks or
                // continuous variables.
                return this.CheckChildren(element)
                       && this.CheckBxp(element.Condition)
                       && this.Assert(
                              (element.Condition.ExpressionClass & ExpressionClasses.ContainsClockVariable) !=
                              ExpressionClasses.ContainsClockVariable,
                              element.Condition.Location,
                              "Clock variables are not allowed in the condition of a \"with\" construct.")
                       && this.Assert(
                              (element.Condition.ExpressionClass & ExpressionClasses.ContainsContinuousVariable) !=
                              ExpressionClasses.ContainsContinuousVariable,
                              element.Condition.Location,
                              "Continuous variables are not allowed in the condition of a \"with\" construct.");
            }

            /// <summary>
            /// Computes the specified element.
            /// </summary>
            /// <param name="element">
            /// The element.
            /// </param>
            /// <returns>
            /// <c>true</c> if the specified element type checks; otherwise, <c>false</c>.
            /// </returns>
            private bool Compute(Urgent element)
            {
                return this.CheckChildren(element) && this.CheckBxp(element.Condition)
                       && this.Assert(
                              (element.Condition.ExpressionClass & ExpressionClasses.ContainsDerivative) !=
                              ExpressionClasses.ContainsDerivative,
                              element.Condition.Location,
                              "Derivatives are not allowed in deadlines.");
            }

            /// <summary>
            /// Computes the specified element.
            /// </summary>
            /// <param name="element">
            /// The element.
            /// </param>
            /// <returns>
            /// <c>true</c> if the specified element type checks; otherwise, <c>false</c>.
            /// </returns>
            private bool Compute(With element)
            {
                // Same rules as StaticWith.
                return this.CheckChildren(element)
                       && this.CheckBxp(element.Condition)
                       && this.Assert(
                              (element.Condition.ExpressionClass & ExpressionClasses.ContainsClockVariable) !=
                              ExpressionClasses.ContainsClockVariable,
                              element.Condition.Location,
                              "Clock variables are not allowed in the condition of a \"with\" construct.")
                       && this.Assert(
                              (element.Condition.ExpressionClass & ExpressionClasses.ContainsContinuousVariable) !=
                              ExpressionClasses.ContainsContinuousVariable,
                              element.Condition.Location,
                              "Continuous variables are not allowed in the condition of a \"with\" construct.");
            }
        }
    }
}
