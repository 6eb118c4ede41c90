using System;
using System.Collections.Generic;
using System.Linq;

using Pelrifen.Serialization;
using Pelrifen.Modularity;

namespace Pelrifen.Expressions {
  /// <summary>
  /// A symbol table that stores a mapping from names to value symbol but that delegates to a parent for function and datatype symbols.
  /// </summary>
  public sealed class NestedValueSymbolsTable : ISymbolTable {
    private readonly ISymbolTable parent;
    private readonly Dictionary<string,ValueSymbol> valueSymbols = new Dictionary<string,ValueSymbol>();

    /// <summary>
    /// Constructs a symbol table with a given parent.
    /// </summary>
    /// <param name="parent">The parent symbol table.</param>
    public NestedValueSymbolsTable(ISymbolTable parent) {
      if (parent==null) {
        throw new ArgumentNullException("parent");
      }
      this.parent = parent;
    }

    /// <summary>
    /// Gets the parent symbol table.
    /// </summary>
    public ISymbolTable Parent {
      get { return parent; }
    }

    public ValueSymbol LookupVariableOrConstant(string name, ILocation loc) {
      if (!valueSymbols.ContainsKey(name)) {
        return parent.LookupVariableOrConstant(name, loc);
      }
      return valueSymbols[name];
    }

    public VariableSymbol LookupVariable(string name, ILocation loc) {
    if (!valueSymbols.ContainsKey(name)) {
        return parent.LookupVariable(name, loc);
      }
      // A local non-variable symbol of this name yields null here instead of falling through to
      // the parent.
      return valueSymbols[name] as VariableSymbol;
    }

    public FunctionSymbol LookupFunction(string name, ILocation loc) {
      return parent.LookupFunction(name, loc);
    }

    public Datatype LookupDatatype(string name, ILocation loc) {
      return parent.LookupDatatype(name, loc);
    }

    /// <summary>
    /// Adding a name that is already present throws, so local names must be unique.
    /// </summary>
    internal void Add(string name, VariableSymbol sym) {
      valueSymbols.Add(name, sym);
    }
  }
}
