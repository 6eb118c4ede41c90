/*
 * Renders a value as text, either plainly or against a UniqueNameSet.
 */
namespace Pelrifen.Expressions
{
    public interface IPelrifenFormattable
    {
        string Format();
        string Format(UniqueNameSet names);
    }
}
