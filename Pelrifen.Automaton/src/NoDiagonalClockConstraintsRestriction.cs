using System;
using System.ComponentModel.Composition;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Automaton
{
    /// <summary>
    /// Restriction that allows clock constraints that have no diagonal elements
    /// (that is, constraints that have one clock or continuous variable on each side of a comparison operator).
    /// </summary>
    [Export(typeof(IComponent))]
    public sealed class NoDiagonalClockConstraintsRestriction : ClockConstraintsRestriction
    {
        /// <summary>
        /// Returns <see cref="AutomatonComponents.NoDiagonalClockConstraintsRestriction"/>.
        /// </summary>
        public override Guid Id
        {
            get { return AutomatonComponents.NoDiagonalClockConstraintsRestriction; }
        }

        /// <summary>
        /// Returns the name of this component.
        /// </summary>
        public override string Name
        {
            get { return "No diagonal clock constraints"; }
        }

        protected override bool CheckIntegerBounds
        {
            get { return false; }
        }

        /// <summary>
        /// Only the diagonal check is on; open constraints and non-integer bounds still pass.
        /// </summary>
        protected override bool CheckDiagonalFree
        {
            get { return true; }
        }

        protected override bool CheckClosed
        {
            get { return false; }
        }

        protected override string StatusText
        {
            get { return "Checking for absence of diagonal clock constraints..."; }
        }
    }
}
