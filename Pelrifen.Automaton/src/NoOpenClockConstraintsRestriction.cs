/*
 * Sets up the shared clock-constraint check to reject only open constraints, with the
 * integer-bound and diagonal tests switched off. The base Check method sets the status text, then
 * reads these flags in CheckClockConstraint for guards and time progress conditions. Continuous
 * variables are not treated as clocks here.
 */
using System;
using System.ComponentModel.Composition;
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using MathNet.Numerics;

namespace Pelrifen.Automaton
{
    /// <summary>
    /// Restriction that allows only clock constraints that are closed.
    /// </summary>
    [Export(typeof(IComponent))]
    public sealed class NoOpenClockConstraintsRestriction : ClockConstraintsRestriction
    {
        /// <summary>
        /// Returns <see cref="AutomatonComponents.NoOpenClockConstraintsRestriction"/>.
        /// </summary>
        public override Guid Id
        {
            // Check passes this Id to GetComponentErrorHandler, so reported errors are attributed
            // to this component.
            get { return AutomatonComponents.NoOpenClockConstraintsRestriction; }
        }

        /// <summary>
        /// Returns the name of this component.
        /// </summary>
        public override string Name
        {
            get { return "No open clock constraints"; }
        }

        protected override bool CheckIntegerBounds
        {
            get { return false; }
        }

        protected override bool CheckDiagonalFree
        {
            get { return false; }
        }

        protected override bool CheckClosed
        {
            // When a constraint fails, the check reports "Open clock constraints are not allowed."
            // and returns false.
            get { return true; }
        }

        protected override string StatusText
        {
            get { return "Checking for absence of open clock constraints..."; }
        }
    }
}
