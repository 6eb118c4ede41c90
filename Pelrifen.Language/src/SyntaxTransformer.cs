/*
 * Rebuilds a tree of PELRIFEN constructs bottom-up without changing the input: each Traverse
 * overload first sends the node's children through DispatchTraverse, then hands the node to
 * DispatchTransform so a subclass can replace it. A shared local flag, passed by ref, records
 * whether any child came back as a different object, and only then is a fresh parent built from
 * the new children plus the untouched fields. Expression children go through the Expression
 * overloads inherited from ExpressionTransformer. With every Transform left at its default, the
 * same root object comes back and nothing is allocated for the tree.
 */
using System;
using Pelrifen.Expressions;

namespace Pelrifen.Language
{
    /// <summary>
    ///     Transforms PELRIFEN language constructs using the Visitor pattern by providing
    ///     a default traversal function and a transformation function for each language
    ///     construct.
    /// </summary>
    public abstract class SyntaxTransformer : ExpressionTransformer
    {
        /// <summary>
        /// Entry point for a whole tree: the result is the traversed and transformed root, which is
        /// the argument itself when no transformation replaced anything.
        /// </summary>
        protected Construct DoTransform(Construct element)
        {
            return DispatchTraverse(element);
        }

        protected virtual Assignment DispatchTraverse(Assignment element)
        {
            return Traverse(element);
        }

        /// <summary>
        /// The flag is only ever set to true and never cleared, so one variable can collect changes
        /// across several siblings. A change is detected by reference identity: a transform that
        /// returns an equal but newly built object still counts as a change.
        /// </summary>
        protected virtual Assignment DispatchTraverse(Assignment element, ref bool changed)
        {
            Assignment ret = Traverse(element);
            if (!ReferenceEquals(ret, element))
                changed = true;
            return ret;
        }

        /// <summary>
        /// The node's AcceptTraverse picks the work to do, so the runtime kind of the construct
        /// decides which Traverse overload runs, not the static type Construct.
        /// </summary>
        protected virtual Construct DispatchTraverse(Construct element)
        {
            return element.AcceptTraverse(this);
        }

        /// <summary>
        /// This overload is not virtual and calls the virtual single-argument version, so
        /// overriding that one also changes what every parent sees through this ref-flag path.
        /// </summary>
        protected Construct DispatchTraverse(Construct element, ref bool changed)
        {
            Construct ret = DispatchTraverse(element);
            if (!ReferenceEquals(ret, element))
                changed = true;
            return ret;
        }

        protected virtual Property DispatchTraverse(Property element)
        {
            return Traverse(element);
        }

        protected virtual Property DispatchTraverse(Property element, ref bool changed)
        {
            Property ret = Traverse(element);
            if (!ReferenceEquals(ret, element))
                changed = true;
            return ret;
        }

        protected virtual Assignment DispatchTransform(Assignment element)
        {
            return Transform(element);
        }

        /// <summary>
        /// As with traversal, the node's AcceptTransform selects the Transform overload for its
        /// runtime kind.
        /// </summary>
        protected virtual Construct DispatchTransform(Construct element)
        {
            return element.AcceptTransform(this);
        }

        protected virtual Property DispatchTransform(Property element)
        {
            return Transform(element);
        }

        protected internal virtual Assignment Traverse(Assignment element)
        {
            // Starts false so that an assignment whose sides both come back identical is returned
            // as the same object.
            bool nchanged = false;
            // The cast requires that whatever a transformation returns for the left side is still
            // an LValue; any other expression makes the cast throw InvalidCastException.
            LValue left = (LValue) DispatchTraverse(element.Left, ref nchanged);
            Expression right = DispatchTraverse(element.Right, ref nchanged);
            // A rebuilt assignment keeps the original Index, Location and Comment; only the two
            // sides are replaced.
            return DispatchTransform(nchanged
                ? new Assignment(left, right, element.Index, element.Location, element.Comment)
                : element);
        }

        protected internal virtual Property Traverse(Property element)
        {
            bool pchanged = false;
            Expression value = DispatchTraverse(element.Expression, ref pchanged);
            // A rebuilt property keeps its Name, Location and Comment, and only the value
            // expression can differ.
            return DispatchTransform(pchanged
                ? new Property(element.Name, value, element.Location, element.Comment)
                : element);
        }

        protected internal virtual Construct Traverse(ActionCall element)
        {
            // No children are visited here, so an ActionCall goes straight to the transform step.
            return DispatchTransform(element);
        }

        protected internal virtual Construct Traverse(Alternative element)
        {
            bool changed = false;
            // Array.ConvertAll always builds a new array and visits every alternative in order,
            // even after a change has been seen; the array is kept only when the shared flag ends
            // up true.
            Construct[] nalternatives = Array.ConvertAll(element.Alternatives,
                alt => DispatchTraverse(alt, ref changed));
            return DispatchTransform(changed ? new Alternative(nalternatives, element.Location) : element);
        }

