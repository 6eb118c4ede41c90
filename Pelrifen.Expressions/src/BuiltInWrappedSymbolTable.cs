/*
 * Serves built-in functions and probability distributions ahead of a wrapped symbol table, and
 * passes every other lookup through to it. The built-ins are gathered once into a static
 * dictionary when the type is first used. Only LookupFunction consults that dictionary; the
 * variable, constant and datatype lookups simply forward to the wrapped table.
 */
using System;
using System.Collections.Generic;

using Pelrifen.Serialization;
using Pelrifen.Modularity;

namespace Pelrifen.Expressions {
  /// <summary>
  /// A symbol table that wraps another symbol table and supplements it with built-in functions and distributions.
  /// </summary>
  public sealed class BuiltInWrappedSymbolTable : ISymbolTable {
    /// <summary>
    /// One dictionary for all instances, keyed by symbol name; functions and distributions share
    /// the same key space.
    /// </summary>
    private static Dictionary<string,FunctionSymbol> builtInFunctions;
    private readonly ISymbolTable symtab;

    static BuiltInWrappedSymbolTable() {
      builtInFunctions = new Dictionary<string,FunctionSymbol>();

      // Functions are added first, then distributions; Dictionary.Add throws on any repeated name,
      // which would abort type initialization.
      foreach (FunctionSymbol sym in FunctionSymbol.BuiltInFunctions) {
        builtInFunctions.Add(sym.Name, sym);
      }

      foreach (ProbabilityDistributionSymbol sym in ProbabilityDistributionSymbol.BuiltInDistributions) {
        builtInFunctions.Add(sym.Name, sym);
      }
    }

    /// <summary>
    /// Constructs a new symbol table.
    /// </summary>
    /// <param name="symtab">The initial symbol table.</param>
    public BuiltInWrappedSymbolTable(ISymbolTable symtab) {
      if (symtab==null) {
        throw new ArgumentNullException("symtab");
      }
      this.symtab = symtab;
    }

    public ValueSymbol LookupVariableOrConstant(string name, ILocation loc) {
      return symtab.LookupVariableOrConstant(name, loc);
    }

    public VariableSymbol LookupVariable(string name, ILocation loc) {
      return symtab.LookupVariable(name, loc);
    }

    public FunctionSymbol LookupFunction(string name, ILocation loc) {
      // Only names missing from the built-ins reach the wrapped table, so a user function cannot
      // replace a built-in of the same name.
      if (!builtInFunctions.ContainsKey(name)) {
        return symtab.LookupFunction(name, loc);
      } else {
        return builtInFunctions[name];
      }
    }

    public Datatype LookupDatatype(string name, ILocation loc) {
      return symtab.LookupDatatype(name, loc);
    }
  }
}
