/*
 * Replaces every local variable that gets a nondeterministic interval value, whether as its
 * initial value or on an edge, with six variables holding the interval's two bound values,
 * inclusiveness flags and infiniteness flags. The extension method gathers those interval
 * assignments through a lazy iterator. It then walks the location graph and rejects a variable if
 * one guard or time-progress usage can reach another with no assignment in between. Next it builds
 * new variables, initial constraints, locations and edges around one shared replacement map and a
 * transformer that rewrites comparisons into conditions on the bounds. Leftover references are
 * errors, and errors return null.
 */
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using Pelrifen.Serialization;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Pelrifen.Automaton {
  internal static class ContinuousNondeterministicExpressionRemover {
    /// <summary>
    /// Errors never throw out of this method: each is passed to ceh as Severity.Error and null is
    /// returned. The input automaton is only read, and a new one is built from it.
    /// </summary>
    public static Automaton RemoveContinuousNondeterministicExpressions(this Pelrifen.Automaton.Automaton automaton, Pelrifen.Modularity.ComponentErrorHandler ceh) {
      // get all (local variable, nondeterministic assignment) pairs...
      var ndDict = new Dictionary<VariableSymbol, List<NondeterministicAssignment>>();
      // GetNondeterministicAssignments is an iterator, so its ErrorExceptions are thrown while
      // this loop enumerates it, which is why the whole loop sits inside the try.
      try {
        foreach(var ndAssignment in GetNondeterministicAssignments(automaton)) {
          // One variable can collect several entries, for example an initial interval plus
          // interval assignments on several edges.
          if(!ndDict.ContainsKey(ndAssignment.Variable)) { ndDict.Add(ndAssignment.Variable, new List<NondeterministicAssignment>()); }
          ndDict[ndAssignment.Variable].Add(ndAssignment);
        }
      } catch(ErrorException e) {
        e.RaiseComponentError(ceh);
        return null;
      }
      foreach(var ndVar in ndDict.Keys) {
        // get all locations with usages of ndVar...
        var locsWithUsage = new HashSet<Location>(automaton.Locations.Where(loc => loc.TimeProgress.Expression.Descendants.Concat(loc.Edges.SelectMany(e => e.Guard.Expression.Descendants)).OfType<VariableReference>().Any(vr => Object.ReferenceEquals(vr.Variable, ndVar))));
        // check that there are no primary usages of ndVar not reset by an assignment...
        foreach(var locWithUsage in locsWithUsage) {
          // Depth-first search from one using location, following only paths that do not assign
          // ndVar; processedLocs keeps cycles from being walked forever.
          var loc2Process = new Stack<Location>();
          var processedLocs = new HashSet<Location>();
          loc2Process.Push(locWithUsage);
          while(loc2Process.Count > 0) {
            var loc = loc2Process.Pop();
            if(processedLocs.Add(loc)) {
              foreach(var edge in loc.Edges) {
                foreach(var target in edge.Destinations) {
                  // Only a probability that is literally the constant zero marks a destination as
                  // never taken; any other probability expression is followed.
                  if(!NumericValue.Zero.Equals(target.Probability.Expression)) {
                    // A destination that assigns ndVar ends this path, because the variable gets a
                    // new value there.
                    if(!target.Assignments.Select(assgn => assgn.Left).OfType<VariableReference>().Any(vr => Object.ReferenceEquals(vr.Variable, ndVar))) {
                      // Reaching any using location, including the start location itself through a
                      // self-loop or cycle, means two usages can follow each other without an
                      // assignment between them.
                      if(locsWithUsage.Contains(target.TargetNode)) {
                        ceh(string.Empty, "Once used, a variable that has a nondeterministic assignment must be reassigned before it can be used again.", Severity.Error, ndVar.Location);
                        return null;
                      }
                      if(!processedLocs.Contains(target.TargetNode)) {
                        loc2Process.Push(target.TargetNode);
                      }
                    }
                  }
                }
              }
            }
          }
        }
      }
      // rewrite Nondeterminstic.Expressions...
      var replacements = new Dictionary<VariableSymbol, VariableReplacement>();
      // Each entry creates six fresh variable symbols; the same map drives the initial values, the
      // assignment rewrite and the expression transformer.
      foreach(var ndVar in ndDict.Keys) {
        replacements.Add(ndVar, new VariableReplacement(ndVar));
      }
      // The initial constraints are rebuilt from these per-variable expressions, and the returned
      // leftover restriction is appended as the final conjunct.
      var initialValues = automaton.GetInitialValues(out var initialValuesRestriction);
      // A replaced variable takes six slots instead of one, so five are added per replacement; for
      // example 4 variables with 1 replaced give 4 + 5 = 9 slots.
      var newVariables = new VariableSymbol[automaton.Variables.Length + replacements.Count * 5];
      // One more slot than newVariables, reserved for the leftover initial-state restriction at
      // the end.
      var newInit = new Expression[automaton.Variables.Length + replacements.Count * 5 + 1];
      // idxNewVariables advances by six for a replaced variable and by one otherwise, so the new
      // variables keep the original order.
      for(int idxOldVariables = 0, idxNewVariables = 0; idxOldVariables < automaton.Variables.Length; idxOldVariables++) {
        var oldVariable = automaton.Variables[idxOldVariables];
        var oldInit = initialValues[oldVariable];
        if(replacements.ContainsKey(automaton.Variables[idxOldVariables])) {
          // With no interval initial value, the variable starts as the point interval [init,
          // init]. Only the first initial-value entry is looked at.
          var ndAssignment = ndDict[oldVariable].FirstOrDefault(nda => nda.IsInitialValue);
          var replacement = replacements[oldVariable];
          // add variables...
          newVariables[idxNewVariables] = replacement.LowerBoundValue;
          // An absent lower bound stores the type's default value; the LowerBoundIsInfinite flag
          // set below is what marks the end as unbounded.
          var val = ndAssignment == null ? oldInit : ndAssignment.Interval.Lower ?? replacement.LowerBoundValue.Type.GetDefaultInitialValue(oldInit.Location);
          newInit[idxNewVariables] = new Equal(new VariableReference(replacement.LowerBoundValue, val.Location), val, val.Location);
          idxNewVariables++;
          newVariables[idxNewVariables] = replacement.LowerBoundIsInclusive;
          // This is true for a point interval and for an unbounded lower end; otherwise it follows
          // the interval's IsLowerInclusive.
          val = new BooleanValue(ndAssignment != null && ndAssignment.Interval.Lower != null ? ndAssignment.Interval.IsLowerInclusive : true, oldInit.Location);
          newInit[idxNewVariables] = new Equal(new VariableReference(replacement.LowerBoundIsInclusive, val.Location), val, val.Location);
          idxNewVariables++;
          newVariables[idxNewVariables] = replacement.LowerBoundIsInfinite;
          // True only when an interval exists and it has no lower bound.
          val = new BooleanValue(ndAssignment != null && ndAssignment.Interval.Lower == null ? true : false, oldInit.Location);
          newInit[idxNewVariables] = new Equal(new VariableReference(replacement.LowerBoundIsInfinite, val.Location), val, val.Location);
          idxNewVariables++;
          newVariables[idxNewVariables] = replacement.UpperBoundValue;
          val = ndAssignment == null ? oldInit : ndAssignment.Interval.Upper ?? replacement.UpperBoundValue.Type.GetDefaultInitialValue(oldInit.Location);
          newInit[idxNewVariables] = new Equal(new VariableReference(replacement.UpperBoundValue, val.Location), val, val.Location);
          idxNewVariables++;
          newVariables[idxNewVariables] = replacement.UpperBoundIsInclusive;
          // This is true when there is no interval; otherwise it takes the interval's
          // IsUpperInclusive.
          val = new BooleanValue(ndAssignment == null || ndAssignment.Interval.IsUpperInclusive ? true : false, oldInit.Location);
          newInit[idxNewVariables] = new Equal(new VariableReference(replacement.UpperBoundIsInclusive, val.Location), val, val.Location);
          idxNewVariables++;
          newVariables[idxNewVariables] = replacement.UpperBoundIsInfinite;
          val = new BooleanValue(ndAssignment != null && ndAssignment.Interval.Upper == null ? true : false, oldInit.Location);
          newInit[idxNewVariables] = new Equal(new VariableReference(replacement.UpperBoundIsInfinite, val.Location), val, val.Location);
          idxNewVariables++;
        } else {
          // An unreplaced variable keeps its old initial expression, now written as an equality.
          newVariables[idxNewVariables] = oldVariable;
          var val = oldInit;
          newInit[idxNewVariables] = new Equal(new VariableReference(newVariables[idxNewVariables], val.Location), val, val.Location);
          idxNewVariables++;
        }
      }
      // A literal true stands in when there is no leftover restriction, so the combined constraint
      // is unaffected.
      newInit[newInit.Length - 1] = initialValuesRestriction == null ? (new BooleanValue(true, automaton.SourceLocation)) : initialValuesRestriction.Expression;
      // Locations are created in a first pass and finalized in a second, so every edge can find
      // its target in locMap, even a forward edge or a self-loop.
      var newLocations = new Location[automaton.Locations.Length];
      var locMap = new Dictionary<Location, Location>();
      for(int idxLocs = 0; idxLocs < automaton.Locations.Length; idxLocs++) {
        var oldLoc = automaton.Locations[idxLocs];
        var newLoc = new Location(oldLoc.Name, oldLoc.Label, oldLoc.SourceLocation, oldLoc.Comment);
        newLocations[idxLocs] = newLoc;
        locMap.Add(oldLoc, newLoc);
      }
      // One transformer instance serves all guards and time-progress expressions; each call resets
      // its negation parity.
      var expTrans = new NondeterministicVariableReplacer(replacements);
      foreach(var oldLoc in automaton.Locations) {
        var newLoc = locMap[oldLoc];
        var edges = new Edge[oldLoc.Edges.Length];
        for(int idxEdge = 0; idxEdge < edges.Length; idxEdge++) {
          var edge = oldLoc.Edges[idxEdge];
          // Each guard starts with even negation parity; the transformer flips it under every
          // BooleanNot.
          var guard = new CommentedExpression(expTrans.ReplaceNondeterministicVariables(edge.Guard.Expression, false), edge.Guard.SourceLocation, edge.Guard.Comment);
          edges[idxEdge] = new Edge(edge.Label, edge.Rate, guard, Array.ConvertAll<Destination, Destination>(edge.Destinations, (Destination target) => {
            var targetNode = locMap[target.TargetNode];
            var assgns = new List<Assignment>(target.Assignments.Length);
            foreach(var assgn in target.Assignments) {
              // Only assignments whose left side is a plain reference to a replaced variable are
              // expanded into six assignments.
              if((assgn.Left as VariableReference) is VariableReference vr && replacements.TryGetValue(vr.Variable, out var replacement)) {
                // Matching is by object identity against the Assignment instances collected from
                // this same automaton, so only the exact interval assignment takes the interval
                // branch.
                var ndAssignment = ndDict[vr.Variable].FirstOrDefault(ndae => Object.ReferenceEquals(ndae.Assignment, assgn));
                if(ndAssignment == null) {
                  // A deterministic x := e becomes the point interval [e, e]: both bounds get e,
                  // both ends are inclusive and neither is infinite. All six assignments keep the
                  // original Index.
                  assgns.Add(new Assignment(new VariableReference(replacement.LowerBoundValue, assgn.Left.Location), assgn.Right, assgn.Index, assgn.Location));
                  assgns.Add(new Assignment(new VariableReference(replacement.LowerBoundIsInclusive, assgn.Left.Location), new BooleanValue(true, assgn.Right.Location), assgn.Index, assgn.Location));
                  assgns.Add(new Assignment(new VariableReference(replacement.LowerBoundIsInfinite, assgn.Left.Location), new BooleanValue(false, assgn.Right.Location), assgn.Index, assgn.Location));
                  assgns.Add(new Assignment(new VariableReference(replacement.UpperBoundValue, assgn.Left.Location), assgn.Right, assgn.Index, assgn.Location));
                  assgns.Add(new Assignment(new VariableReference(replacement.UpperBoundIsInclusive, assgn.Left.Location), new BooleanValue(true, assgn.Right.Location), assgn.Index, assgn.Location));
                  assgns.Add(new Assignment(new VariableReference(replacement.UpperBoundIsInfinite, assgn.Left.Location), new BooleanValue(false, assgn.Right.Location), assgn.Index, assgn.Location));
                } else {
                  // For a missing bound, the value gets the type's default, the end is marked
                  // infinite, and its inclusive flag is set to true.
                  assgns.Add(new Assignment(new VariableReference(replacement.LowerBoundValue, assgn.Left.Location), ndAssignment.Interval.Lower ?? replacement.LowerBoundValue.Type.GetDefaultInitialValue(assgn.Right.Location), assgn.Index, assgn.Location));
                  assgns.Add(new Assignment(new VariableReference(replacement.LowerBoundIsInclusive, assgn.Left.Location), new BooleanValue(ndAssignment.Interval.Lower == null || ndAssignment.Interval.IsLowerInclusive ? true : false, assgn.Right.Location), assgn.Index, assgn.Location));
                  assgns.Add(new Assignment(new VariableReference(replacement.LowerBoundIsInfinite, assgn.Left.Location), new BooleanValue(ndAssignment.Interval.Lower == null, assgn.Right.Location), assgn.Index, assgn.Location));
                  assgns.Add(new Assignment(new VariableReference(replacement.UpperBoundValue, assgn.Left.Location), ndAssignment.Interval.Upper ?? replacement.UpperBoundValue.Type.GetDefaultInitialValue(assgn.Right.Location), assgn.Index, assgn.Location));
                  assgns.Add(new Assignment(new VariableReference(replacement.UpperBoundIsInclusive, assgn.Left.Location), new BooleanValue(ndAssignment.Interval.Upper == null || ndAssignment.Interval.IsUpperInclusive ? true : false, assgn.Right.Location), assgn.Index, assgn.Location));
                  assgns.Add(new Assignment(new VariableReference(replacement.UpperBoundIsInfinite, assgn.Left.Location), new BooleanValue(ndAssignment.Interval.Upper == null ? true : false, assgn.Right.Location), assgn.Index, assgn.Location));
                }
              } else {
                // This copy is unchanged even if its right side reads a replaced variable; such
                // references are caught by the final check.
                assgns.Add(assgn);
              }
            }
            return new Destination(targetNode, target.Probability, assgns.ToArray(), target.SourceLocation, target.Comment);
          }), edge.SourceLocation, edge.Comment);
        }
        var timeProgress = new CommentedExpression(expTrans.ReplaceNondeterministicVariables(oldLoc.TimeProgress.Expression, false), oldLoc.TimeProgress.SourceLocation, oldLoc.TimeProgress.Comment);
        // Transient values are copied unchanged, so references to replaced variables there also
        // reach the final check.
        newLoc.Finalize(timeProgress, oldLoc.TransientValues, edges);
      }
      // ImplodeCNF combines the per-variable equalities and the restriction into one expression,
      // which keeps the old restriction's source location and comment.
      var newInitialStatesRestriction = new CommentedExpression(NormalForms.ImplodeCNF(newInit), automaton.InitialStatesRestriction.SourceLocation, automaton.InitialStatesRestriction.Comment);
      var newAutomaton = new Pelrifen.Automaton.Automaton(automaton.Name, newVariables, newInitialStatesRestriction, newLocations, automaton.InitialLocations.SelectArray(il => locMap[il]), automaton.Functions, automaton.SourceLocation, automaton.Comment);
      // Comparisons are rewritten only when the variable itself is an operand. A reference such as
      // x + 1 < 3, on an assignment's right side or in transient values, survives and is reported
      // here.
      var badVr = newAutomaton.AllExpressions.SelectMany(exp => exp.Descendants).OfType<VariableReference>().FirstOrDefault(vr => ndDict.ContainsKey(vr.Variable));
      if(badVr != null) {
        ceh(string.Empty, "Unsupported reference to nondeterministic variable.", Severity.Error, badVr.Location);
        return null;
      }
      return newAutomaton;
    }

    /// <summary>
    /// Records one interval assignment. Entries for initial values come from the three-argument
    /// constructor and have no location or Assignment.
    /// </summary>
    private sealed class NondeterministicAssignment {
      public Location AutomatonLocation { get; }
      public Assignment Assignment { get; }
      public VariableSymbol Variable { get; }
      public ExpressionInterval Interval { get; }
      public Pelrifen.Modularity.ILocation SourceLocation { get; }
      public NondeterministicAssignment(VariableSymbol variable, ExpressionInterval interval, Pelrifen.Modularity.ILocation sourceLocation) {
        if(variable == null) { throw new ArgumentNullException(nameof(variable)); }
        if(sourceLocation == null) { throw new ArgumentNullException(nameof(sourceLocation)); }
        this.Variable = variable;
        this.Interval = interval;
        this.SourceLocation = sourceLocation;
      }
      public NondeterministicAssignment(Location automatonLocation, Assignment assignment, VariableSymbol variable, ExpressionInterval interval, Pelrifen.Modularity.ILocation sourceLocation) {
        if(automatonLocation == null) { throw new ArgumentNullException(nameof(automatonLocation)); }
        if(assignment == null) { throw new ArgumentNullException(nameof(assignment)); }
        if(variable == null) { throw new ArgumentNullException(nameof(variable)); }
        if(sourceLocation == null) { throw new ArgumentNullException(nameof(sourceLocation)); }
        this.AutomatonLocation = automatonLocation;
        this.Assignment = assignment;
        this.Variable = variable;
        this.Interval = interval;
        this.SourceLocation = sourceLocation;
      }
      /// <summary>
      /// The three-argument constructor leaves AutomatonLocation null, which is what marks an
      /// initial-value entry.
      /// </summary>
      public bool IsInitialValue { get { return this.AutomatonLocation == null; } }
    }
    /// <summary>
    /// Lazy iterator that yields initial values first, then edge assignments in location, edge,
    /// destination and assignment order. It throws ErrorException for any nondeterministic
    /// expression that is not a top-level interval.
    /// </summary>
    private static IEnumerable<NondeterministicAssignment> GetNondeterministicAssignments(Pelrifen.Automaton.Automaton automaton) {
      var initialValues = automaton.GetInitialValues(out var initialValuesRestriction);
      // initial values...
      foreach(var variable in automaton.Variables) {
        var exp = initialValues[variable];
        // A variable with no initial expression is rejected, and the error points at the
        // initial-state restriction.
        if(exp == null) { throw new ErrorException(string.Empty, "Unsupported form of nondeterministic initial value.", automaton.InitialStatesRestriction.SourceLocation); }
        // HasFlag is true for any nondeterministic expression, so a nondeterministic term nested
        // inside a larger expression fails the type test below.
        if(exp.ExpressionClass.HasFlag(ExpressionClass.NonDeterministic)) {
          if(!(exp is Nondeterministic nd)) { throw new ErrorException(string.Empty, "Unsupported form of nondeterministic initial value.", exp.Location); }
          if(!nd.IsInterval(out var interval)) { throw new ErrorException(string.Empty, "Unsupported form of nondeterministic initial value.", nd.Location); }
          yield return new NondeterministicAssignment(variable, interval, nd.Location);
        }
      }
      // assignments...
      foreach(var loc in automaton.Locations) {
        foreach(var edge in loc.Edges) {
          foreach(var dest in edge.Destinations) {
            foreach(var assgn in dest.Assignments) {
              if(assgn.Right.ExpressionClass.HasFlag(ExpressionClass.NonDeterministic)) {
                if(!(assgn.Right is Nondeterministic nd)) { throw new ErrorException(string.Empty, "Unsupported form of nondeterministic assignment.", assgn.Right.Location); }
                if(!nd.IsInterval(out var interval)) { throw new ErrorException(string.Empty, "Unsupported form of nondeterministic assignment.", nd.Location); }
                if(!(assgn.Left is VariableReference vr)) { throw new ErrorException(string.Empty, "Unsupported form of nondeterministic assignment.", assgn.Location); }
                // Targets must be variables of this automaton, because only those are replaced and
                // get new initial values.
                if(!automaton.Variables.Contains(vr.Variable)) { throw new ErrorException(string.Empty, "Nondeterministic assignments are only supported to local variables.", vr.Location); }
                yield return new NondeterministicAssignment(loc, assgn, vr.Variable, interval, assgn.Location);
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Holds the six variables that stand for one interval-valued variable.
    /// </summary>
    private sealed class VariableReplacement {
      public VariableSymbol LowerBoundValue { get; }
      public VariableSymbol LowerBoundIsInclusive { get; }
      public VariableSymbol LowerBoundIsInfinite { get; }
      public VariableSymbol UpperBoundValue { get; }
      public VariableSymbol UpperBoundIsInclusive { get; }
      public VariableSymbol UpperBoundIsInfinite { get; }
      /// <summary>
      /// The names get suffixes; the two value variables keep the original type, the four flags are
      /// Boolean, and observability is copied.
      /// </summary>
      public VariableReplacement(VariableSymbol variable) {
        if(variable == null) { throw new ArgumentNullException(nameof(variable)); }
        this.LowerBoundValue = new VariableSymbol(variable.Name + "_LowerBoundValue", variable.Type, false, variable.IsObservable, variable.Location);
        this.LowerBoundIsInclusive = new VariableSymbol(variable.Name + "_LowerBoundIsInclusive", BooleanType.Instance, false, variable.IsObservable, variable.Location);
        this.LowerBoundIsInfinite = new VariableSymbol(variable.Name + "_LowerBoundIsInfinite", BooleanType.Instance, false, variable.IsObservable, variable.Location);
        this.UpperBoundValue = new VariableSymbol(variable.Name + "_UpperBoundValue", variable.Type, false, variable.IsObservable, variable.Location);
        this.UpperBoundIsInclusive = new VariableSymbol(variable.Name + "_UpperBoundIsInclusive", BooleanType.Instance, false, variable.IsObservable, variable.Location);
        this.UpperBoundIsInfinite = new VariableSymbol(variable.Name + "_UpperBoundIsInfinite", BooleanType.Instance, false, variable.IsObservable, variable.Location);
      }
    }
    private sealed class NondeterministicVariableReplacer : ExpressionTransformer {
      private readonly Dictionary<VariableSymbol, VariableReplacement> replacements;
      /// <summary>
      /// Parity of the BooleanNot nodes around the node currently being transformed; it selects
      /// which bound a comparison is checked against.
      /// </summary>
      private bool oddNumberOfNegations;
      public NondeterministicVariableReplacer(Dictionary<VariableSymbol, VariableReplacement> replacements) {
        if(replacements == null) { throw new ArgumentNullException(nameof(replacements)); }
        this.replacements = replacements;
      }
      /// <summary>
      /// The lock serializes calls on replacers sharing this dictionary, because
      /// oddNumberOfNegations is instance state changed during traversal.
      /// </summary>
      public Expression ReplaceNondeterministicVariables(Expression exp,bool oddNumberOfNegations) {
        lock(this.replacements) {
          this.oddNumberOfNegations = oddNumberOfNegations;
          return base.DoTransform(exp);
        }
      }
      /// <summary>
      /// Flips parity only while the operand is traversed.
      /// </summary>
      protected override Expression Traverse(BooleanNot element) {
        var hasChanges = false;
        this.oddNumberOfNegations = !this.oddNumberOfNegations;
        Expression newElement;
        try {
          newElement = base.DispatchTraverse(element.Expression, ref hasChanges);
        } finally {
          // Restoring in finally keeps the parity balanced for enclosing nodes even if the operand
          // throws.
          this.oddNumberOfNegations = !this.oddNumberOfNegations;
        }
        // The rebuilt or original Not is transformed after its operand, so the usual transform
        // still applies to it.
        return this.DispatchTransform(hasChanges ? new BooleanNot(newElement, element.Location) : element);
      }
      /// <summary>
      /// Rewrites exp op x with x as the right operand. For x held as [2, 5), neither end infinite,
      /// 3 &lt;= x with even parity becomes 3 &lt; 5, and 5 &lt;= x becomes 5 &lt; 5.
      /// </summary>
      protected override Expression Transform(Comparison element) {
        // Only the right operand is checked for a variable, so the comparison is flipped to move a
        // left-hand variable there. If both sides are variable references, the right one is
        // rewritten unless only the left one is replaced.
        if(!(element.Right as VariableReference is VariableReference vr) || (!this.replacements.ContainsKey(vr.Variable) && element.Left is VariableReference lvr && this.replacements.ContainsKey(lvr.Variable))) {
          element = element.Flip();
          vr = element.Right as VariableReference;
        }
        // Comparisons without a replaced variable as a direct operand stay as they are.
        if(vr == null || !this.replacements.TryGetValue(vr.Variable, out var replacement)) { return element; }
        var sourceLocation = element.Location;
        switch(element.Operator) {
          case ComparisonOperator.Equal:
            if(this.oddNumberOfNegations) { // ! ( x == exp )
              return new BooleanValue(false, sourceLocation); // always false since x is a range...
            } else {
              // exp == x is split into exp <= x and exp >= x, each rewritten by the cases below
              // with the same parity.
              return new BooleanAnd(this.Transform(element.Rebuild(ComparisonOperator.LessThanOrEqual)), this.Transform(element.Rebuild(ComparisonOperator.GreaterThanOrEqual)), sourceLocation);
            }
          case ComparisonOperator.NotEqual:
            if(this.oddNumberOfNegations) { // ! ( x != exp )
              // Under negation, exp != x is split into exp < x or exp > x, each rewritten below.
              return new BooleanOr(this.Transform(element.Rebuild(ComparisonOperator.LessThan)), this.Transform(element.Rebuild(ComparisonOperator.GreaterThan)), sourceLocation);
            } else {
              // With even parity, exp != x is replaced by true.
              return new BooleanValue(true, sourceLocation);
            }
          case ComparisonOperator.LessThanOrEqual:
            // Even parity uses the upper end and odd parity the lower end; if that end is
            // infinite, the result is true with even parity and false with odd parity.
            var isOLBLEInit = new VariableReference(this.oddNumberOfNegations ? replacement.LowerBoundIsInfinite : replacement.UpperBoundIsInfinite, sourceLocation);
            var isNonInfFalseOLBLE = new BooleanValue(!this.oddNumberOfNegations, sourceLocation);
            var ltOLBLE = new LessThan(element.Left, new VariableReference(this.oddNumberOfNegations ? replacement.LowerBoundValue : replacement.UpperBoundValue, sourceLocation), sourceLocation);
            // With even parity, the upper inclusive flag picks exp <= U or exp < U. With odd
            // parity both branches are exp <= L. For example, !(1 <= x) with x in [2, 5) gives !(1
            // <= 2), which is false.
            var choiceOLBLE = new Choice(new VariableReference(this.oddNumberOfNegations ? replacement.LowerBoundIsInclusive : replacement.UpperBoundIsInclusive, sourceLocation), ltOLBLE.Rebuild(ComparisonOperator.LessThanOrEqual), this.oddNumberOfNegations ? ltOLBLE.Rebuild(ComparisonOperator.LessThanOrEqual) : (Expression)ltOLBLE, sourceLocation);
            return new Choice(isOLBLEInit, isNonInfFalseOLBLE, choiceOLBLE, sourceLocation).Optimize();
          case ComparisonOperator.LessThan:
            // For exp < x: even parity gives exp < U unless the upper end is infinite, in which
            // case it gives true.
            var isCTVInit = new VariableReference(this.oddNumberOfNegations ? replacement.LowerBoundIsInfinite : replacement.UpperBoundIsInfinite, sourceLocation);
            var isNonInfFalseCTV = new BooleanValue(!this.oddNumberOfNegations, sourceLocation);
            var choiceCTV = new LessThan(element.Left, new VariableReference(this.oddNumberOfNegations ? replacement.LowerBoundValue : replacement.UpperBoundValue, sourceLocation), sourceLocation);
            // With odd parity, the lower inclusive flag picks exp < L or exp <= L, and an infinite
            // lower end gives false.
            return new Choice(isCTVInit, isNonInfFalseCTV, this.oddNumberOfNegations ? new Choice(new VariableReference(replacement.LowerBoundIsInclusive, sourceLocation), choiceCTV, choiceCTV.Rebuild(ComparisonOperator.LessThanOrEqual), sourceLocation) : choiceCTV, sourceLocation).Optimize();
          case ComparisonOperator.GreaterThanOrEqual:
            // For exp >= x: even parity uses the lower end, with its inclusive flag picking exp >=
            // L or exp > L; an infinite lower end gives true.
            var isVIInit = new VariableReference(this.oddNumberOfNegations ? replacement.UpperBoundIsInfinite : replacement.LowerBoundIsInfinite, sourceLocation);
            var isNonInfFalseVI = new BooleanValue(!this.oddNumberOfNegations, sourceLocation);
            var gtVI = new GreaterThan(element.Left, new VariableReference(this.oddNumberOfNegations ? replacement.UpperBoundValue : replacement.LowerBoundValue, sourceLocation), sourceLocation);
            var isInclusiveVI = new VariableReference(this.oddNumberOfNegations ? replacement.UpperBoundIsInclusive : replacement.LowerBoundIsInclusive, sourceLocation);
            // With odd parity, both branches are exp >= U, and an infinite upper end gives false.
            return new Choice(isVIInit, isNonInfFalseVI, new Choice(isInclusiveVI, gtVI.Rebuild(ComparisonOperator.GreaterThanOrEqual), this.oddNumberOfNegations ? gtVI.Rebuild(ComparisonOperator.GreaterThanOrEqual) : (Expression)gtVI, sourceLocation), sourceLocation).Optimize();
          case ComparisonOperator.GreaterThan:
            // For exp > x: even parity gives exp > L unless the lower end is infinite, in which
            // case it gives true.
            var isECInit = new VariableReference(this.oddNumberOfNegations ? replacement.UpperBoundIsInfinite : replacement.LowerBoundIsInfinite, sourceLocation);
            var isNonInfFalseEC = new BooleanValue(!this.oddNumberOfNegations, sourceLocation);
            var gtEC = new GreaterThan(element.Left, new VariableReference(this.oddNumberOfNegations ? replacement.UpperBoundValue : replacement.LowerBoundValue, sourceLocation), sourceLocation);
            // With odd parity, the upper inclusive flag picks exp > U or exp >= U, and an infinite
            // upper end gives false.
            return new Choice(isECInit, isNonInfFalseEC, this.oddNumberOfNegations ? new Choice(new VariableReference(replacement.UpperBoundIsInclusive, sourceLocation), gtEC, gtEC.Rebuild(ComparisonOperator.GreaterThanOrEqual), sourceLocation) : gtEC, sourceLocation).Optimize();
          // Any comparison operator other than these six throws.
          default: throw new NotImplementedException();
        }
      }
    }
  }
}
