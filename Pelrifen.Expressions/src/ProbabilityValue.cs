/*
 * Base for unary operators that map one boolean path property to a real-valued result: the operand
 * must be boolean, the type is real, the value is never constant and it is always classed as
 * containing a property operator. Subclasses supply the operator-specific members.
 */
using System.Collections.Generic;
using Pelrifen.Modularity;

namespace Pelrifen.Expressions
{
    public abstract class ProbabilityValue : UnaryOperator
    {
        /// <summary>
        /// When no location is given, the operand's location is used.
        /// </summary>
        protected ProbabilityValue(Expression pathProperty, ILocation location) : base(pathProperty, location ?? pathProperty.Location)
        { }

        public override bool IsConstant => false;

        protected override ExpressionClasses ComputeLocalExpressionClass(HashSet<VariableSymbol> excludeVariables, HashSet<UserDefinedFunctionSymbol> functionsSeen)
        {
            return ExpressionClasses.ContainsPropertyOperator;
        }

        public override ValueSymbolType Type => RealType.Instance;

        public override bool IsValid(ComponentErrorHandler eh)
        {
            var childrenAreValid = base.IsValid(eh);
            var isValid = true;

            // The operand type is checked only once the inherited check passed, so an operand that
            // already failed gets no second, type-only error.
            if (childrenAreValid && !BooleanType.Instance.IsAssignableFrom(expression.Type))
            {
                eh(string.Empty, $"Type error: expected \"bool\", found \"{expression.Type}\".", Severity.Error, expression.Location);
                isValid = false;
            }

            return childrenAreValid && isValid;
        }
    }
}
