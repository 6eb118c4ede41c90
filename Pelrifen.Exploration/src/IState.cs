/*
 * Common contract for exploration states. Variables are addressed by an integer index, with
 * parallel name and type arrays, typed getters, and setters overloaded for bool, int and double.
 * States also support hashing, optionally narrowed by an int projection, conversion to and from a
 * bool array, formatting and binary serialization.
 */
using Pelrifen.Modularity;
using System;

namespace Pelrifen.Exploration
{
    public interface IState : IFormattable, IBinarySerializable
    {
        string[] VariableNames { get; }
        ITypeInfo[] VariableTypes { get; }
        bool IsFixedSize { get; }

        public object GetVariableValue(int index);
        public bool GetBooleanVariableValue(int index);
        public int GetIntegerVariableValue(int index);
        public double GetRealVariableValue(int index);

        public void SetVariableValue(int index, bool value);
        public void SetVariableValue(int index, int value);
        public void SetVariableValue(int index, double value);

        public double GetDerivativeValue(int index);

        int GetAlternativeHashCode();
        int GetAlternativeHashCode(int projection);
        int GetHashCode(int projection);

        /// <summary>
        /// The region is returned by reference, so callers can read or change the state's own
        /// region rather than a copy.
        /// </summary>
        ref Region Region { get; }

        int BitCount { get; }
        void ToBits(bool[] bits);
        void FromBits(bool[] bits);
    }
}
