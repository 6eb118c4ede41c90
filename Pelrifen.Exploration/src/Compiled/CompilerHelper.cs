/*
 * Extension helpers for emitting IL with Reflection.Emit: an index-driven dispatch over generated
 * code blocks, marking a defined parameter as out, and building a filled array. The emit helpers
 * act on the caller's evaluation stack, so operands must already be pushed, and results stay on
 * the stack.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;

namespace Pelrifen.Exploration.Compiled
{
    static class CompilerHelper
    {
        /// <summary>
        /// Expects an int index on the stack and consumes it. Each case body is placed directly
        /// after the previous one, so generateCase must end its own control flow or execution falls
        /// into the next case.
        /// </summary>
        public static void CreateJumpTable(this ILGenerator ilgen, int labelCount, Action<int> generateCase, string description = null)
        {
            if (labelCount < 0)
            {
                throw new ArgumentOutOfRangeException("labelCount");
            }

            // With no cases, any index is discarded and the generated code always throws
            // InvalidOperationException.
            if (labelCount == 0)
            {
                ilgen.Emit(OpCodes.Pop);
                ilgen.Emit(OpCodes.Newobj, typeof(InvalidOperationException).GetConstructor(Type.EmptyTypes));
                ilgen.Emit(OpCodes.Throw);
            }
            else if (labelCount == 1)
            {
                // With one case, the index is popped unchecked, so every value, even out of range,
                // runs case 0.
                ilgen.Emit(OpCodes.Pop);
                generateCase(0);
            }
            else
            {
                Label[] labels = new Label[labelCount];
                for (int i = 0; i < labels.Length; i++)
                {
                    labels[i] = ilgen.DefineLabel();
                }
                ilgen.Emit(OpCodes.Switch, labels);
                // The switch falls through here when the index is negative or at least labelCount,
                // e.g. index 3 with three labels.
                ilgen.Emit(OpCodes.Newobj, typeof(InvalidOperationException).GetConstructor(Type.EmptyTypes));
                ilgen.Emit(OpCodes.Throw);
                for (int j = 0; j < labels.Length; j++)
                {
                    ilgen.MarkLabel(labels[j]);
                    generateCase(j);
                }
            }
        }

        public static void MakeOutParameter(this MethodBuilder method, int index, string parameterName, ParameterAttributes attributes = ParameterAttributes.None)
        {
            // In DefineParameter, position 0 is the return value, so the first declared parameter
            // is index 1.
            method.DefineParameter(index, attributes, parameterName).SetCustomAttribute(new CustomAttributeBuilder(typeof(OutAttribute).GetConstructor(Type.EmptyTypes), new object[0]));
        }

        /// <summary>
        /// Leaves the new array on the stack; pushValueAtIndex must push exactly one value of
        /// elementType per index.
        /// </summary>
        public static void CreateArray(this ILGenerator ilgen, Type elementType, int length, Action<ILGenerator, int> pushValueAtIndex)
        {
            ilgen.Emit(OpCodes.Ldc_I4, length);
            ilgen.Emit(OpCodes.Newarr, elementType);

            for (int index = 0; index < length; index++)
            {
                // Load array
                ilgen.Emit(OpCodes.Dup);
                // Load index
                ilgen.Emit(OpCodes.Ldc_I4, index);
                pushValueAtIndex(ilgen, index);
                // Store element
                if (elementType.IsClass)
                {
                    ilgen.Emit(OpCodes.Stelem_Ref);
                }
                else if (typeof(int).Equals(elementType))
                {
                    ilgen.Emit(OpCodes.Stelem_I4);
                }
                else if (typeof(long).Equals(elementType))
                {
                    ilgen.Emit(OpCodes.Stelem_I8);
                }
                else if (typeof(byte).Equals(elementType))
                {
                    ilgen.Emit(OpCodes.Stelem_I1);
                }
                else if (typeof(short).Equals(elementType))
                {
                    ilgen.Emit(OpCodes.Stelem_I2);
                }
                else if (typeof(float).Equals(elementType))
                {
                    ilgen.Emit(OpCodes.Stelem_R4);
                }
                else if (typeof(double).Equals(elementType))
                {
                    ilgen.Emit(OpCodes.Stelem_R8);
                }
                else if (elementType.IsValueType && !elementType.IsPrimitive)
                {
                    ilgen.Emit(OpCodes.Stelem, elementType);
                }
                else
                {
                    // Other primitive element types, such as bool or char, have no store opcode
                    // chosen here.
                    throw new NotImplementedException();
                }
            }
        }
    }
}
