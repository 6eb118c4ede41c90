/*
 * Turns lexer tokens into an expression tree by recursive descent, with one method per precedence
 * level that calls the next tighter level for its operands and folds repeated operators into
 * left-nested nodes. A private State object carries the lexer, the error callback, the current
 * symbol table and a property-mode flag. The flag is handed to the lexer on every advance and lets
 * the grammar accept path quantifiers and temporal operators. Indices, arguments, bounds and
 * similar nested parts switch the flag off for their extent. Two public entry points build the
 * state, skip a leading BOF token, parse, and can insist that nothing follows. Parse methods
 * signal failure by returning null (or false), usually after reporting through the callback, and
 * callers pass that failure upward without recovery.
 */
using System;
using System.Collections.Generic;
using Pelrifen.Modularity;

namespace Pelrifen.Expressions
{
    /// <summary>
    ///   Contains methods for parsing expressions.
    /// </summary>
    public static class ExpressionParser<T>
        where T : Token, new()
    {
        /// <summary>
        ///   Represents the internal state of the parser.
        /// </summary>
        private class State
        {
            /// <summary>
            ///   The lexer used for the input.
            /// </summary>
            public readonly ExpressionLexer<T> Lexer;

            /// <summary>
            ///   Reports an error.
            /// </summary>
            public readonly ComponentErrorHandler ReportError;

            /// <summary>
            ///   The current token read from input.
            /// </summary>
            public Token Current => Lexer.Current;

            /// <summary>
            ///   Tracks whether a property expression is being parsed.
            /// </summary>
            private bool isPropertyExpression;

            /// <summary>
            ///   The symbol table to use.
            /// </summary>
            public ISymbolTable SymbolTable;

            /// <summary>
            ///   Initializes a new instance of the <see cref="State" /> class.
            /// </summary>
            public State(ExpressionLexer<T> lexer, ISymbolTable symtab, ComponentErrorHandler reportError, bool isPropertyExpression)
            {
                // The three dependencies are checked when the state is built, so a missing one
                // fails here instead of at the first token or the first reported error.
                if (lexer == null)
                    throw new ArgumentNullException(nameof(lexer));
                if (symtab == null)
                    throw new ArgumentNullException(nameof(symtab));
                if (reportError == null)
                    throw new ArgumentNullException(nameof(reportError));

                Lexer = lexer;
                ReportError = reportError;
                SymbolTable = symtab;
                // The starting mode comes from the entry point: false from ParseExpression, true
                // from ParseProperty.
                this.isPropertyExpression = isPropertyExpression;
            }

            /// <summary>
            ///   Gets the next token from the input.
            /// </summary>
            public void Next()
            {
                // The lexer receives the current mode on every advance, so changing the flag only
                // affects tokens read after the change. That is why callers switch mode before
                // calling Next, not after.
                Lexer.Next(isPropertyExpression);
            }

            /// <summary>
            ///   Gets the next token from the input, updating the location.
            /// </summary>
            public void Next(ref ILocation loc)
            {
                // The location of the token being consumed is folded into loc before advancing,
                // and a null loc starts a fresh span. Starting from null and calling this twice,
                // for an opening brace and then a name, gives one span covering both tokens.
                loc = loc == null ? Current.Location : loc.Merge(Current.Location);
                Next();
            }

            /// <summary>
            ///   Gets a value indicating whether a property expression is being parsed.
            /// </summary>
            public bool IsPropertyExpression => isPropertyExpression;

            /// <summary>
            ///   Marks that a property expression is being parsed, if not already marked. May be disposed to restore the previous state.
            /// </summary>
            public IDisposable EnterPropertyExpression()
            {
                // Returns null when the flag is already set, so there is nothing to undo. A C#
                // using statement skips disposal of a null resource, so callers can wrap code
                // unconditionally and only the outermost change is restored.
                if (isPropertyExpression)
                    return null;

                isPropertyExpression = true;
                // The callback sets the flag back to false, the value it had before this call.
                return new Disposer(() => this.isPropertyExpression = false);
            }

            /// <summary>
            ///   Marks that a property expression is not being parsed, if it currently is. May be disposed to restore the previous state.
            /// </summary>
            public IDisposable ExitPropertyExpression()
            {
                // This mirrors EnterPropertyExpression. When property mode is already off it
                // returns null, so a nested exit inside another exit leaves the restoring to the
                // outer one.
                if (!isPropertyExpression)
                    return null;

                isPropertyExpression = false;
                // The callback turns property mode back on, since it was on before this call.
                return new Disposer(() => this.isPropertyExpression = true);
            }
        }

        /// <summary>
        ///   Tries to parse the <paramref name="lexer" /> into an expression.
        /// </summary>
        /// <param name="lexer">The lexer to read tokens from.</param>
        /// <param name="symtab">The symbol table to use for name lookup.</param>
        /// <param name="reportError">Reports an error.</param>
        /// <param name="requireEOF">Indicates whether an error should be reported if the lexer reads any tokens after the expression.</param>
        public static Expression ParseExpression(ExpressionLexer<T> lexer, ISymbolTable symtab, ComponentErrorHandler reportError, bool requireEOF = false)
        {
            // The caller's table is wrapped on each call before any lookup, so every name in this
            // parse resolves through the wrapper.
            symtab = new BuiltInWrappedSymbolTable(symtab);
            var state = new State(lexer, symtab, reportError, false);

            // A lexer that has not advanced yet sits on a BOF token, and stepping past it puts the
            // first real token in Current. A lexer already past BOF is used from where it stands.
            if (state.Current.Type == TokenType.BOF)
                state.Next();

            // This is the location of the expression's first token. It is kept so that a
            // trailing-input error can span from the start of the expression to the leftover
            // token.
            var eofLocation = state.Current.Location;

            // A plain expression starts at the conditional level. Path operators are never reached
            // because the state's flag is false.
            var result = ParseConditional(state);

            if (requireEOF)
            {
                // An Error token at the end is not reported again. For input of two names in a row
                // with requireEOF set, parsing stops at the second name, the whole span is
                // reported as invalid, and the parsed first name is discarded.
                if (state.Current.Type != TokenType.EOF && state.Current.Type != TokenType.Error)
                {
                    reportError(string.Empty, "Invalid expression.", Severity.Error, eofLocation.Merge(state.Current.Location));
                    return null;
                }
            }

            // Without requireEOF, any leftover tokens stay in the lexer for the caller to read,
            // and the result may be null after an error.
            return result;
        }

        /// <summary>
        ///   Tries to parse the <paramref name="lexer" /> into a property expression.
        /// </summary>
        /// <param name="lexer">The lexer to read tokens from.</param>
        /// <param name="symtab">The symbol table to use for name lookup.</param>
        /// <param name="reportError">Reports an error.</param>
        /// <param name="requireEOF">Indicates whether an error should be reported if the lexer reads any tokens after the expression.</param>
        public static Expression ParseProperty(ExpressionLexer<T> lexer, ISymbolTable symtab, ComponentErrorHandler reportError, bool requireEOF = false)
        {
            // The steps match ParseExpression, but the state starts in property mode, so temporal
            // and path operators are accepted and the lexer is told to read property tokens.
            symtab = new BuiltInWrappedSymbolTable(symtab);
            var state = new State(lexer, symtab, reportError, true);

            if (state.Current.Type == TokenType.BOF)
                state.Next();

            var eofLocation = state.Current.Location;

            // The private ParseExpression dispatches on the flag and so reaches
            // ParsePropertyBinary at the top level.
            var result = ParseExpression(state);

            if (requireEOF)
            {
                if (state.Current.Type != TokenType.EOF && state.Current.Type != TokenType.Error)
                {
                    // The same trailing-input check as in ParseExpression, with a
                    // property-specific message.
                    reportError(string.Empty, "Invalid property.", Severity.Error, eofLocation.Merge(state.Current.Location));
                    return null;
                }
            }

            return result;
        }

        /// <summary>
        ///   Parses an expression.
        /// </summary>
        private static Expression ParseExpression(State state)
        {
            // Sub-expressions parsed under ExitPropertyExpression come through here with the flag
            // off, so they reach ParseConditional and never accept Until, Release or WeakUntil at
            // their top.
            if (state.IsPropertyExpression)
                return ParsePropertyBinary(state);

            return ParseConditional(state);
        }

        /// <summary>
        ///   Parses binary operator on a predicate expression.
        /// </summary>
        private static Expression ParsePropertyBinary(State state)
        {
            // The left operand is a full conditional, so the binary path operators bind more
            // loosely than every other operator: a And b Until c becomes Until(BooleanAnd(a, b),
            // c).
            var primaryExp = ParseConditional(state);
            if (primaryExp == null)
                return null;

            // This is the location of the operator token; it is merged into the node's span
            // between the two operands.
            var loc = state.Current.Location;

            // At most one Release, Until or WeakUntil is accepted, since there is no loop. In a
            // Until b Until c the second operator is left unread, and with requireEOF it is
            // reported as invalid input.
            switch (state.Current.Type)
            {
                case TokenType.Release:
                {
                    // Bounds come right after the operator token and before the right operand, as
                    // bracket groups read by ParsePropertyBounds while still in property mode.
                    state.Next();

                    ExpressionInterval stepBounds, timeBounds;
                    List<PathOperator.RewardBound> rewardBounds;

                    if (!ParsePropertyBounds(state, out stepBounds, out timeBounds, out rewardBounds))
                        return null;

                    // The right operand is also a conditional, and it is not checked for a further
                    // path operator.
                    var releaser = ParseConditional(state);
                    if (releaser == null)
                        return null;

                    // The reward bounds are copied into an array for the node. The span runs from
                    // the left operand through the operator to the right operand, so the bounds
                    // fall inside it.
                    return new Release(primaryExp, releaser, stepBounds, timeBounds, rewardBounds.ToArray(), primaryExp.Location.Merge(loc).Merge(releaser.Location));
                }

                case TokenType.Until:
                {
                    state.Next();

                    ExpressionInterval stepBounds, timeBounds;
                    List<PathOperator.RewardBound> rewardBounds;

                    if (!ParsePropertyBounds(state, out stepBounds, out timeBounds, out rewardBounds))
                        return null;

                    var goal = ParseConditional(state);
                    if (goal == null)
                        return null;

                    return new Until(primaryExp, goal, stepBounds, timeBounds, rewardBounds.ToArray(), primaryExp.Location.Merge(loc).Merge(goal.Location));
                }

                case TokenType.WeakUntil:
                {
                    state.Next();

                    ExpressionInterval stepBounds, timeBounds;
                    List<PathOperator.RewardBound> rewardBounds;

                    if (!ParsePropertyBounds(state, out stepBounds, out timeBounds, out rewardBounds))
                        return null;

                    var goal = ParseConditional(state);
                    if (goal == null)
                        return null;

                    return new WeakUntil(primaryExp, goal, stepBounds, timeBounds, rewardBounds.ToArray(), primaryExp.Location.Merge(loc).Merge(goal.Location));
                }

                default:
                    // Without a path operator the conditional is returned unchanged, so a plain
                    // expression is valid at property level.
                    return primaryExp;
            }
        }

        /// <summary>
        ///   Parses the optional time bounds for the 'until' and 'weak until' operators.
        /// </summary>
        private static bool ParsePropertyBounds(State state, out ExpressionInterval stepBounds, out ExpressionInterval timeBounds, out List<PathOperator.RewardBound> rewardBounds, bool onlyEquality = false)
        {
            // A syntax error returns false at once. Overconstrained or mixed bounds only clear
            // this flag, so later bracket groups are still parsed and checked.
            var result = true;

            // All three outputs start empty, so callers always get non-null bounds even when no
            // bracket group follows the operator.
            stepBounds = new ExpressionInterval();
            timeBounds = new ExpressionInterval();
            rewardBounds = new List<PathOperator.RewardBound>();

            // Each turn of the loop consumes one group made of an opening bracket, accumulations,
            // an optional braced reward, a comparison, an expression and a closing bracket. Groups
            // repeat for as long as the next token is LeftBracket.
            while (state.Current.Type == TokenType.LeftBracket)
            {
                // loc starts null, so the first Next begins the group's span at its opening
                // bracket.
                ILocation loc = null;
                state.Next(ref loc);

                ILocation accumulationLoc;
                RewardAccumulations accumulation;

                // At least one step, time or exit accumulation token must follow the bracket, and
                // several may be combined into one flag set.
                if (!ParseAccumulations(state, ref loc, out accumulationLoc, out accumulation))
                    return false;

                Expression rewardExpr = null;
                if (state.Current.Type == TokenType.LeftBrace)
                {
                    // Property mode is switched off before advancing past the brace. This way the
                    // reward's tokens are lexed and parsed as an ordinary expression, and the
                    // using block restores the mode afterwards.
                    using (state.ExitPropertyExpression())
                    {
                        state.Next(ref loc);
                        rewardExpr = ParseExpression(state);
                    }

                    if (rewardExpr == null)
                        return false;

                    loc = loc.Merge(rewardExpr.Location);

                    if (!EatToken(TokenType.RightBrace, state, ref loc))
                        return false;
                }

                ComparisonOperator comp;
                if (onlyEquality)
                {
                    if (state.Current.Type != TokenType.Equal)
                    {
                        state.ReportError(string.Empty, "Expected \"" + Token.TypeToString(TokenType.Equal) + "\".", Severity.Error, state.Current.Location);
                        return false;
                    }

                    comp = ComparisonOperator.Equal;
                }
                else
                {
                    // The comparison token maps to the operator that ConstrainExpressionInterval
                    // applies. Any other token ends the group with an error that lists all five
                    // choices.
                    switch (state.Current.Type)
                    {
                        case TokenType.Less:
                            comp = ComparisonOperator.LessThan;
                            break;

                        case TokenType.LessOrEqual:
                            comp = ComparisonOperator.LessThanOrEqual;
                            break;

                        case TokenType.Greater:
                            comp = ComparisonOperator.GreaterThan;
                            break;

                        case TokenType.GreaterOrEqual:
                            comp = ComparisonOperator.GreaterThanOrEqual;
                            break;

                        case TokenType.Equal:
                            comp = ComparisonOperator.Equal;
                            break;

                        default:
                            state.ReportError(string.Empty, "Expected \"" + Token.TypeToString(TokenType.Less) + "\", \"" + Token.TypeToString(TokenType.LessOrEqual) + "\", \"" + Token.TypeToString(TokenType.Greater) + "\", \"" + Token.TypeToString(TokenType.GreaterOrEqual) + "\" or \"" + Token.TypeToString(TokenType.Equal) + "\".", Severity.Error, state.Current.Location);
                            return false;
                    }
                }

                Expression expr;
                // The bound is parsed outside property mode. The comparison token is consumed
                // inside the block, so the bound's first token is lexed in that mode.
                using (state.ExitPropertyExpression())
                {
                    state.Next(ref loc);
                    expr = ParseExpression(state);
                }

                if (expr == null)
                    return false;

                loc = loc.Merge(expr.Location);

                // A closing bracket is required, and after it loc covers the whole group.
                if (!EatToken(TokenType.RightBracket, state, ref loc))
                    return false;
                
                // A group with a braced reward expression becomes a reward bound instead of a step
                // or time bound, and the loop then moves to the next group.
                if (rewardExpr != null || NumericValue.One.Equals(rewardExpr))
                {
                    PathOperator.RewardBound rewBound = null;

                    // A group with the same accumulation and an equal reward expression is merged
                    // into the existing entry when the new comparison does not clash. T{r} <= 5
                    // then T{r} >= 1 gives one entry bounded on both sides. T{r} <= 5 then T{r} <=
                    // 3 clashes on the upper side and adds a second entry bounded by 3.
                    for (int i = 0; i < rewardBounds.Count; i++)
                    {
                        if (rewardBounds[i].Accumulation == accumulation && rewardBounds[i].Expression.Equals(rewardExpr))
                        {
                            // ConstrainExpressionInterval assigns a new interval to this local, so
                            // the stored entry stays unchanged when the merge is rejected.
                            var bounds = rewardBounds[i].Bounds;

                            // The name passed is null, so a clash reports nothing here and just
                            // makes the search move on to the next entry.
                            if (ConstrainExpressionInterval(state, ref bounds, comp, expr, null, accumulationLoc))
                            {
                                rewBound = rewardBounds[i] = new PathOperator.RewardBound(rewardExpr, accumulation, bounds, rewardBounds[i].Location.Merge(loc));
                                break;
                            }
                        }
                    }

                    if (rewBound == null)
                    {
                        // When no entry accepts the bound, a new entry starts from a fresh
                        // interval with this one comparison applied. The constraint's return value
                        // is not checked here.
                        var bounds = new ExpressionInterval();

                        ConstrainExpressionInterval(state, ref bounds, comp, expr, null, accumulationLoc);

                        // The new entry's span is the whole bracket group.
                        rewardBounds.Add(new PathOperator.RewardBound(rewardExpr, accumulation, bounds, loc));
                    }

                    continue;
                }
                
                // Exit accumulation feeds the same interval as Steps, so S >= 2 in one group and E
                // <= 9 in another constrain the lower and upper sides of one step interval.
                if (accumulation == RewardAccumulations.Steps || accumulation == RewardAccumulations.Exit)
                {
                    if (!ConstrainExpressionInterval(state, ref stepBounds, comp, expr, "step bounds", accumulationLoc))
                        result = false;
                }
                else if (accumulation == RewardAccumulations.Time)
                {
                    if (!ConstrainExpressionInterval(state, ref timeBounds, comp, expr, "time bounds", accumulationLoc))
                        result = false;
                }
                else
                {
                    // A combined set such as Steps|Time, from two accumulation tokens in one
                    // group, matches neither single-kind branch and lands here. The error is
                    // recorded and the loop keeps parsing the remaining groups.
                    state.ReportError(string.Empty, "Cannot combine a step and time bound in a single constraint.", Severity.Error, accumulationLoc);
                    result = false;
                }
            }

            // True only if no group was overconstrained or mixed. Every caller treats false as
            // failure and returns null.
            return result;
        }

        /// <summary>
        ///   Parses one or more step or time accumulations.
        /// </summary>
        private static bool ParseAccumulations(State state, ref ILocation loc, out ILocation accumulationLoc, out RewardAccumulations accumulation)
        {
            // These defaults keep the out parameters assigned on the error path.
            accumulation = RewardAccumulations.None;
            accumulationLoc = state.Current.Location;

            // The first token must be one of the three accumulation kinds. When it is not, nothing
            // is consumed and an error is reported.
            if (state.Current.Type == TokenType.TimeAccumulation)
                accumulation = RewardAccumulations.Time;
            else if (state.Current.Type == TokenType.StepAccumulation)
                accumulation = RewardAccumulations.Steps;
            else if (state.Current.Type == TokenType.ExitAccumulation)
                accumulation = RewardAccumulations.Exit;
            else
            {
                state.ReportError(String.Empty, "Expected \"" + Token.TypeToString(TokenType.StepAccumulation) + "\", \"" + Token.TypeToString(TokenType.TimeAccumulation) + "\" or \"" + Token.TypeToString(TokenType.ExitAccumulation) + "\".", Severity.Error, state.Current.Location);
                return false;
            }

            // The loop's first Next consumes the token just examined and then checks whether
            // another accumulation follows. Repeated kinds are OR-ed in, so T then S gives
            // Time|Steps, while S then S gives just Steps. The first token that is not an
            // accumulation ends the loop and is left unconsumed.
            while (true)
            {
                state.Next(ref loc);

                if (state.Current.Type == TokenType.TimeAccumulation)
                {
                    accumulation |= RewardAccumulations.Time;
                    // The accumulation span grows to cover every accumulation token. Bound errors
                    // for the group are reported at this span.
                    accumulationLoc = accumulationLoc.Merge(state.Current.Location);
                }
                else if (state.Current.Type == TokenType.StepAccumulation)
                {
                    accumulation |= RewardAccumulations.Steps;
                    accumulationLoc = accumulationLoc.Merge(state.Current.Location);
                }
                else if (state.Current.Type == TokenType.ExitAccumulation)
                {
                    accumulation |= RewardAccumulations.Exit;
                    accumulationLoc = accumulationLoc.Merge(state.Current.Location);
                }
                else
                    break;
            }
            return true;
        }

        /// <summary>
        ///   Constraints an expression interval based on a comparison operator and another expression, returning a value indicating whether
        ///   the final interval is not overconstrained.
        /// </summary>
        private static bool ConstrainExpressionInterval(State state, ref ExpressionInterval interval, ComparisonOperator compOp, Expression boundExp, string name, ILocation accumulationLoc)
        {
            // The method both checks and applies. The clash test runs against the interval as it
            // stands, and the new interval is assigned even when a clash was found.
            var result = true;

            // Equal clashes with any interval that is not the whole real line. LessThan and
            // LessThanOrEqual clash with an existing upper bound, and GreaterThan and
            // GreaterThanOrEqual clash with an existing lower bound.
            if ((compOp == ComparisonOperator.Equal && !interval.IsRealLine) ||
                ((compOp == ComparisonOperator.LessThan || compOp == ComparisonOperator.LessThanOrEqual) && interval.Upper != null) ||
                ((compOp == ComparisonOperator.GreaterThan || compOp == ComparisonOperator.GreaterThanOrEqual) && interval.Lower != null))
            {
                // A null name suppresses the message, which lets reward-bound merging try
                // candidates quietly.
                if (name != null)
                    state.ReportError(string.Empty, "Overconstrained " + name + ".", Severity.Error, accumulationLoc);
                result = false;
            }

            // Equal replaces the interval with one built from the single expression and drops
            // earlier bounds. The other operators replace one side and carry over the other side's
            // bound and inclusiveness. From an interval with neither bound, <= 5 then > 2 gives
            // lower 2 exclusive and upper 5 inclusive.
            if (compOp == ComparisonOperator.Equal)
                interval = new ExpressionInterval(boundExp);
            else if (compOp == ComparisonOperator.LessThan || compOp == ComparisonOperator.LessThanOrEqual)
                interval = new ExpressionInterval(interval.Lower, interval.IsLowerInclusive, boundExp, compOp == ComparisonOperator.LessThanOrEqual);
            else if (compOp == ComparisonOperator.GreaterThan || compOp == ComparisonOperator.GreaterThanOrEqual)
                interval = new ExpressionInterval(boundExp, compOp == ComparisonOperator.GreaterThanOrEqual, interval.Upper, interval.IsUpperInclusive);
            else
                throw new InvalidOperationException();

            return result;
        }

        /// <summary>
        ///   Parses a conditional expression.
        /// </summary>
        private static Expression ParseConditional(State state)
        {
            // thenLoc and elseLoc start null, so EatToken sets each one to its keyword's location
            // for the node's span.
            Expression cond, trueExpr, falseExpr;
            ILocation thenLoc = null, elseLoc = null;
            ILocation ifLoc;
            
            // In the keyword form if c then a else b, all three parts are full conditionals, so
            // the condition and both branches may themselves be if or question-mark expressions.
            if (state.Current.Type == TokenType.If)
            {
                ifLoc = state.Current.Location;
                state.Next();
                cond = ParseConditional(state);

                if (cond == null)
                    return null;

                if (!EatToken(TokenType.Then, state, ref thenLoc))
                    return null;

                trueExpr = ParseConditional(state);

                if (trueExpr == null)
                    return null;

                if (!EatToken(TokenType.Else, state, ref elseLoc))
                    return null;

                falseExpr = ParseConditional(state);

                if (falseExpr == null)
                    return null;

                // The span joins every part, from the if keyword through the else branch.
                return new Choice(cond, trueExpr, falseExpr, ifLoc.Merge(cond.Location).Merge(thenLoc).Merge(trueExpr.Location).Merge(elseLoc).Merge(falseExpr.Location));
            }

            // In the operator form, the condition is parsed at implication level, so the Question
            // token binds more loosely than Implies.
            cond = ParseImplication(state);

            if (cond == null)
                return null;

            if (state.Current.Type != TokenType.Question)
                return cond;

            ifLoc = state.Current.Location;
            state.Next();
            // Both branches recurse into ParseConditional, which makes the operator
            // right-associative: a ? b : c ? d : e becomes Choice(a, b, Choice(c, d, e)).
            trueExpr = ParseConditional(state);

            if (trueExpr == null)
                return null;

            // The colon is checked inline instead of through EatToken, so this message appears
            // even when the current token is an Error token.
            if (state.Current.Type != TokenType.Colon)
            {
                state.ReportError(string.Empty, "Expected \":\".", Severity.Error, state.Current.Location);
                return null;
            }

            elseLoc = state.Current.Location;
            state.Next();
            falseExpr = ParseConditional(state);

            if (falseExpr == null)
                return null;

            // This form has no leading keyword, so the span starts at the condition.
            return new Choice(cond, trueExpr, falseExpr, cond.Location.Merge(ifLoc).Merge(trueExpr.Location).Merge(elseLoc).Merge(falseExpr.Location));
        }

        /// <summary>
        ///   Parses an implication expression.
        /// </summary>
        private static Expression ParseImplication(State state)
        {
            // Each turn folds one more Implies into the left side, so three operands build
            // Implication.Create(Implication.Create(a, b), c). Nodes here come from a factory
            // method, not a constructor.
            var lhs = ParseBooleanOr(state);

            if (lhs == null)
                return null;

            while (true)
            {
                // The operator location is captured before the type test, while the operator is
                // still the current token.
                var operatorLocation = state.Current.Location;

                if (state.Current.Type != TokenType.Implies)
                    break;

                state.Next();
                var rhs = ParseBooleanOr(state);

                if (rhs == null)
                    return null;

                lhs = Implication.Create(lhs, rhs, lhs.Location.Merge(operatorLocation).Merge(rhs.Location));
            }

            return lhs;
        }

        /// <summary>
        ///   Parses a boolean 'or' expression.
        /// </summary>
        private static Expression ParseBooleanOr(State state)
        {
            // Or binds tighter than Implies and looser than And, so a Or b And c gives
            // BooleanOr(a, BooleanAnd(b, c)).
            var lhs = ParseBooleanAnd(state);

            if (lhs == null)
                return null;

            while (true)
            {
                var operatorLocation = state.Current.Location;

                if (state.Current.Type != TokenType.Or)
                    break;

                state.Next();
                var rhs = ParseBooleanAnd(state);

                if (rhs == null)
                    return null;

                // The result nests to the left: three operands joined by Or produce
                // BooleanOr(BooleanOr(a, b), c).
                lhs = new BooleanOr(lhs, rhs, lhs.Location.Merge(operatorLocation).Merge(rhs.Location));
            }

            return lhs;
        }

        /// <summary>
        ///   Parses a boolean 'and' expression.
        /// </summary>
        private static Expression ParseBooleanAnd(State state)
        {
            // The operands of And are equality comparisons, so an equality test binds tighter than
            // And.
            var lhs = ParseEqualityComparison(state);

            if (lhs == null)
                return null;

            while (true)
            {
                var operatorLocation = state.Current.Location;

                if (state.Current.Type != TokenType.And)
                    break;

                state.Next();
                var rhs = ParseEqualityComparison(state);

                if (rhs == null)
                    return null;

                lhs = new BooleanAnd(lhs, rhs, lhs.Location.Merge(operatorLocation).Merge(rhs.Location));
            }

            return lhs;
        }

        /// <summary>
        ///   Parses an equality comparison expression.
        /// </summary>
        private static Expression ParseEqualityComparison(State state)
        {
            // Equal and NotEqual sit one level above the ordering comparisons and can be chained.
            // a Equal b Equal c parses as Equal(Equal(a, b), c), which compares the first test's
            // result with c.
            var lhs = ParseNumericComparison(state);

            if (lhs == null)
                return null;

            while (true)
            {
                var operatorLocation = state.Current.Location;

                if (state.Current.Type == TokenType.Equal)
                {
                    state.Next();
                    var rhs = ParseNumericComparison(state);

                    if (rhs == null)
                        return null;

                    lhs = new Equal(lhs, rhs, lhs.Location.Merge(operatorLocation).Merge(rhs.Location));
                }
                else if (state.Current.Type == TokenType.NotEqual)
                {
                    state.Next();
                    var rhs = ParseNumericComparison(state);

                    if (rhs == null)
                        return null;

                    lhs = new NotEqual(lhs, rhs, lhs.Location.Merge(operatorLocation).Merge(rhs.Location));
                }
                else
                    break;
            }

            return lhs;
        }

        /// <summary>
        ///   Parses a numeric comparison expression.
        /// </summary>
        private static Expression ParseNumericComparison(State state)
        {
            // Ordering comparisons take additive operands, so a Plus 1 Less b compares the sum.
            // Chains nest to the left like the other levels.
            var lhs = ParseAdditive(state);

            if (lhs == null)
                return null;

            while (true)
            {
                var operatorLocation = state.Current.Location;

                if (state.Current.Type == TokenType.Less)
                {
                    state.Next();
                    var rhs = ParseAdditive(state);

                    if (rhs == null)
                        return null;

                    lhs = new LessThan(lhs, rhs, lhs.Location.Merge(operatorLocation).Merge(rhs.Location));
                }
                else if (state.Current.Type == TokenType.LessOrEqual)
                {
                    state.Next();
                    var rhs = ParseAdditive(state);

                    if (rhs == null)
                        return null;

                    lhs = new LessThanOrEqual(lhs, rhs, lhs.Location.Merge(operatorLocation).Merge(rhs.Location));
                }
                else if (state.Current.Type == TokenType.Greater)
                {
                    state.Next();
                    var rhs = ParseAdditive(state);

                    if (rhs == null)
                        return null;

                    lhs = new GreaterThan(lhs, rhs, lhs.Location.Merge(operatorLocation).Merge(rhs.Location));
                }
                else if (state.Current.Type == TokenType.GreaterOrEqual)
                {
                    state.Next();
                    var rhs = ParseAdditive(state);

                    if (rhs == null)
                        return null;

                    lhs = new GreaterThanOrEqual(lhs, rhs, lhs.Location.Merge(operatorLocation).Merge(rhs.Location));
                }
                else
                    break;
            }

            return lhs;
        }

        /// <summary>
        ///   Parses an additive expression.
        /// </summary>
        private static Expression ParseAdditive(State state)
        {
            // Plus and Minus share one level and associate to the left: a Minus b Plus c becomes
            // Addition(Subtraction(a, b), c).
            var lhs = ParseMultiplicative(state);

            if (lhs == null)
                return null;

            while (true)
            {
                var operatorLocation = state.Current.Location;

                if (state.Current.Type == TokenType.Plus)
                {
                    state.Next();
                    var rhs = ParseMultiplicative(state);

                    if (rhs == null)
                        return null;

                    lhs = new Addition(lhs, rhs, lhs.Location.Merge(operatorLocation).Merge(rhs.Location));
                }
                else if (state.Current.Type == TokenType.Minus)
                {
                    state.Next();
                    var rhs = ParseMultiplicative(state);

                    if (rhs == null)
                        return null;

                    lhs = new Subtraction(lhs, rhs, lhs.Location.Merge(operatorLocation).Merge(rhs.Location));
                }
                else
                    break;
            }

            return lhs;
        }

        /// <summary>
        ///   Parses a multiplicative expression.
        /// </summary>
        private static Expression ParseMultiplicative(State state)
        {
            // Multiply, Divide and Modulo share one level above the additive one, so a Plus b
            // Multiply c multiplies first. a Divide b Multiply c becomes
            // Multiplication(Division(a, b), c).
            var lhs = ParseUnary(state);

            if (lhs == null)
                return null;

            while (true)
            {
                var operatorLocation = state.Current.Location;

                if (state.Current.Type == TokenType.Multiply)
                {
                    state.Next();
                    var rhs = ParseUnary(state);

                    if (rhs == null)
                        return null;

                    lhs = new Multiplication(lhs, rhs, lhs.Location.Merge(operatorLocation).Merge(rhs.Location));
                }
                else if (state.Current.Type == TokenType.Divide)
                {
                    state.Next();
                    var rhs = ParseUnary(state);

                    if (rhs == null)
                        return null;

                    lhs = new Division(lhs, rhs, lhs.Location.Merge(operatorLocation).Merge(rhs.Location));
                }
                else if (state.Current.Type == TokenType.Modulo)
                {
                    state.Next();
                    var rhs = ParseUnary(state);

                    if (rhs == null)
                        return null;

                    lhs = new Modulo(lhs, rhs, lhs.Location.Merge(operatorLocation).Merge(rhs.Location));
                }
                else
                    break;
            }

            return lhs;
        }
        
        /// <summary>
        ///   Parses a unary expression.
        /// </summary>
        private static Expression ParseUnary(State state)
        {
            // This is the location of the prefix operator; it is merged with the operand's span.
            var operatorLocation = state.Current.Location;

            // Prefix operators recurse into ParseUnary, so they stack and bind tighter than any
            // binary operator. Two Minus tokens give UnaryMinus(UnaryMinus(x)), and Not a And b
            // gives BooleanAnd(BooleanNot(a), b).
            switch (state.Current.Type)
            {
                case TokenType.Not:
                {
                    state.Next();

                    var expr = ParseUnary(state);
                    if (expr == null)
                        return null;

                    return new BooleanNot(expr, operatorLocation.Merge(expr.Location));
                }
                case TokenType.Minus:
                {
                    state.Next();

                    var expr = ParseUnary(state);
                    if (expr == null)
                        return null;

                    return new UnaryMinus(expr, operatorLocation.Merge(expr.Location));
                }
                case TokenType.IntegerCast:
                {
                    state.Next();

                    var expr = ParseUnary(state);
                    if (expr == null)
                        return null;

                    return new IntegerCast(expr, operatorLocation.Merge(expr.Location));
                }
                default:
                {
                    // The path quantifiers and temporal prefix operators are tried before the
                    // primary expression only in property mode.
                    if (state.IsPropertyExpression)
                        return ParsePropertyUnary(state);

                    return ParsePrimary(state);
                }
            }
        }

        /// <summary>
        ///   Parses a special predicate unary expression.
        /// </summary>
        private static Expression ParsePropertyUnary(State state)
        {
            ILocation operatorLocation = state.Current.Location;

            // As with the ordinary prefix operators, each operand here is a unary expression.
            // Eventually a And b therefore applies Eventually to a only, and a wider operand needs
            // a LeftBrace group.
            switch (state.Current.Type)
            {
                case TokenType.Exists:
                {
                    state.Next();

                    var expr = ParseUnary(state);
                    if (expr == null)
                        return null;

                    return new ExistsPath(expr, operatorLocation.Merge(expr.Location));
                }

                case TokenType.ForAll:
                {
                    state.Next();

                    var expr = ParseUnary(state);
                    if (expr == null)
                        return null;

                    return new ForAllPaths(expr, operatorLocation.Merge(expr.Location));
                }

                case TokenType.Always:
                {
                    state.Next();

                    ExpressionInterval stepBounds, timeBounds;
                    List<PathOperator.RewardBound> rewardBounds;

                    // Step, time and reward bounds follow the operator and come before the
                    // operand. They are parsed while property mode is still on.
                    if (!ParsePropertyBounds(state, out stepBounds, out timeBounds, out rewardBounds))
                        return null;

                    var expr = ParseUnary(state);
                    if (expr == null)
                        return null;

                    // The span covers the operator and the operand, with the bounds lying between
                    // them.
                    return new Always(expr, stepBounds, timeBounds, rewardBounds.ToArray(), operatorLocation.Merge(expr.Location));
                }

                case TokenType.Eventually:
                {
                    state.Next();

                    ExpressionInterval stepBounds, timeBounds;
                    List<PathOperator.RewardBound> rewardBounds;

                    if (!ParsePropertyBounds(state, out stepBounds, out timeBounds, out rewardBounds))
                        return null;

                    var expr = ParseUnary(state);
                    if (expr == null)
                        return null;

                    return new Eventually(expr, stepBounds, timeBounds, rewardBounds.ToArray(), operatorLocation.Merge(expr.Location));
                }
                
                default:
                    return ParsePrimary(state);
            }
        }

        /// <summary>
        ///   Parses a primary expression.
        /// </summary>
        private static Expression ParsePrimary(State state)
        {
            // name is set only when a group carries a label or an identifier is read.
            string name = null;
            var loc = state.Current.Location;

            switch (state.Current.Type)
            {
                // A LeftBrace group may be labelled: a StringValue followed by a Colon names the
                // enclosed expression and yields a NamedExpression. Without a label the inner
                // expression is returned as it is, so the braces only affect grouping.
                case TokenType.LeftBrace:
                {
                    state.Next();

                    if (state.Current.Type == TokenType.StringValue)
                    {
                        name = state.Current.Text;
                        loc = loc.Merge(state.Current.Location);
                        state.Next();

                        if (!EatToken(TokenType.Colon, state, ref loc))
                            return null;
                    }

                    // The enclosed expression uses the current mode, so in property mode a group
                    // can contain Until, Release or WeakUntil.
                    Expression expr = ParseExpression(state);

                    if (expr == null)
                        return null;

                    if (!EatToken(TokenType.RightBrace, state, ref loc))
                        return null;

                    if (name != null)
                        return new NamedExpression(name, expr, loc);

                    return expr;
                }

                // A bracket starts an array literal. Its elements are parsed outside property
                // mode, and the Next inside the block makes the first element's token lexed in
                // that mode.
                case TokenType.LeftBracket:
                {
                    Expression[] options;
                    using (state.ExitPropertyExpression())
                    {
                        state.Next();
                        options = ParseList(state, ParseExpression, TokenType.RightBracket);
                    }
                    
                    if (options == null)
                        return null;

                    // The span is extended to the closing bracket before EatToken checks and
                    // consumes it.
                    loc = loc.Merge(state.Current.Location);
                    
                    if (!EatToken(TokenType.RightBracket, state, ref loc))
                        return null;
                    
                    return new ArrayValue(options, loc);
                }

                case TokenType.Identifier:
                {
                    name = state.Current.Text;

                    // PI and E are matched before any symbol lookup, so these two names always
                    // give mathematical constants and never refer to a variable, function or
                    // datatype.
                    if (name == "PI" || name == "E")
                    {
                        state.Next();
                        return new ConstantValue(name == "PI" ? MathematicalConstant.Pi : MathematicalConstant.E, loc);
                    }

                    bool tryFunctionCallOrDatatypeValue;
                    // ParseVariableAccess consumes the identifier. When the next token is
                    // LeftBrace or LeftCurly, it returns null with the flag set and leaves that
                    // token for a call or datatype value.
                    Expression expr = ParseVariableAccess(state, out tryFunctionCallOrDatatypeValue);

                    // When the flag is clear, the result is returned even if it is null, because
                    // any error was already reported.
                    if (!tryFunctionCallOrDatatypeValue)
                        return expr;

                    // LeftBrace selects a function call; otherwise, and here only LeftCurly can
                    // follow, a datatype value is parsed. Each name is looked up in its own kind
                    // of symbol.
                    if (state.Current.Type == TokenType.LeftBrace)
                    {
                        var fs = state.SymbolTable.LookupFunction(name, loc);

                        if (fs == null)
                        {
                            state.ReportError(string.Empty, "Use of undefined function \"" + name + "\".", Severity.Error, loc);
                            return null;
                        }

                        return ParseFunctionCallBody(fs, state, loc);
                    }
                    else
                    {
                        var sType = state.SymbolTable.LookupDatatype(name, loc);

                        if (sType == null)
                        {
                            state.ReportError(string.Empty, "Use of undefined datatype \"" + name + "\".", Severity.Error, loc);
                            return null;
                        }

                        return ParseDatatypeValueBody(sType, state, loc);
                    }
                }

                case TokenType.Derivative:
                {
                    state.Next();

                    if (!EatToken(TokenType.LeftBrace, state, ref loc))
                        return null;

                    Expression variableExpr;

                    // The derivative operand must be a plain variable: constants are refused and
                    // no index, member or option access is parsed. This keeps the
                    // VariableReference cast below valid.
                    if ((variableExpr = ParseVariableAccess(state, false, true)) == null)
                        return null;

                    loc = loc.Merge(variableExpr.Location);

                    if (!EatToken(TokenType.RightBrace, state, ref loc))
                        return null;

                    return new Derivative((VariableReference) variableExpr, loc);
                }

                case TokenType.Nondeterministic:
                    state.Next();

                    // The keyword is consumed here, and the body parser expects the opening
                    // LeftBrace next.
                    return ParseNondeterministicBody(state, loc);

                case TokenType.Array:
                    state.Next();

                    return ParseArrayConstructorBody(state, loc);

                case TokenType.NumericValue:
                {
                    // The numeric token carries a numerator and a denominator, kept as an exact
                    // rational. Both are read before the lexer advances.
                    Expression expr = new NumericValue(new Rational(state.Current.Numerator, state.Current.Denominator), loc);
                    state.Next();
                    return expr;
                }

                case TokenType.True:
                    state.Next();
                    return new BooleanValue(true, loc);

                case TokenType.False:
                    state.Next();
                    return new BooleanValue(false, loc);
                    
                case TokenType.EmptyOption:
                    state.Next();
                    return new EmptyOption(loc);

                // OptionValue is followed by a LeftBrace group whose contents are read outside
                // property mode. The brace is eaten inside the block, so the inner expression's
                // first token is lexed in that mode.
                case TokenType.OptionValue:
                {
                    state.Next();

                    Expression value;
                    using (state.ExitPropertyExpression())
                    {
                        if (!EatToken(TokenType.LeftBrace, state, ref loc))
                            return null;

                        value = ParseExpression(state);
                    }

                    if (value == null)
                        return null;

                    loc = loc.Merge(value.Location);

                    if (!EatToken(TokenType.RightBrace, state, ref loc))
                        return null;

                    return new OptionValue(value, loc);
                }
                
                case TokenType.Filter:
                    state.Next();

                    return ParsePropertyFilterBody(state, loc);

                // Both probability queries share one body parser and differ only in the node that
                // the callback builds.
                case TokenType.ProbabilityMax:
                    state.Next();

                    return ParsePropertyQueryBody((query, queryLoc) => new MaximumProbabilityValue(query, queryLoc), state, loc);

                case TokenType.ProbabilityMin:
                    state.Next();

                    return ParsePropertyQueryBody((query, queryLoc) => new MinimumProbabilityValue(query, queryLoc), state, loc);

                case TokenType.SteadyStateMax:
                    state.Next();

                    return ParseSteadyStateValueBody(NondeterminismResolution.Maximum, state, loc);

                case TokenType.SteadyStateMin:
                    state.Next();

                    return ParseSteadyStateValueBody(NondeterminismResolution.Minimum, state, loc);

                // The resolution value tells the body parser whether to build the maximum or the
                // minimum node type; the grammar is the same for both.
                case TokenType.ExpectedMax:
                    state.Next();

                    return ParseExpectedValueBody(NondeterminismResolution.Maximum, state, loc);

                case TokenType.ExpectedMin:
                    state.Next();

                    return ParseExpectedValueBody(NondeterminismResolution.Minimum, state, loc);

                case TokenType.Initial:
                    state.Next();

                    return new InitialStatePredicate(state.Current.Location);

                case TokenType.Deadlock:
                    state.Next();

                    return new DeadlockStatePredicate(state.Current.Location);

                case TokenType.Timelock:
                    state.Next();

                    return new TimelockStatePredicate(state.Current.Location);

                // An Error token from the lexer ends the parse without a further message here.
                case TokenType.Error:
                    return null;

                default:
                    // Any other token is parsed as a variable access. That reports a missing
                    // identifier through ExpectToken and reports a function-call shape as an
                    // error.
                    return ParseVariableAccess(state);
            }
        }

        /// <summary>
        ///   Parses a function call.
        /// </summary>
        private static Expression ParseFunctionCallBody(FunctionSymbol fs, State state, ILocation loc)
        {
            // Current is the LeftBrace that made ParsePrimary choose a call. The arguments follow
            // as a comma list up to RightBrace.
            if (!EatToken(TokenType.LeftBrace, state, ref loc))
                return null;

            Expression[] args;
            // Arguments are parsed outside property mode. ParseList stops before the closing brace
            // and does not consume it.
            using (state.ExitPropertyExpression())
                args = ParseList(state, ParseExpression, TokenType.RightBrace);

            if (args == null)
                return null;

            loc = loc.Merge(state.Current.Location);

            if (!EatToken(TokenType.RightBrace, state, ref loc))
                return null;

            // A symbol that is a probability distribution produces a sampling node instead of a
            // plain call, with the same arguments.
            var distribution = fs as ProbabilityDistributionSymbol;

            if (distribution != null)
                return new SamplingExpression(distribution, args, loc);

            return new FunctionCall(fs, args, loc);
        }

        /// <summary>
        ///   Parses a datatype value.
        /// </summary>
        private static Expression ParseDatatypeValueBody(Datatype sType, State state, ILocation loc)
        {
            // Datatype values put LeftCurly and RightCurly around a comma list of members, each an
            // Identifier, a Colon and an expression.
            if (!EatToken(TokenType.LeftCurly, state, ref loc))
                return null;

            DatatypeMemberValue[] members;
            using (state.ExitPropertyExpression())
                members = ParseList(state, ParseDatatypeValueMember, TokenType.RightCurly);

            if (members == null)
                return null;

            loc = loc.Merge(state.Current.Location);

            if (!EatToken(TokenType.RightCurly, state, ref loc))
                return null;

            return new DatatypeValue(sType, members, loc);
        }

        /// <summary>
        ///   Parses a datatype value member.
        /// </summary>
        private static DatatypeMemberValue ParseDatatypeValueMember(State state)
        {
            // The member name is read before EatToken checks that the token is an identifier. On a
            // mismatch it is dropped together with the null return.
            var memberName = state.Current.Text;
            ILocation loc = null;

            if (!EatToken(TokenType.Identifier, state, ref loc))
                return null;

            if (!EatToken(TokenType.Colon, state, ref loc))
                return null;

            var value = ParseExpression(state);
            if (value == null)
                return null;

            loc = loc.Merge(value.Location);

            return new DatatypeMemberValue(memberName, value);
        }

        /// <summary>
        ///   Parses the body of a filter value.
        /// </summary>
        private static Expression ParsePropertyFilterBody(State state, ILocation loc)
        {
            FilterFunction function;

            if (!EatToken(TokenType.LeftBrace, state, ref loc))
                return null;

            // The filter function name must be an identifier whose text
            // PropertyFilter.TryParseFunction accepts. An unknown name is reported at its own
            // location.
            if (!ExpectToken(TokenType.Identifier, state))
                return null;

            if (!PropertyFilter.TryParseFunction(state.Current.Text, out function))
            {
                state.ReportError(string.Empty, "Invalid filter function \"" + state.Current.Text + "\".", Severity.Error, state.Current.Location);
                return null;
            }

            loc = loc.Merge(state.Current.Location);
            state.Next(); // Skip filter function token.

            // After the function come two expressions separated by commas. Both are parsed in the
            // current mode and passed to the node in the order they appear.
            if (!EatToken(TokenType.Comma, state, ref loc))
                return null;

            Expression tpredExpr = ParseExpression(state);
            if (tpredExpr == null)
                return null;

            loc = loc.Merge(tpredExpr.Location);

            if (!EatToken(TokenType.Comma, state, ref loc))
                return null;

            Expression expr = ParseExpression(state);
            if (expr == null)
                return null;

            loc = loc.Merge(expr.Location);

            if (!EatToken(TokenType.RightBrace, state, ref loc))
                return null;

            return new PropertyFilter(function, tpredExpr, expr, loc);
        }

        /// <summary>
        ///   Parses the body of a probability query, creating the result with <paramref name="constructor" />.
        /// </summary>
        private static Expression ParsePropertyQueryBody(Func<Expression, ILocation, Expression> constructor, State state, ILocation loc)
        {
            // The brace checks here are made inline, so unlike EatToken they report even when the
            // current token is an Error token.
            if (state.Current.Type != TokenType.LeftBrace)
            {
                state.ReportError(String.Empty, "Expected \"" + Token.TypeToString(TokenType.LeftBrace) + "\".", Severity.Error, state.Current.Location);
                return null;
            }

            state.Next(ref loc);

            Expression expr = ParseExpression(state);

            if (expr == null)
                return null;

            loc = loc.Merge(expr.Location);

            if (state.Current.Type != TokenType.RightBrace)
            {
                state.ReportError(String.Empty, "Expected \"" + Token.TypeToString(TokenType.RightBrace) + "\".", Severity.Error, state.Current.Location);
                return null;
            }

            state.Next(ref loc);

            // The callback receives the inner expression and the span from the keyword through the
            // closing brace.
            return constructor(expr, loc);
        }

        /// <summary>
        ///   Parses the key expected for an expected value query.
        /// </summary>
        private static Expression ParseExpectedValueBody(NondeterminismResolution maxMin, State state, ILocation loc)
        {
            // The form is optional bracket groups, then LeftBrace, accumulations, an optional
            // braced reward, an optional Comma and condition, and RightBrace.
            ExpectedValue.RewardInstant[] rewards;
            Expression stepBound = null;
            Expression timeBound = null;

            // Bracket groups reuse ParsePropertyBounds, so any comparison is accepted, but only
            // the lower side of each interval is kept below.
            if (state.Current.Type == TokenType.LeftBracket)
            {
                ExpressionInterval stepBounds, timeBounds;
                List<PathOperator.RewardBound> rewardBounds;

                if (!ParsePropertyBounds(state, out stepBounds, out timeBounds, out rewardBounds))
                    return null;

                // A step or time value is passed on only if some group constrained that interval.
                // The interval's Lower becomes the single value.
                if (!stepBounds.IsRealLine)
                    stepBound = stepBounds.Lower;

                if (!timeBounds.IsRealLine)
                    timeBound = timeBounds.Lower;

                // Each reward bound becomes a reward instant at its interval's lower side and
                // keeps its expression, accumulation and span.
                rewards = rewardBounds.SelectArray(rb => new ExpectedValue.RewardInstant(rb.Expression, rb.Accumulation, rb.Bounds.Lower, rb.Location));
            }
            else
                rewards = new ExpectedValue.RewardInstant[0];

            if (!EatToken(TokenType.LeftBrace, state, ref loc))
                return null;

            ILocation accumulationLoc;
            RewardAccumulations accumulation;

            // The accumulation part inside the braces is mandatory.
            if (!ParseAccumulations(state, ref loc, out accumulationLoc, out accumulation))
                return null;

            Expression rewardExpression;
            if (state.Current.Type == TokenType.LeftBrace)
            {
                // A braced reward is parsed outside property mode. Without one, the reward
                // defaults to the constant 1 at the current token's location.
                using (state.ExitPropertyExpression())
                {
                    state.Next(ref loc);
                    rewardExpression = ParseExpression(state);
                }

                if (rewardExpression == null)
                    return null;

                loc = loc.Merge(rewardExpression.Location);

                if (!EatToken(TokenType.RightBrace, state, ref loc))
                    return null;
            }
            else
                rewardExpression = new NumericValue(1, state.Current.Location);

            Expression condition = null;
            // A Comma introduces an optional condition, which is parsed in the current mode.
            if (state.Current.Type == TokenType.Comma)
            {
                state.Next();
                condition = ParseExpression(state);

                if (condition == null)
                    return null;

                loc = loc.Merge(condition.Location);
            }

            if (!EatToken(TokenType.RightBrace, state, ref loc))
                return null;

            // The resolution picks the node type, and both types receive the same parts.
            if (maxMin == NondeterminismResolution.Maximum)
                return new MaximumExpectedValue(rewardExpression, accumulation, condition, stepBound, timeBound, rewards, loc);

            return new MinimumExpectedValue(rewardExpression, accumulation, condition, stepBound, timeBound, rewards, loc);
        }

        /// <summary>
        ///   Parses the key expected for an steady-state query.
        /// </summary>
        private static Expression ParseSteadyStateValueBody(NondeterminismResolution maxMin, State state, ILocation loc)
        {
            // The form is LeftBrace, accumulations, an optional braced reward that defaults to 1,
            // and RightBrace. Unlike expected values, there are no bounds and no condition.
            if (!EatToken(TokenType.LeftBrace, state, ref loc))
                return null;

            ILocation accumulationLoc;
            RewardAccumulations accumulation;

            if (!ParseAccumulations(state, ref loc, out accumulationLoc, out accumulation))
                return null;

            Expression rewardExpression;
            if (state.Current.Type == TokenType.LeftBrace)
            {
                using (state.ExitPropertyExpression())
                {
                    state.Next(ref loc);
                    rewardExpression = ParseExpression(state);
                }

                if (rewardExpression == null)
                    return null;

                loc = loc.Merge(rewardExpression.Location);

                if (!EatToken(TokenType.RightBrace, state, ref loc))
                    return null;
            }
            else
                rewardExpression = new NumericValue(1, state.Current.Location);

            if (!EatToken(TokenType.RightBrace, state, ref loc))
                return null;

            if (maxMin == NondeterminismResolution.Maximum)
                return new MaximumSteadyStateValue(rewardExpression, accumulation, loc);

            return new MinimumSteadyStateValue(rewardExpression, accumulation, loc);
        }

        /// <summary>
        ///   Parses a comma-separated list of elements, stopping, but not consuming the token before <paramref name="endToken" />.
        /// </summary>
        private static TElement[] ParseList<TElement>(State state, Func<State, TElement> parseElement, TokenType endToken)
            where TElement : class
        {
            // An end token right away yields an empty array without consuming anything, so empty
            // argument lists and empty array literals are valid.
            if (state.Current.Type == endToken)
                return new TElement[0];

            var elements = new List<TElement>();

            while (true)
            {
                TElement element = parseElement(state);
                // A failure in any element aborts the whole list with null, and the elements
                // already parsed are dropped.
                if (element == null)
                    return null;

                elements.Add(element);

                // Elements continue only while a Comma follows. After a trailing Comma,
                // parseElement runs on the end token.
                if (state.Current.Type != TokenType.Comma)
                    break;

                state.Next();
            }

            // The end token is left for the caller, which merges its location and eats it.
            return elements.ToArray();
        }

        /// <summary>
        ///   Parses a nondeterministic selection expression.
        /// </summary>
        private static Expression ParseNondeterministicBody(State state, ILocation loc)
        {
            // The form is LeftBrace, Identifier, Comma, expression, RightBrace. The identifier
            // declares a real-typed variable that is visible only inside the expression.
            if (!EatToken(TokenType.LeftBrace, state, ref loc))
                return null;

            if (!ExpectToken(TokenType.Identifier, state))
                return null;

            // A nested table is installed on the state for the body, so every lookup during the
            // body sees the new name ahead of the outer table.
            var newVals = new NestedValueSymbolsTable(state.SymbolTable);
            state.SymbolTable = newVals;

            VariableSymbol varDecl;
            Expression expr;

            // The finally block puts the parent table back on every exit path, including the early
            // null returns, so the name never leaks into the surrounding expression.
            try
            {
                varDecl = new VariableSymbol(state.Current.Text, RealType.Instance, false, state.Current.Location, null);
                // The symbol is added before the body is parsed, so references to it inside the
                // body resolve to this declaration.
                newVals.Add(state.Current.Text, varDecl);
                state.Next(ref loc);

                using (state.ExitPropertyExpression())
                {
                    if (!EatToken(TokenType.Comma, state, ref loc))
                        return null;

                    expr = ParseExpression(state);
                }

                if (expr == null)
                    return null;

                loc = loc.Merge(expr.Location);
            }
            finally
            {
                state.SymbolTable = newVals.Parent;
            }

            if (!EatToken(TokenType.RightBrace, state, ref loc))
                return null;

            // The node holds a reference to the declared variable together with the body.
            return new Nondeterministic(new VariableReference(varDecl, varDecl.Location), expr, loc);
        }

        /// <summary>
        ///   Parses an array construction expression.
        /// </summary>
        private static Expression ParseArrayConstructorBody(State state, ILocation loc)
        {
            VariableSymbol indexVar;
            Expression initExpr;
            Expression lengthExpr;

            // The whole constructor, including the opening brace, is parsed outside property mode,
            // so all of its contents are lexed in that mode.
            using (state.ExitPropertyExpression())
            {
                if (!EatToken(TokenType.LeftBrace, state, ref loc))
                    return null;

                if (!ExpectToken(TokenType.Identifier, state))
                    return null;

                // The index name and location are saved now, but the symbol is declared only after
                // the length, so the length expression cannot refer to the index.
                var indexVarName = state.Current.Text;
                var indexVarLocation = state.Current.Location;
                state.Next(ref loc);

                if (!EatToken(TokenType.Comma, state, ref loc))
                    return null;

                lengthExpr = ParseExpression(state);
                if (lengthExpr == null)
                    return null;

                loc = loc.Merge(lengthExpr.Location);

                if (!EatToken(TokenType.Comma, state, ref loc))
                    return null;

                // Add the new variable symbol.
                var newVals = new NestedValueSymbolsTable(state.SymbolTable);
                state.SymbolTable = newVals;

                try
                {
                    // The index variable is integer-typed and visible only while the initializer
                    // is parsed, and the finally restores the previous table on every path. For
                    // index i, length n and initializer i Multiply 2, only the initializer sees i.
                    indexVar = new VariableSymbol(indexVarName, IntegerType.Instance, false, indexVarLocation, null);
                    newVals.Add(indexVarName, indexVar);

                    initExpr = ParseExpression(state);
                    if (initExpr == null)
                        return null;

                    loc = loc.Merge(initExpr.Location);
                }
                finally
                {
                    state.SymbolTable = newVals.Parent;
                }
            }

            if (!EatToken(TokenType.RightBrace, state, ref loc))
                return null;

            return new ArrayConstructor(new VariableReference(indexVar, indexVar.Location), lengthExpr, initExpr, loc);
        }

        /// <summary>
        ///   Parses a complex variable access: indexed, datatype access, or just a variable.
        /// </summary>
        private static Expression ParseVariableAccess(State state, bool allowConstantAccess = true, bool onlyVariableReference = false)
        {
            bool tryFunctionCallOrDatatypeValue;
            // This wrapper serves places where only a variable or constant may appear. A call or
            // datatype-value shape is turned into an error, and the null result is returned.
            var result = ParseVariableAccess(state, out tryFunctionCallOrDatatypeValue, allowConstantAccess, onlyVariableReference);

            if (tryFunctionCallOrDatatypeValue)
                state.ReportError(string.Empty, "Expected variable access, found beginning of function call.", Severity.Error, state.Current.Location);

            return result;
        }

        /// <summary>
        ///   Parses a complex variable access: indexed, datatype access, or just a variable.
        /// </summary>
        private static Expression ParseVariableAccess(State state, out bool tryFunctionCallOrDatatypeValue, bool allowConstantAccess = true, bool onlyVariableReference = false)
        {
            // The out flag starts false, so every return path except the call shape leaves it
            // cleared.
            tryFunctionCallOrDatatypeValue = false;
            ILocation loc = null;
            // The name is read before EatToken verifies that the token is an identifier.
            var varName = state.Current.Text;

            if (!EatToken(TokenType.Identifier, state, ref loc))
                return null;

            // An identifier followed by LeftBrace or LeftCurly is treated as a call or datatype
            // value. A null result with the flag set tells the caller that the identifier is
            // already consumed and that no error was reported.
            if (state.Current.Type == TokenType.LeftBrace || state.Current.Type == TokenType.LeftCurly)
            {
                tryFunctionCallOrDatatypeValue = true;
                return null;
            }

            // allowConstantAccess decides whether constants can be found. Derivative passes false,
            // so only variables resolve there.
            var uninstVar = allowConstantAccess ? state.SymbolTable.LookupVariableOrConstant(varName, loc) : state.SymbolTable.LookupVariable(varName, loc);

            if (uninstVar == null)
            {
                state.ReportError(string.Empty, "Use of undefined variable" + (allowConstantAccess ? " or constant" : string.Empty) + " \"" + varName + "\".", Severity.Error, loc);
                return null;
            }

            var uninstConstant = uninstVar as ConstantSymbol;
            if (uninstConstant != null)
            {
                // A constant may not be followed by index, member or option postfix tokens.
                // Otherwise it becomes a ConstantReference, and no postfix parsing takes place.
                if (allowConstantAccess)
                {
                    switch (state.Current.Type)
                    {
                        case TokenType.LeftBracket:
                            state.ReportError(string.Empty, "Cannot access a constant as an array.", Severity.Error, loc);
                            return null;

                        case TokenType.Dot:
                            state.ReportError(string.Empty, "Cannot access a constant as a datatype.", Severity.Error, loc);
                            return null;

                        case TokenType.Not:
                            state.ReportError(string.Empty, "Cannot access a constant a an option.", Severity.Error, loc);
                            return null;

                        default:
                            return new ConstantReference(uninstConstant, loc);
                    }
                }

                // This is reached when constants are not allowed but the symbol found is a
                // constant.
                state.ReportError(string.Empty, "Expected \"" + varName + "\" as variable, found constant.", Severity.Error, loc);
                return null;
            }

            // Any symbol that is not a constant is cast to VariableSymbol.
            LValue expr = new VariableReference((VariableSymbol) uninstVar, loc);

            // Derivative asks for the bare reference, so any postfix tokens are left for its
            // caller.
            if (onlyVariableReference)
                return expr;
            
            // Postfix accessors repeat in any order, each wrapping the expression built so far. a,
            // then an index i, then Dot f, then Not gives
            // OptionAccess(DatatypeAccess(ArrayAccess(a, i), f)).
            while (true)
            {
                switch (state.Current.Type)
                {
                    case TokenType.LeftBracket:
                    {
                        loc = loc.Merge(state.Current.Location);

                        Expression indexExpr;
                        // The index is parsed outside property mode. The bracket is consumed
                        // inside the block, so the index's first token is lexed in that mode.
                        using (state.ExitPropertyExpression())
                        {
                            state.Next();
                            indexExpr = ParseExpression(state);
                        }

                        if (indexExpr == null)
                            return null;

                        loc = loc.Merge(indexExpr.Location);

                        if (!EatToken(TokenType.RightBracket, state, ref loc))
                            return null;

                        expr = new ArrayAccess(expr, indexExpr, loc);
                        break;
                    }

                    case TokenType.Dot:
                    {
                        loc = loc.Merge(state.Current.Location);

                        state.Next();
                        // The member name is taken from the token after the Dot before EatToken
                        // confirms that it is an identifier.
                        varName = state.Current.Text;

                        if (!EatToken(TokenType.Identifier, state, ref loc))
                            return null;

                        expr = new DatatypeAccess(expr, varName, loc);
                        break;
                    }

                    // After a variable, a Not token is consumed as postfix option access, not as a
                    // prefix negation.
                    case TokenType.Not:
                    {
                        loc = loc.Merge(state.Current.Location);

                        state.Next();
                        expr = new OptionAccess(expr, loc);
                        break;
                    }

                    default:
                        return expr;
                }
            }
        }

        /// <summary>
        ///   Checks for the provided token type, reporting error to state if the current token type is not as expected.
        /// </summary>
        private static bool ExpectToken(TokenType expectedType, State state)
        {
            // No message is added when the current token is an Error token, so a lexer error does
            // not also produce a parser message. The token is never consumed here.
            if (state.Current.Type != expectedType)
            {
                if (state.Current.Type != TokenType.Error)
                    state.ReportError(string.Empty, "Expected " + Token.TypeToString(expectedType, true) + ".", Severity.Error, state.Current.Location);
                return false;
            }
            return true;
        }

        /// <summary>
        ///   Eats provided token type, reporting error to state if the next token type is not as expected.
        /// </summary>
        private static bool EatToken(TokenType expectedType, State state, ref ILocation loc)
        {
            // On failure the unexpected token stays current. On success its location joins loc and
            // the lexer advances.
            if (!ExpectToken(expectedType, state))
                return false;

            state.Next(ref loc);
            return true;
        }
    }
}
