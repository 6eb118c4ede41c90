using System;
using System.ComponentModel.Composition;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Automaton
{
    /// <summary>
    /// Restriction that allows clock constraints that have only integer bounds.
    /// </summary>
    [Export(typeof(IComponent))]
    public sealed class OnlyIntegerClockConstraintsRestriction : ClockConstraintsRestriction
    {
        /// <summary>
        /// Returns <see cref="AutomatonComponents.OnlyIntegerClockConstraintsRestriction"/>.
        /// </summary>
        public override Guid Id
        {
            get { return AutomatonComponents.OnlyIntegerClockConstraintsRestriction; }
        }

        /// <summary>
        /// Returns the name of this component.
        /// </summary>
        public override string Name
        {
            get { return "Only integer bounds in clock constraints"; }
        }

        /// <summary>
        /// Only the integer check is on; diagonal and open constraints still pass.
        /// </summary>
        protected override bool CheckIntegerBounds
        {
            get { return true; }
        }

        protected override bool CheckDiagonalFree
        {
            get { return false; }
        }

        protected override bool CheckClosed
        {
            get { return false; }
        }

        protected override string StatusText
        {
            get { return "Checking that all clock constraints have integer bounds..."; }
        }
    }

    /// <summary>
    /// Restriction that allows clock constraints that are closed.
    /// </summary>
    [Export(typeof (IComponent))]
    public sealed class NoOpenClockAndContinuousConstraintsRestriction : ClockAndContinuousConstraintsRestriction
    {
        /// <summary>
        /// Returns <see cref="AutomatonComponents.NoOpenClockAndContinuousConstraintsRestriction"/>.
        /// </summary>
        public override Guid Id
        {
            get { return AutomatonComponents.NoOpenClockAndContinuousConstraintsRestriction; }
        }

        /// <summary>
        /// Returns the name of this component.
        /// </summary>
        public override string Name
        {
            get { return "No open clock and continuous variable constraints"; }
        }

        protected override bool CheckIntegerBounds
        {
            get { return false; }
        }

        protected override bool CheckDiagonalFree
        {
            get { return false; }
        }

        /// <summary>
        /// This is the same closed check as NoOpenClockConstraintsRestriction, with continuous
        /// variables also parsed as clocks.
        /// </summary>
        protected override bool CheckClosed
        {
            get { return true; }
        }

        protected override string StatusText
        {
            get { return "Checking for absence of open clock and continuous variable constraints..."; }
        }
    }

    /// <summary>
    /// Restriction that allows clock constraints that have no diagonal elements
    /// (that is, constraints that have one clock or continuous variable on each side of a comparison operator).
    /// </summary>
    [Export(typeof(IComponent))]
    public sealed class NoDiagonalClockAndContinuousConstraintsRestriction : ClockAndContinuousConstraintsRestriction
    {
        /// <summary>
        /// Returns <see cref="AutomatonComponents.NoDiagonalClockAndContinuousConstraintsRestriction"/>.
        /// </summary>
        public override Guid Id
        {
            get { return AutomatonComponents.NoDiagonalClockAndContinuousConstraintsRestriction; }
        }

        /// <summary>
        /// Returns the name of this component.
        /// </summary>
        public override string Name
        {
            get { return "No diagonal clock and continuous variable constraints"; }
        }

        protected override bool CheckIntegerBounds
        {
            get { return false; }
        }

        protected override bool CheckDiagonalFree
        {
            // This is the same diagonal check, with continuous variables also counted as clocks.
            get { return true; }
        }

        protected override bool CheckClosed
        {
            get { return false; }
        }

        protected override string StatusText
        {
            get { return "Checking for absence of diagonal clock and continuous variable constraints..."; }
        }
    }

    /// <summary>
    /// Restriction that allows clock constraints that have only integer bounds.
    /// </summary>
    [Export(typeof(IComponent))]
    public sealed class OnlyIntegerClockAndContinuousConstraintsRestriction : ClockAndContinuousConstraintsRestriction
    {
        /// <summary>
        /// Returns <see cref="AutomatonComponents.OnlyIntegerClockAndContinuousConstraintsRestriction"/>.
        /// </summary>
        public override Guid Id
        {
            get { return AutomatonComponents.OnlyIntegerClockAndContinuousConstraintsRestriction; }
        }

        /// <summary>
        /// Returns the name of this component.
        /// </summary>
        public override string Name
        {
            get { return "Only integer bounds in clock and continuous variable constraints"; }
        }

        protected override bool CheckIntegerBounds
        {
            // This is the same integer-bounds check, applied to continuous variables as well as
            // clocks.
            get { return true; }
        }

        protected override bool CheckDiagonalFree
        {
            get { return false; }
        }

        protected override bool CheckClosed
        {
            get { return false; }
        }

        protected override string StatusText
        {
            get { return "Checking that all clock and continuous variable constraints have integer bounds..."; }
        }
    }
}
