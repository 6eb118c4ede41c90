/*
 * Contract for resolving names to value, variable, function or datatype symbols, each lookup also
 * receiving the location where the name is used.
 */
using Pelrifen.Modularity;

namespace Pelrifen.Expressions;

public interface ISymbolTable {
    ValueSymbol LookupVariableOrConstant(string name, ILocation loc);
    VariableSymbol LookupVariable(string name, ILocation loc);
    FunctionSymbol LookupFunction(string name, ILocation loc);
    Datatype LookupDatatype(string name, ILocation loc);
}