        protected internal virtual Construct Traverse(AuxDo element)
        {
            bool changed = false;
            Construct nbeh = DispatchTraverse(element.Behaviour, ref changed);
            // The loop behaviour must come back as a Loop, or the cast throws.
            var nloopBeh = (Loop) DispatchTraverse(element.LoopBehaviour, ref changed);
            return DispatchTransform(changed ? new AuxDo(nbeh, nloopBeh, element.Location) : element);
        }

        protected internal virtual Construct Traverse(Delay element)
        {
            bool changed = false;
            // Children are visited in this order (behaviour, expression, condition, clock
            // variable, sample variable), which differs from the constructor's argument order
            // below; a transformer with side effects sees them in visiting order.
            Construct nbehaviour = DispatchTraverse(element.Behaviour, ref changed);
            var nexpr = DispatchTraverse(element.Expression, ref changed);
            var ncondition = DispatchTraverse(element.Condition, ref changed);
            // Both variable children must stay VariableReference after transformation, or these
            // casts throw.
            var nclockvar = (VariableReference) DispatchTraverse(element.ClockVariable, ref changed);
            var nsamplevar = (VariableReference) DispatchTraverse(element.SampleVariable, ref changed);
            return DispatchTransform(changed
                ? new Delay(nexpr, ncondition, nbehaviour, nclockvar, nsamplevar, element.Location)
                : element);
        }

        protected internal virtual Construct Traverse(ErrorProcess element)
        {
            return DispatchTransform(element);
        }

        protected internal virtual Construct Traverse(Extend element)
        {
            bool changed = false;
            Construct nbeh = DispatchTraverse(element.Behaviour, ref changed);
            // Only the behaviour is traversed; Actions is passed to the new Extend as it stands.
            return DispatchTransform(changed ? new Extend(element.Actions, nbeh, element.Location) : element);
        }

        protected internal virtual Construct Traverse(Guard element)
        {
            bool changed = false;
            // The behaviour is visited before the condition; the same order holds for Invariant,
            // StaticInvariant, StaticWith, Urgent and With.
            Construct nbeh = DispatchTraverse(element.Behaviour, ref changed);
            var ncond = DispatchTraverse(element.Condition, ref changed);
            return DispatchTransform(changed ? new Guard(ncond, nbeh, element.Location) : element);
        }

        protected internal virtual Construct Traverse(Invariant element)
        {
            bool changed = false;
            Construct nbeh = DispatchTraverse(element.Behaviour, ref changed);
            var ncond = DispatchTraverse(element.Condition, ref changed);
            return DispatchTransform(changed ? new Invariant(ncond, nbeh, element.Location) : element);
        }

        protected internal virtual Construct Traverse(Loop element)
        {
            bool changed = false;
            Construct[] nalternatives = Array.ConvertAll(element.Alternatives,
                alt => DispatchTraverse(alt, ref changed));

            return DispatchTransform(changed ? new Loop(nalternatives, element.Location) : element);
        }

        protected internal virtual Construct Traverse(NamedBehaviour element)
        {
            bool changed = false;
            Construct nbeh = DispatchTraverse(element.Behaviour, ref changed);
            return DispatchTransform(changed ? new NamedBehaviour(element.Name, nbeh, element.Location) : element);
        }

        protected internal virtual Construct Traverse(Parallel element)
        {
            bool changed = false;
            Construct first = DispatchTraverse(element.FirstBehaviour, ref changed);
            Construct second = DispatchTraverse(element.SecondBehaviour, ref changed);
            // The rebuild picks the constructor from HasSynchronisationAlphabet so that a parallel
            // without an alphabet stays without one; the cast gives both branches of the
            // conditional the common type Construct.
            return DispatchTransform(changed
                ? element.HasSynchronisationAlphabet
                    ? (Construct) new Parallel(first, second, element.SynchronizationAlphabet, element.Location)
                    : new Parallel(first, second, element.Location)
                : element);
        }

