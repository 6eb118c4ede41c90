/*
 * Rewrites an automaton so that every variable given a nondeterministic interval value, either as
 * its initial value or in an edge assignment, is replaced by six variables. These hold the
 * interval's lower and upper bound, whether each bound is inclusive, and whether each bound is
 * infinite. The entry method first gathers those assignments and rejects automata in which such a
 * variable could be read twice without being reassigned in between. It then rebuilds the
 * variables, the initial-state restriction, the locations, edges and destinations around the
 * replacement variables. Guards and time-progress conditions go through an expression transformer
 * that turns each comparison against a replaced variable into a test on its bounds, tracking how
 * many negations enclose it. Errors while gathering, and any reference to an original variable
 * left in the result, are reported through the error handler and make the method return null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelrifen.Expressions;
using Pelrifen.Modularity;


namespace Pelrifen.Automaton
{
   internal static class ContinuousNondeterministicExpressionRemover
   {
      /// <summary>
      /// Extension entry point that returns the rewritten automaton, or null after reporting an
      /// error through ceh. The input automaton is only read; new Location, Edge and Destination
      /// objects are built for the result.
      /// </summary>
      public static Automaton RemoveContinuousNondeterministicExpressions(this Automaton automaton,
         ComponentErrorHandler ceh)
      {
         //find nondeterministic initial values and assignments
         var ndDict = new Dictionary<VariableSymbol, List<NondeterministicAssignment>>();
         // GetNondeterministicAssignments is an iterator, so its ErrorExceptions are thrown while
         // this loop enumerates it. That is why the loop, not just the call, sits inside the try.
         try
         {
            foreach( var assignment in GetNondeterministicAssignments(automaton) )
            {
               // A variable may collect several entries: an initial value and one entry per
               // destination that assigns it nondeterministically.
               if( !ndDict.ContainsKey(assignment.Variable) )
                  ndDict.Add(assignment.Variable, new List<NondeterministicAssignment>());

               ndDict[assignment.Variable].Add(assignment);
            }
         }
         catch( ErrorException ee )
         {
            // Gathering stops at the first unsupported form; the error goes to the handler and no
            // automaton is produced.
            ee.RaiseComponentError(ceh);
            return null;
         }

         //make sure that before nondeterministic variables are reused they are reassigned
         foreach( var ndVar in ndDict.Keys )
         {
            // Sources are the locations that read the variable in their time-progress condition or
            // in any outgoing guard. Assignment right-hand sides are not counted here.
            var sources = new HashSet<Location>(automaton.Locations.Where(loc => {
               return loc.TimeProgress.Expression.Descendants.Concat(loc.Edges.SelectMany(e => e.Guard.Expression.Descendants)).OfType<VariableReference>().Any(vr => (vr.Variable == ndVar));
            }));
            // Depth-first search from each source, following only destinations that leave the
            // variable untouched. Reaching any source that way, including the starting one, means
            // an old value could be read a second time. For example, a self loop on a reading
            // location that does not reassign the variable is rejected.
            foreach( var source in sources )
            {
               var que = new Stack<Location>();
               var visited = new HashSet<Location>();
               que.Push(source);

               while( que.Count > 0 )
               {
                  var curr = que.Pop();

                  // Add returns false for a location already expanded, so cycles terminate.
                  if( !visited.Add(curr) )
                     continue;

                  foreach( var edge in curr.Edges )
                  {
                     foreach( var target in edge.Destinations )
                     {
                        // Destinations whose probability expression equals the zero value are
                        // treated as never taken and are not followed.
                        if( NumericValue.Zero.Equals(target.Probability.Expression) )
                           continue;

                        var lhsVars = target.Assignments.Select(assgn => assgn.Left).OfType<VariableReference>();
                        // A destination that assigns the variable ends that path, since the search
                        // does not continue past a reassignment.
                        if( !lhsVars.Any(vr => (vr.Variable == ndVar)) )
                        {
                           // This check comes before the visited test, so a path back into an
                           // already visited source is still reported.
                           if( sources.Contains(target.TargetNode) )
                           {
                              ceh(string.Empty, "Once used, a variable that has a nondeterministic assignment must be reassigned before it can be used again.", Severity.Unsupported, ndVar.Location);
                              return null;
                           }

                           if( !visited.Contains(target.TargetNode) )
                              que.Push(target.TargetNode);
                        }
                     }
                  }
               }
            }
         }

         //create replacement variables
         var replacements = new Dictionary<VariableSymbol, VariableReplacement>();
         foreach( var variable in ndDict.Keys )
            replacements.Add(variable, new VariableReplacement(variable));

         //get initial values (but replace nondeterministic initial values)
         var initialValues = automaton.GetInitialValues(out CommentedExpression initialStatesRestriction);

         // Each replaced variable takes six slots instead of one, hence five extra per
         // replacement. For example, 4 variables with 1 replaced gives 4 + 5 = 9 slots.
         var newVariables = new VariableSymbol[automaton.Variables.Length + replacements.Count * 5];
         // One equality per new variable, plus a final slot for the initial-state restriction
         // returned alongside the initial values.
         var newIVExpressions = new Expression[newVariables.Length + 1];
         // k indexes the new arrays and advances six times for a replaced variable and once
         // otherwise, so after the loop it equals newVariables.Length.
         for( int i = 0, k = 0; i < automaton.Variables.Length; i++ )
         {
            var var = automaton.Variables[i];
            var ivExpression = initialValues[var];

            // A replaced variable with a deterministic initial value v is encoded as the interval
            // [v, v]: both bounds take v, both are inclusive and neither is infinite.
            if( replacements.ContainsKey(automaton.Variables[i]) )
            {
               // Null here means the variable's initial value is deterministic and only its
               // assignments are nondeterministic.
               var nondeterministic = ndDict[var].FirstOrDefault(nda => {
                  return nda.IsInitialValue;
               });

               var replacement = replacements[var];
               newVariables[k] = replacement.LowerBoundValue;
               {
                  // A missing lower bound still needs a value, so the type's default initial value
                  // fills the slot; the infinite flag set below marks it.
                  var initialValue = (nondeterministic != null
                     ? nondeterministic.Interval.Lower ?? replacement.LowerBoundValue.Type.GetDefaultInitialValue(ivExpression.Location)
                     : ivExpression);
                  newIVExpressions[k] = new Equal(new VariableReference(newVariables[k], initialValue.Location), initialValue, initialValue.Location);
               }
               k++;

               newVariables[k] = replacement.LowerBoundIsInclusive;
               {
                  // The interval's inclusiveness is used only for a finite nondeterministic lower
                  // bound; otherwise the flag is true.
                  bool isInclusive = (nondeterministic != null && nondeterministic.Interval.Lower != null
                     ? nondeterministic.Interval.IsLowerInclusive
                     : true);
                  Expression initialValue = new BooleanValue(isInclusive, ivExpression.Location);
                  newIVExpressions[k] = new Equal(new VariableReference(newVariables[k], initialValue.Location), initialValue, initialValue.Location);
               }
               k++;

               newVariables[k] = replacement.LowerBoundIsInfinite;
               {
                  // True only for a nondeterministic initial value whose interval has no lower
                  // bound.
                  Expression initialValue = new BooleanValue(nondeterministic != null && nondeterministic.Interval.Lower == null, ivExpression.Location);
                  newIVExpressions[k] = new Equal(new VariableReference(newVariables[k], initialValue.Location), initialValue, initialValue.Location);
               }
               k++;

               newVariables[k] = replacement.UpperBoundValue;
               {
                  var initialValue = (nondeterministic != null
                     ? nondeterministic.Interval.Upper ?? replacement.UpperBoundValue.Type.GetDefaultInitialValue(ivExpression.Location)
                     : ivExpression);
                  newIVExpressions[k] = new Equal(new VariableReference(newVariables[k], initialValue.Location), initialValue, initialValue.Location);
               }
               k++;

               newVariables[k] = replacement.UpperBoundIsInclusive;
               {
                  // For the upper side the interval's flag is used whenever the initial value is
                  // nondeterministic; a deterministic value counts as inclusive.
                  bool isInclusive = (nondeterministic == null || nondeterministic.Interval.IsUpperInclusive);
                  Expression initialValue = new BooleanValue(isInclusive, ivExpression.Location);
                  newIVExpressions[k] = new Equal(new VariableReference(newVariables[k], initialValue.Location), initialValue, initialValue.Location);
               }
               k++;

               newVariables[k] = replacement.UpperBoundIsInfinite;
               {
                  Expression initialValue = new BooleanValue(nondeterministic != null && nondeterministic.Interval.Upper == null, ivExpression.Location);
                  newIVExpressions[k] = new Equal(new VariableReference(newVariables[k], initialValue.Location), initialValue, initialValue.Location);
               }
               k++;
            }
            else
            {
               // An unreplaced variable keeps its symbol, and its initial value becomes an
               // equality.
               newVariables[k] = var;
               newIVExpressions[k] = new Equal(new VariableReference(newVariables[k], ivExpression.Location), ivExpression, ivExpression.Location);
               k++;
            }
         }
         // Without a returned restriction, the last conjunct is simply true.
         newIVExpressions[newIVExpressions.Length - 1] = (initialStatesRestriction != null ? initialStatesRestriction.Expression : new BooleanValue(true, automaton.SourceLocation));

         // All new locations are created before any edge is built, because edges find their
         // targets through locMap and may point to locations not yet processed.
         var newLocations = new Location[automaton.Locations.Length];
         var locMap = new Dictionary<Location, Location>();
         for( int i = 0; i < automaton.Locations.Length; i++ )
         {
            var originalLoc = automaton.Locations[i];
            var newLoc = new Location(originalLoc.Name, originalLoc.Label, originalLoc.SourceLocation, originalLoc.Comment);
            newLocations[i] = newLoc;
            locMap.Add(originalLoc, newLoc);
         }

         // One transformer instance is shared by all guards and time-progress conditions.
         var nvr = new NondeterministicVariableReplacer(replacements);
         foreach( var originalLoc in automaton.Locations )
         {
            var newLoc = locMap[originalLoc];
            var edges = new Edge[originalLoc.Edges.Length];
            for( int i = 0; i < edges.Length; i++ )
            {
               var originalEdge = originalLoc.Edges[i];
               // Guards start with even polarity; the transformer flips it at each negation.
               var guard = new CommentedExpression(nvr.ReplaceNondeterministicVariables(originalEdge.Guard.Expression, oddNumberOfNegations: false), originalEdge.Guard.SourceLocation, originalEdge.Guard.Comment);
               edges[i] = new Edge(originalEdge.Label, originalEdge.Rate, guard, Array.ConvertAll(originalEdge.Destinations, target => {
                  var newTargetLoc = locMap[target.TargetNode];
                  var newTargetAssignments = new List<Assignment>(target.Assignments.Length);
                  foreach( var assgn in target.Assignments )
                  {
                     var lhsVar = assgn.Left as VariableReference;
                     // Only direct assignments to a replaced variable are expanded into six; all
                     // other assignments are copied unchanged.
                     if( lhsVar != null && replacements.ContainsKey(lhsVar.Variable) )
                     {
                        var replacement = replacements[lhsVar.Variable];
                        // The destination's assignment is matched against the gathered entries
                        // with ==; no match means its right side is deterministic.
                        var ndae = ndDict[lhsVar.Variable].FirstOrDefault(ndae_ => (ndae_.Assignment == assgn));
                        if( ndae == null )
                        {
                           // A deterministic right side e sets both bounds to the same expression
                           // object e, inclusive and finite, which forms the interval [e, e].
                           newTargetAssignments.Add(new Assignment(new VariableReference(replacement.LowerBoundValue, assgn.Left.Location), assgn.Right, assgn.Index, assgn.Location));
                           newTargetAssignments.Add(new Assignment(new VariableReference(replacement.LowerBoundIsInclusive, assgn.Left.Location), new BooleanValue(true, assgn.Right.Location), assgn.Index, assgn.Location));
                           newTargetAssignments.Add(new Assignment(new VariableReference(replacement.LowerBoundIsInfinite, assgn.Left.Location), new BooleanValue(false, assgn.Right.Location), assgn.Index, assgn.Location));
                           newTargetAssignments.Add(new Assignment(new VariableReference(replacement.UpperBoundValue, assgn.Left.Location), assgn.Right, assgn.Index, assgn.Location));
                           newTargetAssignments.Add(new Assignment(new VariableReference(replacement.UpperBoundIsInclusive, assgn.Left.Location), new BooleanValue(true, assgn.Right.Location), assgn.Index, assgn.Location));
                           newTargetAssignments.Add(new Assignment(new VariableReference(replacement.UpperBoundIsInfinite, assgn.Left.Location), new BooleanValue(false, assgn.Right.Location), assgn.Index, assgn.Location));
                        }
                        else
                        {
                           // A nondeterministic right side takes its bounds from the interval; a
                           // missing bound gets the type's default value, inclusive true and
                           // infinite true. For example, an interval with an exclusive lower bound
                           // 0 and no upper bound gives lower 0, false, false and upper default,
                           // true, true.
                           newTargetAssignments.Add(new Assignment(new VariableReference(replacement.LowerBoundValue, assgn.Left.Location), ndae.Interval.Lower ?? replacement.LowerBoundValue.Type.GetDefaultInitialValue(assgn.Right.Location), assgn.Index, assgn.Location));
                           newTargetAssignments.Add(new Assignment(new VariableReference(replacement.LowerBoundIsInclusive, assgn.Left.Location), new BooleanValue(ndae.Interval.Lower == null || ndae.Interval.IsLowerInclusive, assgn.Right.Location), assgn.Index, assgn.Location));
                           newTargetAssignments.Add(new Assignment(new VariableReference(replacement.LowerBoundIsInfinite, assgn.Left.Location), new BooleanValue(ndae.Interval.Lower == null, assgn.Right.Location), assgn.Index, assgn.Location));
                           newTargetAssignments.Add(new Assignment(new VariableReference(replacement.UpperBoundValue, assgn.Left.Location), ndae.Interval.Upper ?? replacement.UpperBoundValue.Type.GetDefaultInitialValue(assgn.Right.Location), assgn.Index, assgn.Location));
                           newTargetAssignments.Add(new Assignment(new VariableReference(replacement.UpperBoundIsInclusive, assgn.Left.Location), new BooleanValue(ndae.Interval.Upper == null || ndae.Interval.IsUpperInclusive, assgn.Right.Location), assgn.Index, assgn.Location));
                           newTargetAssignments.Add(new Assignment(new VariableReference(replacement.UpperBoundIsInfinite, assgn.Left.Location), new BooleanValue(ndae.Interval.Upper == null, assgn.Right.Location), assgn.Index, assgn.Location));
                        }
                     }
                     else
                        newTargetAssignments.Add(assgn);
                  }
                  // Probability, source location and comment of the destination carry over
                  // unchanged.
                  return new Destination(newTargetLoc, target.Probability, newTargetAssignments.ToArray(), target.SourceLocation, target.Comment);
               }), originalEdge.SourceLocation, originalEdge.Comment);
            }

            var te = new CommentedExpression(nvr.ReplaceNondeterministicVariables(originalLoc.TimeProgress.Expression, oddNumberOfNegations: false), originalLoc.TimeProgress.SourceLocation, originalLoc.TimeProgress.Comment);
            // Transient values are passed through without rewriting.
            newLoc.Finalize(te, originalLoc.TransientValues, edges);
         }

         // The per-variable equalities and the final conjunct are joined with ImplodeCNF into the
         // new initial-states restriction. It keeps the original restriction's source location and
         // comment.
         var ispc = new CommentedExpression(NormalForms.ImplodeCNF((IEnumerable<Expression>)newIVExpressions), automaton.InitialStatesRestriction.SourceLocation, automaton.InitialStatesRestriction.Comment);
         var newAutomaton = new Automaton(automaton.Name, newVariables, ispc, newLocations, automaton.InitialLocations.SelectArray(il => locMap[il]), automaton.Functions, automaton.SourceLocation, automaton.Comment);
         // A reference the rewrite left in place still names the original symbol, for example in a
         // comparison where neither side is a plain variable reference, or in an assignment's
         // right-hand side. The first such reference found among AllExpressions is reported, and
         // the whole result is discarded.
         var unsupportedContinuousNondeterministicExpression = newAutomaton.AllExpressions.SelectMany(exp => exp.Descendants).OfType<VariableReference>().FirstOrDefault(vr => ndDict.ContainsKey(vr.Variable));
         if( unsupportedContinuousNondeterministicExpression != null )
         {
            ceh(string.Empty, "Unsupported reference to nondeterministic variable.", Severity.Unsupported, unsupportedContinuousNondeterministicExpression.Location);
            return null;
         }
         return newAutomaton;
      }


      #region private
      /// <summary>
      /// One gathered nondeterministic value: the variable, its interval and a source location,
      /// plus the automaton location and the assignment when it comes from an edge.
      /// </summary>
      private sealed class NondeterministicAssignment
      {
         /// <summary>
         /// Constructor for an initial value; AutomatonLocation and Assignment stay null, which is
         /// what IsInitialValue tests. Interval is not checked for null.
         /// </summary>
         public NondeterministicAssignment(VariableSymbol variable, ExpressionInterval interval, ILocation sourceLocation)
         {
            if( variable == null )
               throw new ArgumentNullException("variable");

            if( sourceLocation == null )
               throw new ArgumentNullException("sourceLocation");

            Variable = variable;
            Interval = interval;
            SourceLocation = sourceLocation;
         }

         /// <summary>
         /// Constructor for an assignment on a destination of an edge leaving automatonLocation.
         /// </summary>
         public NondeterministicAssignment(Location automatonLocation, Assignment assignment, VariableSymbol variable, ExpressionInterval interval, ILocation sourceLocation)
         {
            if( automatonLocation == null )
               throw new ArgumentNullException("automatonLocation");

            if( assignment == null )
               throw new ArgumentNullException("assignment");

            if( variable == null )
               throw new ArgumentNullException("variable");

            if( sourceLocation == null )
               throw new ArgumentNullException("sourceLocation");

            AutomatonLocation = automatonLocation;
            Assignment = assignment;
            Variable = variable;
            Interval = interval;
            SourceLocation = sourceLocation;
         }

         public bool IsInitialValue { get { return (AutomatonLocation == null); } }
         public Location AutomatonLocation { get; }
         public Assignment Assignment { get; }
         public VariableSymbol Variable { get; }
         public ExpressionInterval Interval { get; }
         public ILocation SourceLocation { get; }
      }

      /// <summary>
      /// Six fresh variables derived from one original, named after it plus a suffix. The two value
      /// variables keep the original type and the four flags are boolean; together they describe
      /// the interval of values the original may hold.
      /// </summary>
      private sealed class VariableReplacement
      {
         public VariableReplacement(VariableSymbol variable)
         {
            if( variable == null )
               throw new ArgumentNullException("variable");

            LowerBoundValue = new Pelrifen.Expressions.VariableSymbol(variable.Name + "_LowerBoundValue", variable.Type, isConstant: false, location: variable.Location);
            LowerBoundIsInclusive = new Pelrifen.Expressions.VariableSymbol(variable.Name + "_LowerBoundIsInclusive", Pelrifen.Expressions.BooleanType.Instance, isConstant: false, location: variable.Location);
            LowerBoundIsInfinite = new Pelrifen.Expressions.VariableSymbol(variable.Name + "_LowerBoundIsInfinite", Pelrifen.Expressions.BooleanType.Instance, isConstant: false, location: variable.Location);

            UpperBoundValue = new Pelrifen.Expressions.VariableSymbol(variable.Name + "_UpperBoundValue", variable.Type, isConstant: false, location: variable.Location);
            UpperBoundIsInclusive = new Pelrifen.Expressions.VariableSymbol(variable.Name + "_UpperBoundIsInclusive", Pelrifen.Expressions.BooleanType.Instance, isConstant: false, location: variable.Location);
            UpperBoundIsInfinite = new Pelrifen.Expressions.VariableSymbol(variable.Name + "_UpperBoundIsInfinite", Pelrifen.Expressions.BooleanType.Instance, isConstant: false, location: variable.Location);
         }

         public VariableSymbol LowerBoundValue { get; }
         public VariableSymbol LowerBoundIsInclusive { get; }
         public VariableSymbol LowerBoundIsInfinite { get; }

         public VariableSymbol UpperBoundValue { get; }
         public VariableSymbol UpperBoundIsInclusive { get; }
         public VariableSymbol UpperBoundIsInfinite { get; }
      }

      /// <summary>
      /// Rewrites each comparison against a replaced variable so that, once its enclosing negations
      /// are applied, it holds when some value of the interval satisfies the original comparison.
      /// Comparisons are rewritten one at a time, so two comparisons in one guard may be satisfied
      /// by different values.
      /// </summary>
      private sealed class NondeterministicVariableReplacer : ExpressionTransformer
      {
         public NondeterministicVariableReplacer(Dictionary<VariableSymbol, VariableReplacement> replacements)
         {
            if( replacements == null )
               throw new ArgumentNullException("replacements");

            this.replacements = replacements;
         }

         /// <summary>
         /// The polarity field is instance state changed during traversal. Locking the shared
         /// dictionary keeps concurrent calls on this instance from interleaving it.
         /// </summary>
         public Expression ReplaceNondeterministicVariables(Expression exp, bool oddNumberOfNegations)
         {
            lock( replacements )
            {
               this.oddNumberOfNegations = oddNumberOfNegations;
               return DoTransform(exp);
            }
         }

         /// <summary>
         /// Flips the polarity for the operand and restores it in finally, so an exception does not
         /// leave the flag flipped. A new BooleanNot is built only if the operand changed.
         /// </summary>
         protected override Expression Traverse(BooleanNot element)
         {
            bool hasChanged = false;

            oddNumberOfNegations = !oddNumberOfNegations;
            Expression opnd;
            try { opnd = DispatchTraverse(element.Expression, ref hasChanged); }
            finally { oddNumberOfNegations = !oddNumberOfNegations; }

            return DispatchTransform(hasChanged ? new BooleanNot(opnd, element.Location) : (Expression)element);
         }

         /// <summary>
         /// Moves the replaced variable to the right side, then encodes the comparison against the
         /// bound it depends on. Comparisons without a plain reference to a replaced variable come
         /// back unchanged.
         /// </summary>
         protected override Expression Transform(Comparison element)
         {
            var rhs = element.Right as VariableReference;
            // Flips when the right side is not a variable reference, or when only the left side is
            // a replaced variable. If both sides are replaced variables, the right one is used.
            if( rhs == null || (!replacements.ContainsKey(rhs.Variable) && element.Left is VariableReference lvr && replacements.ContainsKey(lvr.Variable)) )
            {
               element = element.Flip();
               rhs = element.Right as VariableReference;
            }

            if( (rhs == null) || !replacements.ContainsKey(rhs.Variable) )
               return element;

            var replacement = replacements[rhs.Variable];
            var loc = element.Location;
            
            Expression isInfinite;
            Expression isInclusive;
            Expression cmp;
            switch( element.Operator )
            {
            // With positive polarity, e = x needs e between the bounds, built as <= and >= and
            // rewritten recursively. Under an odd number of negations it becomes false, so the
            // enclosing negation makes it true.
            case ComparisonOperator.Equal:
               if( oddNumberOfNegations )
                  return new BooleanValue(false, loc);

               return new BooleanAnd(Transform(element.Rebuild(ComparisonOperator.LessOrEqual)),
                                     Transform(element.Rebuild(ComparisonOperator.GreaterOrEqual)),
                                     loc);

            // With positive polarity, e != x is taken as true. When negated, it is rewritten as e
            // < x or e > x, so the outer negation requires e to lie between the bounds.
            case ComparisonOperator.Unequal:
               if( oddNumberOfNegations )
                  return new BooleanOr(Transform(element.Rebuild(ComparisonOperator.LessThan)),
                                       Transform(element.Rebuild(ComparisonOperator.GreaterThan)),
                                       loc);

               return new BooleanValue(true, loc);

            // With positive polarity, e <= x uses the upper bound: true if that bound is infinite,
            // otherwise e <= upper when inclusive and e < upper when not. For example, x in [2, 5)
            // and 5 <= x gives 5 < 5, false. When negated, it becomes e <= lower, or false if the
            // lower bound is infinite.
            case ComparisonOperator.LessOrEqual:
               isInfinite = new VariableReference(oddNumberOfNegations ? replacement.LowerBoundIsInfinite : replacement.UpperBoundIsInfinite, loc);
               {
                  isInclusive = new BooleanValue(!oddNumberOfNegations, loc);
                  var cmp_ = new LessThan(element.Left, new VariableReference(oddNumberOfNegations ? replacement.LowerBoundValue : replacement.UpperBoundValue, loc), loc);
                  cmp = new Choice(new VariableReference(oddNumberOfNegations ? replacement.LowerBoundIsInclusive : replacement.UpperBoundIsInclusive, loc), cmp_.Rebuild(ComparisonOperator.LessOrEqual), oddNumberOfNegations ? cmp_.Rebuild(ComparisonOperator.LessOrEqual) : (Expression)cmp_, loc);
               }
               break;

            // With positive polarity, e < x becomes e < upper whatever the upper inclusiveness;
            // for example, x in [2, 5] and 5 < x gives 5 < 5, false. When negated, it becomes e <
            // lower for an inclusive lower bound and e <= lower for an exclusive one.
            case ComparisonOperator.LessThan:
               isInfinite = new VariableReference(oddNumberOfNegations ? replacement.LowerBoundIsInfinite : replacement.UpperBoundIsInfinite, loc);
               isInclusive = new BooleanValue(!oddNumberOfNegations, loc);
               cmp = new LessThan(element.Left, new VariableReference(oddNumberOfNegations ? replacement.LowerBoundValue : replacement.UpperBoundValue, loc), loc);
               if( oddNumberOfNegations )
                  cmp = new Choice(new VariableReference(replacement.LowerBoundIsInclusive, loc), cmp, ((Comparison)cmp).Rebuild(ComparisonOperator.LessOrEqual), loc);
               break;

            // Mirror of the <= case with the bounds swapped: positive polarity uses the lower
            // bound, negated polarity the upper bound.
            case ComparisonOperator.GreaterOrEqual:
               isInfinite = new VariableReference(oddNumberOfNegations ? replacement.UpperBoundIsInfinite : replacement.LowerBoundIsInfinite, loc);
               {
                  isInclusive = new BooleanValue(!oddNumberOfNegations, loc);
                  var cmp_ = new GreaterThan(element.Left, new VariableReference(oddNumberOfNegations ? replacement.UpperBoundValue : replacement.LowerBoundValue, loc), loc);
                  cmp = new Choice(new VariableReference(oddNumberOfNegations ? replacement.UpperBoundIsInclusive : replacement.LowerBoundIsInclusive, loc), cmp_.Rebuild(ComparisonOperator.GreaterOrEqual), oddNumberOfNegations ? cmp_.Rebuild(ComparisonOperator.GreaterOrEqual) : (Expression)cmp_, loc);
               }
               break;

            // Mirror of the < case: positive polarity gives e > lower, and when negated the upper
            // bound's inclusiveness chooses between > and >=.
            case ComparisonOperator.GreaterThan:
               isInfinite = new VariableReference(oddNumberOfNegations ? replacement.UpperBoundIsInfinite : replacement.LowerBoundIsInfinite, loc);
               isInclusive = new BooleanValue(!oddNumberOfNegations, loc);
               cmp = new GreaterThan(element.Left, new VariableReference(oddNumberOfNegations ? replacement.UpperBoundValue : replacement.LowerBoundValue, loc), loc);
               if( oddNumberOfNegations )
                  cmp = new Choice(new VariableReference(replacement.UpperBoundIsInclusive, loc), cmp, ((Comparison)cmp).Rebuild(ComparisonOperator.GreaterOrEqual), loc);
               break;

            default:
               throw new NotImplementedException();
            }

            // When the relevant bound is infinite the result is the constant true under positive
            // polarity and false when negated; otherwise it is cmp. The result is then passed
            // through Optimize.
            return new Choice(isInfinite,
                              isInclusive,
                              cmp,
                              loc).Optimize();
         }


         #region private
         /// <summary>
         /// Maps each original variable to its replacements; it also serves as the lock object.
         /// </summary>
         private readonly Dictionary<VariableSymbol, VariableReplacement> replacements;
         /// <summary>
         /// True while the node being transformed sits under an odd number of BooleanNot nodes.
         /// </summary>
         private bool oddNumberOfNegations;
         #endregion
      }

      /// <summary>
      /// Lazily yields each nondeterministic initial value and each nondeterministic assignment on
      /// any destination. It throws ErrorException for any form that cannot be expressed as an
      /// interval.
      /// </summary>
      private static IEnumerable<NondeterministicAssignment> GetNondeterministicAssignments(Automaton automaton)
      {
         var initialValues = automaton.GetInitialValues(out CommentedExpression initialStatesRestriction);
         foreach( var variable in automaton.Variables )
         {
            var initialValue = initialValues[variable];
            // Every variable must get an initial value from GetInitialValues, deterministic or
            // not; a missing one aborts the rewrite.
            if( initialValue == null )
               throw new ErrorException(string.Empty, "Unsupported form of nondeterministic initial value.", automaton.InitialStatesRestriction.SourceLocation);

            // An expression flagged nondeterministic must itself be a Nondeterministic node whose
            // IsInterval succeeds; anything else flagged this way is rejected.
            if( (initialValue.ExpressionClass & ExpressionClass.Nondeterministic) == ExpressionClass.Nondeterministic )
            {
               var nd = initialValue as Nondeterministic;
               if( nd == null )
                  throw new ErrorException(string.Empty, "Unsupported form of nondeterministic initial value.", initialValue.Location);

               ExpressionInterval interval;
               if( !nd.IsInterval(out interval) )
                  throw new ErrorException(string.Empty, "Unsupported form of nondeterministic initial value.", nd.Location);

               yield return new NondeterministicAssignment(variable, interval, nd.Location);
            }
         }

         foreach( var loc in automaton.Locations )
         {
            foreach( var edge in loc.Edges )
            {
               foreach( var target in edge.Destinations )
               {
                  foreach( var assignment in target.Assignments )
                  {
                     if( (assignment.Right.ExpressionClass & ExpressionClass.Nondeterministic) == ExpressionClass.Nondeterministic )
                     {
                        var nd = assignment.Right as Nondeterministic;
                        if( nd == null )
                           throw new ErrorException(string.Empty, "Unsupported form of nondeterministic assignment.", assignment.Right.Location);

                        ExpressionInterval interval;
                        if( !nd.IsInterval(out interval) )
                           throw new ErrorException(string.Empty, "Unsupported form of nondeterministic assignment.", nd.Location);

                        // The target must be a plain reference to one of this automaton's own
                        // variables.
                        var lhs = assignment.Left as VariableReference;
                        if( lhs == null )
                           throw new ErrorException(string.Empty, "Unsupported form of nondeterministic assignment.", assignment.Location);
                        if( !automaton.Variables.Contains(lhs.Variable) )
                           throw new ErrorException(string.Empty, "Nondeterministic assignments are only supported to local variables.", lhs.Location);

                        yield return new NondeterministicAssignment(loc, assignment, lhs.Variable, interval, assignment.Location);
                     }
                  }
               }
            }
         }
      }
      #endregion
   }
}
