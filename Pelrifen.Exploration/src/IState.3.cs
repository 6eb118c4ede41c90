/*
 * Common contract for states: variable names, types and values read by index, extra hash codes
 * (including projection-based ones), a region, plus text formatting and binary serialization.
 */
using Pelrifen.Modularity;
using System;

namespace Pelrifen.Exploration {
    public interface IState : IFormattable, IBinarySerializable {
        string[] VariableNames { get; }
        ITypeInfo[] VariableTypes { get; }
        bool IsFixedSize { get; }

        object GetVariableValue(int index);
        bool GetBooleanVariableValue(int index);
        int GetIntegerVariableValue(int index);
        double GetRealVariableValue(int index);
        double GetDerivativeValue(int index);
        int GetAlternativeHashCode();
        int GetAlternativeHashCode(int projection);
        int GetHashCode(int projection);

        /// <summary>
        /// Returned by ref, so callers can read or change the region in place without copying it.
        /// </summary>
        ref Region Region { get; }
    }
}