        protected internal virtual Construct Traverse(ProbabilisticAlternative element)
        {
            bool changed = false;
            // The action must still be an ActionCall after transformation, or the cast throws.
            var action = (ActionCall) DispatchTraverse(element.Action, ref changed);
            // The array is filled on every call but used only when some alternative changed.
            var walts = new WeightedAlternative[element.WeightedAlternatives.Length];
            for (int i = 0; i < element.WeightedAlternatives.Length; ++i)
            {
                // Each weighted alternative has its own flag so only changed alternatives are
                // rebuilt. For three alternatives where only the second weight changes, slots 0
                // and 2 keep their original objects, slot 1 is new, and the OR below makes the
                // whole ProbabilisticAlternative be rebuilt.
                bool waChanged = false;
                WeightedAlternative nWA = element.WeightedAlternatives[i];
                Expression nweight = DispatchTraverse(nWA.Weight, ref waChanged);
                // Assignments go through the Assignment overload, which sets the same
                // per-alternative flag when an assignment is replaced.
                Assignment[] nassignments = Array.ConvertAll(nWA.Assignments,
                    assgn => DispatchTraverse(assgn, ref waChanged));
                Construct nBehaviour = DispatchTraverse(nWA.Behaviour, ref waChanged);
                walts[i] = waChanged ? new WeightedAlternative(nweight, nassignments, nBehaviour, nWA.Location) : nWA;
                changed |= waChanged;
            }

            return DispatchTransform(changed ? new ProbabilisticAlternative(action, walts, element.Location) : element);
        }

        protected internal virtual Construct Traverse(ProcessCall element)
        {
            bool changed = false;
            Expression[] nparams = Array.ConvertAll(element.Parameters,
                param => DispatchTraverse(param, ref changed));
            // Only the argument expressions are traversed; the Process reference is carried over
            // unchanged.
            return DispatchTransform(changed ? new ProcessCall(element.Process, nparams, element.Location) : element);
        }

        protected internal virtual Construct Traverse(Rate element)
        {
            bool changed = false;
            Construct nbehaviour = DispatchTraverse(element.Behaviour, ref changed);
            var nrateexpr = DispatchTraverse(element.RateExpression, ref changed);
            // A rebuilt Rate gets the new rate expression and behaviour, with the constructor
            // taking the expression first.
            return DispatchTransform(changed ? new Rate(nrateexpr, nbehaviour, element.Location) : element);
        }

        protected internal virtual Construct Traverse(Relabeling element)
        {
            bool changed = false;
            Construct nbeh = DispatchTraverse(element.Behaviour, ref changed);
            // Label lists are not traversed and are reused by the rebuilt node.
            return DispatchTransform(changed
                ? new Relabeling(element.OriginalLabels, element.NewLabels, nbeh, element.Location)
                : element);
        }

        protected internal virtual Construct Traverse(Restrict element)
        {
            bool changed = false;
            Construct nbeh = DispatchTraverse(element.Behaviour, ref changed);
            // Labels and Roles are reused unchanged; only the behaviour can differ.
            return DispatchTransform(changed
                ? new Restrict(nbeh, element.Labels, element.Roles, element.Location)
                : element);
        }

        protected internal virtual Construct Traverse(Sequence element)
        {
            bool changed = false;
            Construct first = DispatchTraverse(element.First, ref changed);
            // Next may be null for the last element of a sequence; it is then skipped and null is
            // passed on to the rebuilt Sequence.
            Construct next = element.Next == null ? null : DispatchTraverse(element.Next, ref changed);
            return DispatchTransform(changed ? new Sequence(first, next, element.Location) : element);
        }

        protected internal virtual Construct Traverse(StaticInvariant element)
        {
            bool changed = false;
            Construct nbeh = DispatchTraverse(element.Behaviour, ref changed);
            var ncond = DispatchTraverse(element.Condition, ref changed);
            return DispatchTransform(changed ? new StaticInvariant(ncond, nbeh, element.Location) : element);
        }

        protected internal virtual Construct Traverse(StaticWith element)
        {
            bool changed = false;
            Construct nbeh = DispatchTraverse(element.Behaviour, ref changed);
            var ncond = DispatchTraverse(element.Condition, ref changed);
            return DispatchTransform(changed ? new StaticWith(ncond, nbeh, element.Location) : element);
        }

        protected internal virtual Construct Traverse(StopProcess element)
        {
            return DispatchTransform(element);
        }

        protected internal virtual Construct Traverse(SyncVectorParallel element)
        {
            bool changed = false;
            // An explicit loop with the same effect as ConvertAll: every behaviour is visited in
            // index order and the array is used only when the flag is set.
            Construct[] behaviours = new Construct[element.Behaviours.Length];
            for (int i = 0; i < element.Behaviours.Length; ++i)
                behaviours[i] = DispatchTraverse(element.Behaviours[i], ref changed);
            // SyncVectors are reused as they are, so a rewrite that changes the number or order of
            // behaviours must keep them consistent.
            return DispatchTransform(changed
                ? new SyncVectorParallel(behaviours, element.SyncVectors, element.Location)
                : element);
        }

        protected internal virtual Construct Traverse(TerminatedProcess element)
        {
            return DispatchTransform(element);
        }

        protected internal virtual Construct Traverse(Throw element)
        {
            return DispatchTransform(element);
        }

