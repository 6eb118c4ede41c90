/*
 * Rewrites an expression so that constant, variable and function references, and datatype values,
 * use replacement symbols or types chosen by callbacks. A null answer from a callback keeps the
 * original element. A per-thread transformer instance holds the callbacks only for the length of
 * one RelabelSymbols call.
 */
using System;
using System.Collections.Generic;

namespace Pelrifen.Expressions
{
  public static class SymbolRelabelingExtensions
  {
    public static Expression ReplaceSymbols(this Expression exp, IDictionary<Symbol, Symbol> symbolRelabeling, IDictionary<ValueSymbolType, ValueSymbolType> typeRelabeling = null)
    {
      // ThreadStatic fields start null on each thread, so the instance is created lazily here
      // rather than by an initializer.
      if(instance == null)
        instance = new SymbolRelabeling();
      // Missing keys map to null, which leaves the element unchanged; a null type dictionary
      // relabels no types.
      return instance.RelabelSymbols(exp, sym => symbolRelabeling.ContainsKey(sym) ? symbolRelabeling[sym] : null, t => typeRelabeling != null && typeRelabeling.ContainsKey(t) ? typeRelabeling[t] : null);
    }

    public static Expression ReplaceSymbols(this Expression exp, Func<Symbol, Symbol> symbolRelabeling, Func<ValueSymbolType, ValueSymbolType> typeRelabeling = null)
    {
      if(instance == null)
        instance = new SymbolRelabeling();
      return instance.RelabelSymbols(exp, symbolRelabeling, typeRelabeling);
    }

    [ThreadStatic]
    private static SymbolRelabeling instance;

    private sealed class SymbolRelabeling : ExpressionTransformer
    {
      public Expression RelabelSymbols(Expression element, Func<Symbol, Symbol> symbolRelabeling, Func<ValueSymbolType, ValueSymbolType> typeRelabeling)
      {
        // The callbacks stay set during a run, so a callback that calls ReplaceSymbols again on
        // the same thread throws here instead of overwriting them.
        if(this.symbolRelabeling != null || this.typeRelabeling != null)
          throw new InvalidOperationException();

        this.symbolRelabeling = symbolRelabeling;
        // A missing type callback becomes one that always returns null, so
        // Transform(DatatypeValue) can call it without a check.
        this.typeRelabeling = typeRelabeling ?? (exp => null);

        try
        {
          return DoTransform(element);
        }
        finally
        {
          // Clearing the callbacks in finally lets the next call proceed even after a run that
          // threw.
          this.symbolRelabeling = null;
          this.typeRelabeling = null;
        }
      }

      protected internal override Expression Transform(ConstantReference element)
      {
        // The mapped symbol must be of the same kind as the original, or the cast throws
        // InvalidCastException.
        var newConstant = (ConstantSymbol)symbolRelabeling(element.Constant);
        return newConstant != null ? new ConstantReference(newConstant, element.Location) : element;
      }

      protected internal override Expression Transform(VariableReference element)
      {
        var newVariable = (VariableSymbol)symbolRelabeling(element.Variable);
        return newVariable != null ? new VariableReference(newVariable, element.Location) : element;
      }

      protected internal override Expression Transform(FunctionCall element)
      {
        var newFunction = (FunctionSymbol)symbolRelabeling(element.Function);
        return newFunction != null ? new FunctionCall(newFunction, element.Parameters, element.Location) : element;
      }

      protected internal override Expression Transform(DatatypeValue element)
      {
        var newDatatype = typeRelabeling(element.Datatype);
        return newDatatype != null ? new DatatypeValue(newDatatype, element.MemberValues, element.Location) : element;
      }

      private Func<Symbol, Symbol> symbolRelabeling;
      private Func<ValueSymbolType, ValueSymbolType> typeRelabeling;
    }
  }
}
