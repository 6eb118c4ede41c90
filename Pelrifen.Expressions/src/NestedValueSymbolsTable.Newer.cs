/*
 * Adds a layer of locally named value symbols on top of a parent symbol table. A lookup of a
 * variable or constant checks the local dictionary first and falls back to the parent only for
 * names not found there, so local names shadow outer ones. Functions and datatypes always come
 * from the parent. Entries are added through the internal Add method and cannot be removed.
 */
using System;
using System.Collections.Generic;
using Pelrifen.Modularity;

namespace Pelrifen.Expressions
{
    public sealed class NestedValueSymbolsTable : ISymbolTable
    {
        private readonly ISymbolTable parent;
        /// <summary>
        /// Local entries only; the parent table is never changed through this one.
        /// </summary>
        private readonly Dictionary<string, ValueSymbol> valueSymbols = new Dictionary<string, ValueSymbol>();

        public NestedValueSymbolsTable(ISymbolTable parent)
        {
            if (parent == null)
            {
                throw new ArgumentNullException("parent");
            }
            this.parent = parent;
        }

        public ISymbolTable Parent
        {
            get { return this.parent; }
        }

        public ValueSymbol LookupVariableOrConstant(string name, ILocation loc)
        {
            // A name absent here goes to the parent, which may itself be nested, so lookups walk
            // outward until some table answers.
            if (!this.valueSymbols.ContainsKey(name))
            {
                return parent.LookupVariableOrConstant(name, loc);
            }
            return this.valueSymbols[name];
        }

        public VariableSymbol LookupVariable(string name, ILocation loc)
        {
            if (!this.valueSymbols.ContainsKey(name))
            {
                return parent.LookupVariable(name, loc);
            }
            // The as cast gives null for a local symbol that is not a VariableSymbol, and the
            // parent is then not asked.
            return this.valueSymbols[name] as VariableSymbol;
        }

        public FunctionSymbol LookupFunction(string name, ILocation loc)
        {
            // No function scope is kept locally, so the call is only forwarded.
            return parent.LookupFunction(name, loc);
        }

        public Datatype LookupDatatype(string name, ILocation loc)
        {
            return parent.LookupDatatype(name, loc);
        }

        /// <summary>
        /// Dictionary.Add throws on a name already added here; a name known only to the parent is
        /// shadowed instead.
        /// </summary>
        internal void Add(string name, VariableSymbol sym)
        {
            this.valueSymbols.Add(name, sym);
        }
    }
}
