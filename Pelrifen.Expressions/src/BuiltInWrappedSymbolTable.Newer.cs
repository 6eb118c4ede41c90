/*
 * Wraps another symbol table so that built-in function and distribution names resolve first, and
 * forwards every other lookup to it unchanged. A static constructor fills one shared
 * name-to-symbol dictionary once per type. Each instance holds only the wrapped table. Variable,
 * constant and datatype lookups go straight to the wrapped table, while LookupFunction checks the
 * built-ins before it.
 */
using System;
using System.Collections.Generic;
using Pelrifen.Modularity;

namespace Pelrifen.Expressions
{
    public sealed class BuiltInWrappedSymbolTable : ISymbolTable
    {
        private readonly ISymbolTable symtab;
        /// <summary>
        /// Shared by every instance and filled only in the static constructor; distributions are
        /// stored here as FunctionSymbol values.
        /// </summary>
        static Dictionary<string, FunctionSymbol> builtInFunctions;

        static BuiltInWrappedSymbolTable()
        {
            builtInFunctions = new Dictionary<string, FunctionSymbol>();
            // Dictionary.Add throws on a repeated name, so a distribution named like a built-in
            // function would make type initialization fail.
            foreach(var bif in FunctionSymbol.BuiltInFunctions)
            {
                builtInFunctions.Add(bif.Name, bif);
            }
            
            foreach(var dist in ProbabilityDistributionSymbol.BuiltInDistributions)
            {
                builtInFunctions.Add(dist.Name, dist);
            }
        }


        public BuiltInWrappedSymbolTable(ISymbolTable symtab)
        {
            // Rejecting null here lets every lookup forward to symtab without checking it.
            if(symtab == null)
            {
                throw new ArgumentNullException("symtab");
            }
            this.symtab = symtab;
        }

        public ValueSymbol LookupVariableOrConstant(string name, ILocation loc)
        {
            return symtab.LookupVariableOrConstant(name, loc);
        }

        public VariableSymbol LookupVariable(string name, ILocation loc)
        {
            return symtab.LookupVariable(name, loc);
        }

        public FunctionSymbol LookupFunction(string name, ILocation loc)
        {
            // A built-in name shadows any function of the same name in the wrapped table, which is
            // then never asked.
            if (builtInFunctions.ContainsKey(name))
            {
                return builtInFunctions[name];
            }
            else
            {
                return symtab.LookupFunction(name, loc);
            }            
        }

        public Datatype LookupDatatype(string name, ILocation loc)
        {
            return symtab.LookupDatatype(name, loc);
        }        
    }
}
