using System;
using System.Reflection.Emit;

namespace Pelrifen.Exploration.Compiled
{
    /// <summary>
    ///  Represents a compiled state variable type.
    /// </summary>
    public sealed class CompiledStateVariableType : StateVariableType
    {
        /// <summary>
        /// May be null. The base then gets 64 bits, and EmitConstructorIL pushes a null reference
        /// instead of delegating.
        /// </summary>
        private readonly StateVariableType variableType;

        /// <summary>
        ///  The type of the IL binary implementing the variable type.
        /// </summary>
        public Type CompiledType { get; }

        /// <summary>
        ///  Initialises a <see cref="CompiledStateVariableType" /> instance.
        /// </summary>
        /// <param name="compiledType">
        ///  The type of the IL binary implementing the variable type.
        /// </param>
        /// <param name="variableType">
        ///  The non-IL variable type.
        /// </param>
        public CompiledStateVariableType(Type compiledType, StateVariableType variableType)
            : base(variableType?.Bits ?? 64)
        {
            this.CompiledType = compiledType;
            this.variableType = variableType;
        }

        public override void EmitConstructorIL(ILGenerator ilgen)
        {
            // CompiledType plays no part in the emitted code; only the wrapped type, or its
            // absence, decides what is emitted.
            if (this.variableType == null)
                ilgen.Emit(OpCodes.Ldnull);
            else
                this.variableType.EmitConstructorIL(ilgen);
        }
    }
}
