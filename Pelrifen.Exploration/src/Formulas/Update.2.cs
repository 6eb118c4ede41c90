/*
 * Describes one assignment: a variable index, the formula whose value it receives, and an
 * execution index stored alongside. The two-argument constructor builds the identity assignment x
 * := x, which leaves the variable's value unchanged. The three-argument constructor rejects a null
 * formula. Instances are immutable after construction.
 */
using System;

namespace Pelrifen.Exploration.Formulas
{
    public sealed class Update
    {
        private readonly int variableIndex;

        private readonly Formula newValue;

        private readonly int executionIndex;

        public Update(int variableIndex, int executionIndex)
        {
            this.variableIndex = variableIndex;
            // A Variable reading the same index, so evaluating NewValue yields the variable's
            // current value.
            this.newValue = new Variable(variableIndex);
            this.executionIndex = executionIndex;
        }

        public Update(int variableIndex, Formula newValue, int executionIndex)
        {
            if (newValue == null) throw new ArgumentNullException(nameof(newValue));

            this.variableIndex = variableIndex;
            this.newValue = newValue;
            this.executionIndex = executionIndex;
        }

        public int VariableIndex => variableIndex;

        public Formula NewValue => newValue;

        public int ExecutionIndex => executionIndex;
    }
}
