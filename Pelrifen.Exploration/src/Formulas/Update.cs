/*
 * Represents an assignment of a formula to the variable at a given index, with an execution index
 * that is printed as a prefix when it is nonzero. The first constructor builds the identity
 * assignment v = v.
 */
using System;
using System.Globalization;
using System.Text;

namespace Pelrifen.Exploration.Formulas
{
    public sealed class Update
    {
        private readonly int variableIndex;
        private readonly Formula newValue;
        private readonly int executionIndex;

        /// <summary>
        /// Assigns the variable to itself by using a new Variable with the same index as the new
        /// value.
        /// </summary>
        public Update(int variableIndex, int executionIndex)
        {
            this.variableIndex = variableIndex;
            newValue = new Variable(variableIndex);
            this.executionIndex = executionIndex;
        }

        public Update(int variableIndex, Formula newValue, int executionIndex = 0)
        {
            this.variableIndex = variableIndex;
            this.newValue = newValue ?? throw new ArgumentNullException(nameof(newValue));
            this.executionIndex = executionIndex;
        }

        /// <summary>
        /// Uses placeholder names, so Update(2, new Variable(2), 3) prints as "3: {var#2} =
        /// {var#2}".
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            Format(new StringBuilderTextStream(sb), OperatorInfo.Default,
                index => "{var#" + index.ToString(CultureInfo.InvariantCulture) + "}",
                index => "{const#" + index.ToString(CultureInfo.InvariantCulture) + "}",
                CultureInfo.InvariantCulture);
            return sb.ToString();
        }

        public void Format(ITextStream stream, OperatorInfo opInfo, Func<int, string> getVariableName, Func<int, string> getConstantName, IFormatProvider provider)
        {
            // Zero is treated as having no execution index, and the prefix is omitted.
            if (executionIndex != 0)
            {
                stream.Write(executionIndex.ToString(CultureInfo.InvariantCulture));
                stream.Write(": ");
            }

            stream.Write(getVariableName(variableIndex));
            stream.Write(" = ");
            newValue.Format(stream, opInfo, getVariableName, getConstantName, provider);
        }

        public int VariableIndex => variableIndex;

        public Formula NewValue => newValue;

        public int ExecutionIndex => executionIndex;
    }
}
