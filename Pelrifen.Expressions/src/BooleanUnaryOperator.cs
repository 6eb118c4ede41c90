/*
 * Base for unary operators that produce a boolean and need a boolean operand. Validation runs the
 * base checks first and reports the operand type error only when those pass, so an operand that is
 * already invalid gets no second message.
 */
using Pelrifen.Modularity;

namespace Pelrifen.Expressions
{
    public abstract class BooleanUnaryOperator : UnaryOperator
    {
        protected BooleanUnaryOperator(Expression expression, ILocation location) : base(expression, location)
        {
        }

        public override ValueSymbolType Type => BooleanType.Instance;

        public override bool IsValid(ComponentErrorHandler eh)
        {
            bool result = base.IsValid(eh);

            bool ok = true;
            if (result && !BooleanType.Instance.IsAssignableFrom(expression.Type))
            {
                eh(string.Empty, "Type error: expected \"bool\", found \"" + expression.Type.ToString() + "\".", Severity.Error, expression.Location);
                ok = false;
            }

            return result && ok;
        }
    }
}
