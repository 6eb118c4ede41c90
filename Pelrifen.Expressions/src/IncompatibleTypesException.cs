/*
 * Reports a type mismatch as an ErrorException and starts every message with "Incompatible
 * types:". Two constructors format an expected and a found type, where the expected type can be a
 * type or free text. The third takes a ready-made message.
 */
using Pelrifen.Modularity;

namespace Pelrifen.Expressions
{
    public class IncompatibleTypesException : ErrorException
    {
        public IncompatibleTypesException(ValueSymbolType expectedType, ValueSymbolType actualType, ILocation location)
            : base(string.Empty, string.Format("Incompatible types: Expected {0}, found {1}.", expectedType, actualType), location)
        {
        }

        public IncompatibleTypesException(string expectedType, ValueSymbolType actualType, ILocation location)
            : base(string.Empty, string.Format("Incompatible types: Expected {0}, found {1}.", expectedType, actualType), location)
        {
        }

        public IncompatibleTypesException(string message, ILocation location)
            : base(string.Empty, "Incompatible types: " + message, location)
        {
        }
    }
}
