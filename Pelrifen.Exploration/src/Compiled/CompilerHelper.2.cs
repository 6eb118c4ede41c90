/*
 * Extension helpers for Reflection.Emit that emit a switch-based jump table over an index already
 * on the stack, define an out parameter carrying OutAttribute, and build an array inline using the
 * element store opcode that matches its type.
 */
using Pelrifen.Expressions;
using System;
using System.Reflection;
using System.Reflection.Emit;

namespace Pelrifen.Exploration.Compiled
{
	internal static class CompilerHelper
	{
		/// <summary>
		/// Expects the case index on the evaluation stack; cases are emitted back to back, so each
		/// generateCase body must branch or return, or it falls into the next case.
		/// </summary>
		public static void CreateJumpTable(this ILGenerator ilgen, int labelCount, Action<int> generateCase, string description = null)
		{
			if (labelCount < 0)
			{
				throw new ArgumentOutOfRangeException("labelCount");
			}
			// With no cases, the index is discarded and an InvalidOperationException is always
			// thrown.
			if (labelCount == 0)
			{
				ilgen.Emit(OpCodes.Pop);
				ilgen.Emit(OpCodes.Newobj, typeof(InvalidOperationException).GetConstructor(Type.EmptyTypes));
				ilgen.Emit(OpCodes.Throw);
				return;
			}
			// A single case needs no switch: the index is dropped and case 0 runs whatever the
			// value.
			if (labelCount == 1)
			{
				ilgen.Emit(OpCodes.Pop);
				generateCase(0);
				return;
			}
			Label[] labelArray = new Label[labelCount];
			for (int i = 0; i < labelArray.Length; i++)
			{
				labelArray[i] = ilgen.DefineLabel();
			}
			// Indices outside 0 to labelCount-1 fall through to the throw; with 3 labels, an index
			// of 3 or -1 throws.
			ilgen.Emit(OpCodes.Switch, labelArray);
			ilgen.Emit(OpCodes.Newobj, typeof(InvalidOperationException).GetConstructor(Type.EmptyTypes));
			ilgen.Emit(OpCodes.Throw);
			for (int j = 0; j < labelArray.Length; j++)
			{
				ilgen.MarkLabel(labelArray[j]);
				generateCase(j);
			}
		}

		public static void MakeOutParameter(this MethodBuilder method, int index, string parameterName, ParameterAttributes attributes = ParameterAttributes.None)
		{
			// when making an 'out' parameter, one must mark it "OutAttribute" in the metadata when emitting assemblies.
			// not doing so will create an CLR loading exception.
			method.DefineParameter(index, attributes, parameterName).SetCustomAttribute(new CustomAttributeBuilder(typeof(System.Runtime.InteropServices.OutAttribute).GetConstructor(Type.EmptyTypes), new object[0]));
		}

		/// <summary>
		/// Leaves the new array on the stack; pushValueAtIndex must push one elementType value for
		/// index i.
		/// </summary>
		public static void CreateArray(this ILGenerator ilgen, Type elementType, int length, Action<ILGenerator, int> pushValueAtIndex)
		{
			ilgen.Emit(OpCodes.Ldc_I4, length);
			ilgen.Emit(OpCodes.Newarr, elementType);

			for (int i = 0; i < length; i++)
			{
				// Dup keeps the array reference on the stack for the next store and for the
				// caller.
				ilgen.Emit(OpCodes.Dup);
				ilgen.Emit(OpCodes.Ldc_I4, i);

				pushValueAtIndex(ilgen, i);

				// put it away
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
					throw new NotImplementedException();
				}
			}
		}
	}
}