        protected internal virtual Construct Traverse(TryCatch element)
        {
            bool changed = false;
            Construct nbeh = DispatchTraverse(element.Behaviour, ref changed);
            // CaughtExceptions is reused, so catch blocks must stay in the same positions for the
            // pairing to hold.
            Construct[] ncatchblocks = Array.ConvertAll(element.CatchBlocks, cb => DispatchTraverse(cb, ref changed));
            return DispatchTransform(changed
                ? new TryCatch(nbeh, element.CaughtExceptions, ncatchblocks, element.Location)
                : element);
        }

        protected internal virtual Construct Traverse(Urgent element)
        {
            bool changed = false;
            Construct nbeh = DispatchTraverse(element.Behaviour, ref changed);
            var ncond = DispatchTraverse(element.Condition, ref changed);
            return DispatchTransform(changed ? new Urgent(ncond, nbeh, element.Location) : element);
        }

        protected internal virtual Construct Traverse(With element)
        {
            bool changed = false;
            Construct nbeh = DispatchTraverse(element.Behaviour, ref changed);
            var ncond = DispatchTraverse(element.Condition, ref changed);
            return DispatchTransform(changed ? new With(ncond, nbeh, element.Location) : element);
        }

        /// <summary>
        /// Identity default for assignments; it does not fall back to Transform(Construct), so
        /// overriding that catch-all leaves assignments untouched.
        /// </summary>
        protected internal virtual Assignment Transform(Assignment element)
        {
            return element;
        }

        /// <summary>
        /// Catch-all reached by every construct-specific Transform overload below; overriding it
        /// alone affects every construct kind.
        /// </summary>
        protected internal virtual Construct Transform(Construct element)
        {
            return element;
        }

        /// <summary>
        /// Identity default for properties; like the Assignment version it does not fall back to
        /// the catch-all.
        /// </summary>
        protected internal virtual Property Transform(Property element)
        {
            return element;
        }

        /// <summary>
        /// Each construct-specific overload forwards to the catch-all through an upcast, so a
        /// subclass can override either one kind or all kinds.
        /// </summary>
        protected internal virtual Construct Transform(ActionCall element)
        {
            return Transform((Construct) element);
        }

        protected internal virtual Construct Transform(Alternative element)
        {
            return Transform((Construct) element);
        }

        protected internal virtual Construct Transform(AuxDo element)
        {
            return Transform((Construct) element);
        }

        protected internal virtual Construct Transform(Delay element)
        {
            return Transform((Construct) element);
        }

        protected internal virtual Construct Transform(ErrorProcess element)
        {
            return Transform((Construct) element);
        }

        protected internal virtual Construct Transform(Extend element)
        {
            return Transform((Construct) element);
        }

        protected internal virtual Construct Transform(Guard element)
        {
            return Transform((Construct) element);
        }

        protected internal virtual Construct Transform(Invariant element)
        {
            return Transform((Construct) element);
        }

        protected internal virtual Construct Transform(Loop element)
        {
            return Transform((Construct) element);
        }

        protected internal virtual Construct Transform(NamedBehaviour element)
        {
            return Transform((Construct) element);
        }

        protected internal virtual Construct Transform(Parallel element)
        {
            return Transform((Construct) element);
        }

        protected internal virtual Construct Transform(ProbabilisticAlternative element)
        {
            return Transform((Construct) element);
        }

        protected internal virtual Construct Transform(ProcessCall element)
        {
            return Transform((Construct) element);
        }

        protected internal virtual Construct Transform(Rate element)
        {
            return Transform((Construct) element);
        }

        protected internal virtual Construct Transform(Relabeling element)
        {
            return Transform((Construct) element);
        }

        protected internal virtual Construct Transform(Restrict element)
        {
            return Transform((Construct) element);
        }

        protected internal virtual Construct Transform(Sequence element)
        {
            return Transform((Construct) element);
        }

        protected internal virtual Construct Transform(StaticInvariant element)
        {
            return Transform((Construct) element);
        }

        protected internal virtual Construct Transform(StaticWith element)
        {
            return Transform((Construct) element);
        }

        protected internal virtual Construct Transform(StopProcess element)
        {
            return Transform((Construct) element);
        }

        protected internal virtual Construct Transform(SyncVectorParallel element)
        {
            return Transform((Construct) element);
        }

        protected internal virtual Construct Transform(TerminatedProcess element)
        {
            return Transform((Construct) element);
        }

        protected internal virtual Construct Transform(Throw element)
        {
            return Transform((Construct) element);
        }

        protected internal virtual Construct Transform(TryCatch element)
        {
            return Transform((Construct) element);
        }

        protected internal virtual Construct Transform(Urgent element)
        {
            return Transform((Construct) element);
        }

        /// <summary>
        /// Forwards to the catch-all like every other overload; returning a different object from
        /// any Transform makes the parent's flag true and causes the parent to be rebuilt.
        /// </summary>
        protected internal virtual Construct Transform(With element)
        {
            return Transform((Construct) element);
        }
    }
}
