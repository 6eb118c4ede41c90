/*
 * Looks up a name as a symbol or datatype, with the ILocation of the reference passed to each
 * lookup.
 */
namespace Pelrifen.Expressions
{
    using Pelrifen.Modularity;

    public interface ISymbolTable
    {
        ValueSymbol LookupVariableOrConstant(string name, ILocation loc);

        VariableSymbol LookupVariable(string name, ILocation loc);

        FunctionSymbol LookupFunction(string name, ILocation loc);

        Datatype LookupDatatype(string name, ILocation loc);
    }
}
