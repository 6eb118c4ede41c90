/*
 * Contract for producing text, either plainly or with a UniqueNameSet for naming.
 */
namespace Pelrifen.Expressions;

public interface IPelrifenFormattable {
    string Format();
    string Format(UniqueNameSet names);
}
