
/*
 * Type-checks expression trees and, when asked, emits IL that evaluates them onto the evaluation
 * stack of a shared IL generator. Each Compute override handles one expression kind, reached
 * through Dispatch, and returns the CLR type its code leaves on the stack. A State value carries
 * the compiled automaton state, the compilation context and a flag that turns emission off, so the
 * same code also serves as a pure type probe. Operators with two operands first probe the right
 * operand's type without emitting code and pick a common type with GetMostGeneralType. They then
 * emit the left operand, its widening through LosslessCast, the right operand and its widening, so
 * each conversion acts on the value at the top of the stack. Numbers rank byte, short, int, long,
 * double, Rational; options are MutableNullable values, and arrays and datatypes sit inside a
 * StateObjectWrapper.
 */
using MathNet.Numerics.Distributions;

using Pelrifen.Automaton;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;

namespace Pelrifen.Exploration.Compiled;

/// <summary>
/// Provides functionality to compute the types of expressions and generate corresponding IL code.
/// </summary>
internal sealed class ExpressionCompiler : ExpressionComputation<ExpressionCompiler.State, Type>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ExpressionCompiler"/> class.
    /// </summary>
    private ExpressionCompiler()
    { }

    /// <summary>
    /// Computes the type of an expression.
    /// </summary>
    /// <param name="element">Expression.</param>
    /// <param name="state">State.</param>
    /// <param name="compilationState">Compilation state.</param>
    /// <param name="desiredType">Desired type. If <see langword="null"/> or if the compiler can cast the result of evaluating the expression to some other type without loss of information, then the method returns the type of the expression. Otherwise it tries to generate code to cast the result of evaluating the expression to the desired type. If it fails, it throws an exception:</param>
    /// <param name="generateCode"><see langword="true"/> to generate code; otherwise, <see langword="false"/>.</param>
    /// <returns>Type of the expression, or the desired type if desired type is not <see langword="null"/> and no code is generated (see parameter <paramref name="generateCode"/>).</returns>
    internal Type Compile(Expression element, CompiledState state, CompilationState compilationState, Type? desiredType = null, bool generateCode = true)
    {
        // A fresh State is built for each call; nested Compute calls pass it on, or pass a copy
        // with emission off, so the generateCode choice holds for the whole subtree.
        var userState = new State(state, compilationState, generateCode);
        // The null-forgiving operator relies on Dispatch yielding a type; each Compute override
        // here either returns one or throws.
        var myType = Dispatch(element, userState)!;

        // No conversion is needed when no target was requested or the types already match, so
        // nothing beyond the expression's own code is emitted.
        if (desiredType == null || myType == desiredType)
        {
            return myType;
        }

        // LosslessCast both checks whether the conversion is possible and, when generating,
        // appends it right after the expression's code. For example, an int expression with
        // desired type double gets a conv.r8, or the checked helper, appended. If the conversion
        // is not lossless, a type error is thrown.
        if (!LosslessCast(myType, desiredType, userState))
        {
            ErrorUnexpectedType(element);
        }

        // Returning desiredType tells the caller that the value now on the stack has that type,
        // not the expression's own type.
        return desiredType;
    }

    /// <summary>
    /// Helper function to sets the GenerateCode flag of a state <paramref name="userState"/> to false.
    /// </summary>
    /// <param name="userState">State.</param>
    /// <returns>A new state with the GenerateCode flag set to false.</returns>
    private static State NoCodeGeneration(State userState)
    {
        // The same instance is reused when emission is already off. Otherwise the copy shares the
        // same CompiledState and CompilationState and only suppresses emission, so type probes see
        // exactly the same context as real emission.
        if (!userState.GenerateCode)
        {
            return userState;
        }
        else
        {
            return new State(userState.CompiledState, userState.Compilation, false);
        }
    }

    /// <summary>
    /// Gets the most general type out of multiple types.
    /// </summary>
    /// <param name="element">Expression</param>
    /// <param name="types">Types.</param>
    /// <returns>The most general type.</returns>
    private static Type GetMostGeneralType(Expression element, params Type[] types)
    {
        if (types == null)
        {
            throw new ArgumentNullException(nameof(types));
        }
        else if (types.Length == 0)
        {
            throw new ArgumentException("types must not be empty.", nameof(types));
        }

        // Folds left over the list with the pairwise overload: (double, int, long) gives double,
        // then double again. A null from any pair stays null, because the pairwise overload
        // returns null when either input is null, and ends in a type error below.
        var result = types[0];

        for (int i = 1; i < types.Length; i++)
        {
            result = GetMostGeneralType(result, types[i]);
        }

        // ErrorUnexpectedType never returns, so the null-forgiving return below is only reached
        // with a real type.
        if (result == null)
        {
            ErrorUnexpectedType(element);
        }

        return result!;
    }

    /// <summary>
    /// Checks whether you can cast values of one type to values of another type without loss of information and what steps you need to follow to do that.
    /// </summary>
    /// <param name="type1">Type 1.</param>
    /// <param name="type2">Type 2.</param>
    /// <returns>Returns zero if the types are the same. Returns a positive number if one can cast values of type2 to values of type1 without information loss, or a negative number if one can do it the other way. Returns null if information may be lost as part of the casting process.</returns>
    private static int? CompareTypes(Type type1, Type type2)
    {
        // Equal types rank 0, which callers read as needing no conversion.
        if (type1.Equals(type2))
        {
            return 0;
        }

        // Booleans never convert to or from numbers, so any pair with exactly one bool is
        // incomparable.
        if (typeof(bool).Equals(type1) || typeof(bool).Equals(type2))
        {
            return null;
        }

        // A rank difference is computed only when both sides are numeric. A numeric type paired
        // with anything else drops through to the array check and ends as null.
        if (typeof(Rational).Equals(type1) || typeof(double).Equals(type1) || typeof(long).Equals(type1) || typeof(int).Equals(type1) || typeof(short).Equals(type1) || typeof(byte).Equals(type1))
        {
            if (typeof(Rational).Equals(type2) || typeof(double).Equals(type2) || typeof(long).Equals(type2) || typeof(int).Equals(type2) || typeof(short).Equals(type2) || typeof(byte).Equals(type2))
            {
                // Ranks are Rational 6, double 5, long 4, int 3, short 2 and byte 1, and the
                // result is rank(type1) minus rank(type2). For example, CompareTypes(double, int)
                // is 5 − 3 = 2; the result is positive, so int values widen to double.
                // CompareTypes(short, long) is 2 − 4 = −2, so short widens to long.
                return (typeof(Rational).Equals(type1) ? 6 : typeof(double).Equals(type1) ? 5 : typeof(long).Equals(type1) ? 4 : typeof(int).Equals(type1) ? 3 : typeof(short).Equals(type1) ? 2 : 1) - (typeof(Rational).Equals(type2) ? 6 : typeof(double).Equals(type2) ? 5 : typeof(long).Equals(type2) ? 4 : typeof(int).Equals(type2) ? 3 : typeof(short).Equals(type2) ? 2 : 1);
            }
        }

        // Only a StateObjectWrapper whose argument is an array counts here; wrappers around
        // datatype classes are not comparable unless identical.
        var type1IsArrayWrapper = type1.IsGenericType && type1.GetGenericTypeDefinition().Equals(typeof(StateObjectWrapper<>)) && type1.GetGenericArguments()[0].IsArray;
        var type2IsArrayWrapper = type2.IsGenericType && type2.GetGenericTypeDefinition().Equals(typeof(StateObjectWrapper<>)) && type2.GetGenericArguments()[0].IsArray;

        if (type1IsArrayWrapper && type2IsArrayWrapper)
        {
            // Two array wrappers compare by their element types, recursively. A wrapped int[]
            // against a wrapped double[] gives 3 − 5 = −2, so the double array is the wider.
            return CompareTypes(type1.GetGenericArguments()[0].GetElementType()!, type2.GetGenericArguments()[0].GetElementType()!);
        }

        return null;
    }

    /// <summary>
    /// Gets the most general type out of two types.
    /// </summary>
    /// <param name="type1">Type 1.</param>
    /// <param name="type2">Type 2.</param>
    /// <returns>The most general of the two types.</returns>
    private static Type? GetMostGeneralType(Type type1, Type type2)
    {
        // Null inputs propagate, so the params overload and the nested MutableNullable cases can
        // report failure as null instead of throwing.
        if (type1 == null || type2 == null)
        {
            return null;
        }
        if (type1.Equals(type2))
        {
            return type1;
        }

        // The EmptyOption marker type joins with any type T to give MutableNullable<T>, or T
        // itself when T is already a MutableNullable. For example, EmptyOption with int gives
        // MutableNullable<int>.
        if (typeof(EmptyOption).Equals(type1))
        {
            if (type2.IsGenericType && type2.GetGenericTypeDefinition() == typeof(MutableNullable<>))
            {
                return type2;
            }
            else
            {
                return typeof(MutableNullable<>).MakeGenericType(new Type[] { type2 });
            }
        }
        else if (typeof(EmptyOption).Equals(type2))
        {
            if (type1.IsGenericType && type1.GetGenericTypeDefinition() == typeof(MutableNullable<>))
            {
                return type1;
            }
            else
            {
                return typeof(MutableNullable<>).MakeGenericType(new Type[] { type1 });
            }
        }

        // Two options join on their inner types: MutableNullable<int> with MutableNullable<double>
        // gives MutableNullable<double>. An incomparable inner pair gives null.
        if (type1.IsGenericType && type1.GetGenericTypeDefinition() == typeof(MutableNullable<>) && type2.IsGenericType && type2.GetGenericTypeDefinition() == typeof(MutableNullable<>))
        {
            var innerType = GetMostGeneralType(type1.GetGenericArguments()[0], type2.GetGenericArguments()[0]);

            if (innerType != null)
            {
                return typeof(MutableNullable<>).MakeGenericType(new Type[] { innerType });
            }
            else
            {
                return null;
            }
        }
        else if (type1.IsGenericType && type1.GetGenericTypeDefinition() == typeof(MutableNullable<>))
        {
            // An option and a plain value lift the plain value into the option's joined inner
            // type, so MutableNullable<int> with long becomes MutableNullable<long>.
            var innerType = GetMostGeneralType(type1.GetGenericArguments()[0], type2);

            if (innerType != null)
            {
                return typeof(MutableNullable<>).MakeGenericType(new Type[] { innerType });
            }
            else
            {
                return null;
            }
        }
        else if (type2.IsGenericType && type2.GetGenericTypeDefinition() == typeof(MutableNullable<>))
        {
            var innerType = GetMostGeneralType(type1, type2.GetGenericArguments()[0]);

            if (innerType != null)
            {
                return typeof(MutableNullable<>).MakeGenericType(new Type[] { innerType });
            }
            else
            {
                return null;
            }
        }

        // For plain types the wider of the two by CompareTypes wins. Equal types already returned
        // above, so a non-negative result keeps type1 and a negative one picks type2.
        var comparison = CompareTypes(type1, type2);
        if (comparison is null)
        {
            return null;
        }
        return comparison < 0 ? type2 : type1;
    }

    /// <summary>
    /// Generates code that casts a value of one type to values of another type without loss of information.
    /// </summary>
    /// <param name="myType">My type.</param>
    /// <param name="desiredType">Desired type.</param>
    /// <param name="userState">User state.</param>
    /// <returns><see langword="true"/> if the cast was generated successfully; otherwise, <see langword="false"/> if the cast is not possible without loss of information.</returns>
    private static bool LosslessCast(Type myType, Type desiredType, State userState)
    {
        // Identical types need no instructions; this also ends the recursion for element and
        // inner-type conversions below.
        if (myType.Equals(desiredType))
        {
            return true;
        }

        // The generator is read even when nothing is emitted. Every emission below is guarded by
        // generateCode, so the same branches double as a feasibility check.
        var il = userState.Compilation.ILGen;
        var generateCode = userState.GenerateCode;

        var myTypeIsArrayWrapper = myType.IsGenericType && myType.GetGenericTypeDefinition().Equals(typeof(StateObjectWrapper<>)) && myType.GetGenericArguments()[0].IsArray;
        var desiredTypeIsArrayWrapper = desiredType.IsGenericType && desiredType.GetGenericTypeDefinition().Equals(typeof(StateObjectWrapper<>)) && desiredType.GetGenericArguments()[0].IsArray;

        // Array wrappers convert element by element into a new array of the desired element type,
        // then rewrap it. For example, a wrapped int[] of length 3 going to a wrapped long[]
        // produces a new long[3], with each entry passed through conv.ovf.i8.
        if (myTypeIsArrayWrapper && desiredTypeIsArrayWrapper)
        {
            var myElementType = myType.GetGenericArguments()[0].GetElementType()!;
            var desiredElementType = desiredType.GetGenericArguments()[0].GetElementType()!;
            var desiredArrayType = desiredElementType.MakeArrayType();
            var desiredWrapperType = typeof(StateObjectWrapper<>).MakeGenericType(desiredArrayType);

            if (generateCode)
            {
                // The source array is kept in a local because the new array stays on the stack
                // through the loop, and the source must be reloaded on each iteration.
                var array_local = il.DeclareLocal(myType.GetGenericArguments()[0]);

                // Replaces the wrapper value on top of the stack with the array held in its Object
                // field.
                il.Emit(OpCodes.Ldfld, myType.GetField(nameof(StateObjectWrapper<int>.Object))!);

                il.Emit(OpCodes.Stloc, array_local);

                il.Emit(OpCodes.Ldloc, array_local);

                // The stack now holds the new target array with the same length. It stays there
                // through the loop and after it.
                il.Emit(OpCodes.Ldlen);
                il.Emit(OpCodes.Newarr, desiredElementType);

                var local_Index = il.DeclareLocal(typeof(int));

                il.Emit(OpCodes.Ldc_I4_0);
                il.Emit(OpCodes.Stloc, local_Index);

                var loopStart = il.DefineLabel();
                var loopEnd = il.DefineLabel();

                // Loop head: dup keeps the target array while its length is compared with the
                // index. ble leaves once length <= index, so an empty source array skips the body
                // entirely.
                il.MarkLabel(loopStart);

                il.Emit(OpCodes.Dup);
                il.Emit(OpCodes.Ldlen);

                il.Emit(OpCodes.Ldloc, local_Index);
                il.Emit(OpCodes.Ble, loopEnd);

                // Pushes the target array and the index for the later stelem, then loads the
                // source element at the same index.
                il.Emit(OpCodes.Dup);
                il.Emit(OpCodes.Ldloc, local_Index);

                il.Emit(OpCodes.Ldloc, array_local);
                il.Emit(OpCodes.Ldloc, local_Index);
                il.Emit(OpCodes.Ldelem, myElementType);

                // The recursive call emits the element conversion at this point of the loop body,
                // between the element load and the store. If the conversion is impossible, the
                // method reports false.
                if (!LosslessCast(myElementType, desiredElementType, userState))
                {
                    return false;
                }

                il.Emit(OpCodes.Stelem, desiredElementType);

                // add.ovf increments the index with an overflow check before jumping back to the
                // head.
                il.Emit(OpCodes.Ldloc, local_Index);
                il.Emit(OpCodes.Ldc_I4_1);
                il.Emit(OpCodes.Add_Ovf);
                il.Emit(OpCodes.Stloc, local_Index);

                il.Emit(OpCodes.Br, loopStart);

                il.MarkLabel(loopEnd);

                // The wrapper constructor takes the array and a bool. false is passed here, as in
                // every other place in this class that builds a StateObjectWrapper.
                il.Emit(OpCodes.Ldc_I4_0);

                il.Emit(OpCodes.Newobj, desiredWrapperType.GetConstructor(new Type[] { desiredArrayType, typeof(bool) })!);

                return true;
            }
            else
            {
                // Without emission only the element types decide, so the answer matches what the
                // emitting path would return.
                return LosslessCast(myElementType, desiredElementType, userState);
            }
        }

        // An empty option converts only into an option type. Compute for EmptyOption emits
        // nothing, so this conversion itself pushes a default instance of the desired type through
        // RuntimeLibrary.CreateDefault.
        if (typeof(EmptyOption).Equals(myType))
        {
            if (!desiredType.IsGenericType || desiredType.GetGenericTypeDefinition() != typeof(MutableNullable<>))
            {
                return false;
            }

            if (generateCode)
            {
                il.Emit(OpCodes.Call, typeof(RuntimeLibrary).GetMethod(nameof(RuntimeLibrary.CreateDefault))!.MakeGenericMethod(desiredType));
            }

            return true;
        }
        else if (desiredType.IsGenericType && desiredType.GetGenericTypeDefinition() == typeof(MutableNullable<>))
        {
            // Conversion into an option type comes either from another option, whose inner value
            // is converted, or from a plain value, which gets wrapped.
            var desiredInnerType = desiredType.GetGenericArguments()[0];

            if (myType.IsGenericType && myType.GetGenericTypeDefinition() == typeof(MutableNullable<>))
            {
                var myInnerType = myType.GetGenericArguments()[0];

                if (generateCode)
                {
                    var label_none = il.DefineLabel();
                    var label_end = il.DefineLabel();

                    // The source option is duplicated so HasValue can be tested while the option
                    // stays on the stack. When HasValue is true, control jumps to label_none,
                    // which reads and converts the value. Otherwise the option is popped and a
                    // default instance of the desired option type is pushed.
                    il.Emit(OpCodes.Dup); // Object
                    il.Emit(OpCodes.Ldfld, myType.GetField(nameof(MutableNullable<bool>.HasValue))!);

                    il.Emit(OpCodes.Brtrue_S, label_none);

                    il.Emit(OpCodes.Pop);

                    il.Emit(OpCodes.Call, typeof(RuntimeLibrary).GetMethod(nameof(RuntimeLibrary.CreateDefault))!.MakeGenericMethod(desiredType));

                    il.Emit(OpCodes.Br_S, label_end);

                    il.MarkLabel(label_none);

                    // Replaces the option with its Value and converts that to the desired inner
                    // type before wrapping it. Both paths meet at label_end with one value of the
                    // desired type on the stack.
                    il.Emit(OpCodes.Ldfld, myType.GetField(nameof(MutableNullable<bool>.Value))!);

                    if (!LosslessCast(myInnerType, desiredInnerType, userState))
                    {
                        return false;
                    }

                    if (generateCode)
                    {
                        il.Emit(OpCodes.Newobj, desiredType.GetConstructor(new Type[] { desiredInnerType })!);
                    }

                    il.MarkLabel(label_end);

                    return true;
                }
                else
                {
                    return LosslessCast(myInnerType, desiredInnerType, userState);
                }
            }
            else
            {
                // A plain value is first converted to the inner type and then wrapped. For
                // example, int to MutableNullable<long> emits conv.ovf.i8 and then the
                // MutableNullable<long> constructor taking a long.
                if (!LosslessCast(myType, desiredInnerType, userState))
                {
                    return false;
                }
                if (generateCode)
                {
                    il.Emit(OpCodes.Newobj, desiredType.GetConstructor(new Type[] { desiredInnerType })!);
                }
                return true;
            }
        }
        else if (typeof(Rational).Equals(desiredType))
        {
            // Rational values are built through Rational's double or long constructors.
            if (typeof(double).Equals(myType))
            {
                if (generateCode)
                {
                    il.Emit(OpCodes.Newobj, typeof(Rational).GetConstructor(new Type[] { typeof(double) })!);
                }

                return true;
            }
            else if (typeof(long).Equals(myType))
            {
                if (generateCode)
                {
                    il.Emit(OpCodes.Newobj, typeof(Rational).GetConstructor(new Type[] { typeof(long) })!);
                }

                return true;
            }
            else if (IsInt32StackType(myType))
            {
                // int, short and byte sit on the stack as 32-bit values. conv.i8 widens them so
                // they can reach the long constructor.
                if (generateCode)
                {
                    il.Emit(OpCodes.Conv_I8);
                    il.Emit(OpCodes.Newobj, typeof(Rational).GetConstructor(new Type[] { typeof(long) })!);
                }

                return true;
            }
            else
            {
                return false;
            }
        }
        else if (typeof(double).Equals(desiredType))
        {
            // A Rational becomes a double through its Value property getter.
            if (typeof(Rational).Equals(myType))
            {
                if (generateCode)
                {
                    il.Emit(OpCodes.Call, typeof(Rational).GetProperty(nameof(Rational.Value))!.GetGetMethod()!);
                }

                return true;
            }
            else if (typeof(long).Equals(myType) || IsInt32StackType(myType))
            {
                if (generateCode)
                {
                    // With GenerateSafeCode set, the integer-to-double step goes through
                    // TimeConstraintCompiler's checked helper, which is told whether the source is
                    // long. Otherwise a plain conv.r8 is emitted.
                    if (userState.CompiledState.Configuration.GenerateSafeCode)
                    {
                        TimeConstraintCompiler.GenerateCheckedIntegerToDouble(il, typeof(long).Equals(myType));
                    }
                    else
                    {
                        il.Emit(OpCodes.Conv_R8);
                    }
                }

                return true;
            }
            else
            {
                return false;
            }
        }
        else if (typeof(long).Equals(desiredType) || IsInt32StackType(desiredType))
        {
            // Picks the overflow-checked conversion opcode for the target width; byte uses the
            // unsigned variant.
            OpCode convOpCode;
            OpCode conv_uOpCode;
            if (typeof(long).Equals(desiredType))
            {
                convOpCode = OpCodes.Conv_Ovf_I8;
                conv_uOpCode = OpCodes.Conv_I8;
            }
            else if (typeof(int).Equals(desiredType))
            {
                convOpCode = OpCodes.Conv_Ovf_I4;
                conv_uOpCode = OpCodes.Conv_I4;
            }
            else if (typeof(short).Equals(desiredType))
            {
                convOpCode = OpCodes.Conv_Ovf_I2;
                conv_uOpCode = OpCodes.Conv_I2;
            }
            else if (typeof(byte).Equals(desiredType))
            {
                convOpCode = OpCodes.Conv_Ovf_U1;
                conv_uOpCode = OpCodes.Conv_U1;
            }
            else
            {
                // The enclosing condition admits only long and the three 32-bit stack types, all
                // handled above, so this throw is not reached.
                throw new NotImplementedException();
            }

            // Only integer sources convert here. Rational or double into an integer type returns
            // false.
            if (typeof(long).Equals(myType) || IsInt32StackType(myType))
            {
                if (generateCode)
                {
                    // A conversion is emitted when the target is long, when the source is byte, or
                    // when the source ranks above the target. int to long emits conv.ovf.i8. long
                    // to int (4 − 3 = 1 > 0) emits conv.ovf.i4, which throws OverflowException at
                    // run time when the value is out of range. short to int (−1) emits nothing,
                    // since both already fill an int32 slot.
                    var comparison = CompareTypes(myType, desiredType);
                    if ((typeof(long).Equals(desiredType)) || (typeof(byte).Equals(myType)) || (comparison is not null && comparison > 0))
                    {
                        il.Emit(convOpCode);
                    }
                }

                return true;
            }
            else
            {
                return false;
            }
        }
        else
        {
            // Any other desired type, such as bool or a datatype wrapper, throws
            // NotImplementedException rather than returning false.
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Checks whether a type is a type that is represented on the IL stack as an Int32 value.
    /// This includes Int32, Int16 or Byte.
    /// </summary>
    /// <param name="t">Type to check.</param>
    /// <returns><see langword="true"/> if the type is an Int32 stack type; otherwise, <see langword="false"/>.</returns>
    public static bool IsInt32StackType(Type t)
    {
        // Types narrower than int are pushed onto the IL evaluation stack as int32. Callers
        // therefore normalise them to int before comparing or joining types.
        return typeof(int).Equals(t) || typeof(short).Equals(t) || typeof(byte).Equals(t);
    }

    /// <summary>
    /// Returns the type of a binary operator and generates code that transforms the arguments to the appropriate types.
    /// </summary>
    /// <param name="element">Binary operator.</param>
    /// <param name="userState">State.</param>
    /// <returns></returns>
    private Type PrepareBinaryOperator(BinaryOperator element, State userState)
    {
        // The left operand is emitted right away. The right operand is first dispatched with
        // emission off, only to learn its type.
        var leftType = Dispatch(element.Left, userState)!;
        var rightType = Dispatch(element.Right, NoCodeGeneration(userState))!;

        // For example, int + double gives double: the left int gets its conversion while it is
        // still on top of the stack, before any of the right operand's code.
        var desiredType = GetMostGeneralType(leftType, rightType);
        if (desiredType == null)
        {
            ErrorUnexpectedType(element);
        }

        // A failed cast here raises InvalidOperationException, not the user-facing type error.
        if (!LosslessCast(leftType, desiredType!, userState))
        {
            throw new InvalidOperationException();
        }

        // The right operand is dispatched a second time, now emitting code, so its value lands
        // above the converted left value; its own conversion follows.
        _ = Dispatch(element.Right, userState);

        if (!LosslessCast(rightType, desiredType!, userState))
        {
            throw new InvalidOperationException();
        }

        // Both operand values on the stack now have this type, ready for the operator's
        // instruction.
        return desiredType!;
    }

    /// <summary>
    /// Computes the result of a clock constraint expression as a symbolic constraint.
    /// </summary>
    /// <param name="element">Expression.</param>
    /// <param name="userState">State.</param>
    /// <returns>True if the clock constraint could be converted to a symbolic constraint.</returns>
    private bool TryComputeClockConstraintWithRegion(Comparison element, State userState)
    {
        var state = userState.CompiledState;
        var il = userState.Compilation.ILGen;
        var generateCode = userState.GenerateCode;

        // Only the region-based time representation compiles clock comparisons symbolically. In
        // every other mode the caller falls back to ordinary comparison code.
        if (state.Configuration.TimeType != ExplorationTimeType.Regions)
        {
            return false;
        }

        // Every bit of ContainsClockVariable must be set in the expression's class; comparisons
        // without clocks take the ordinary path.
        if ((element.ExpressionClass & ExpressionClasses.ContainsClockVariable) != ExpressionClasses.ContainsClockVariable)
        {
            return false;
        }

        // A comparison that contains a clock but does not parse as an atomic clock constraint is
        // reported as a user error, not passed to the fallback.
        var clockConstraint = AtomicClockConstraint.Parse(element, false) ??
            throw new ErrorException(string.Empty, "Invalid clock constraint.", element.Location);

        // With one clock, the constraint compares that clock against a bound; with two, it
        // compares their difference against the bound.
        if (clockConstraint.ClockTwo == null)
        {
            if (generateCode)
            {
                // Pushes the region obtained through the state-variable address callback, then the
                // clock's index from ClockVariables, then the bound.
                state.GenerateLoadRegion(il, userState.Compilation.PushStateVariableAddress!, true);
                il.Emit(OpCodes.Ldc_I4, state.ClockVariables[clockConstraint.ClockOne.Variable]);

                // The bound must end up as int. Rational and double go through
                // TimeConstraintCompiler's checked conversions, long through conv.ovf.i4, and int
                // stays as it is; anything else is a type error.
                var desiredIntType = Dispatch(clockConstraint.Value, userState)!;
                if (typeof(Rational).Equals(desiredIntType))
                {
                    TimeConstraintCompiler.GenerateCheckedRationalToInteger(il, null, null, true);
                }
                else if (typeof(double).Equals(desiredIntType))
                {
                    TimeConstraintCompiler.GenerateCheckedDoubleToInteger(il, null, true);
                }
                else if (typeof(long).Equals(desiredIntType))
                {
                    il.Emit(OpCodes.Conv_Ovf_I4);
                }
                else if (!typeof(int).Equals(desiredIntType))
                {
                    ErrorUnexpectedType(clockConstraint.Value);
                }

                // The operator's ToString text is appended to IsClock, so Region needs a public
                // method with exactly that name for each operator used.
                var methodName = "IsClock" + clockConstraint.Operator.ToString();

                il.Emit(OpCodes.Call, typeof(Region).GetMethod(methodName)!);
            }

            // Returns true even when nothing is emitted, so callers report bool without probing
            // the operands further.
            return true;
        }
        else
        {
            if (generateCode)
            {
                // Same sequence as the one-clock case, with both clock indices pushed before the
                // bound and a call to the IsClockDifference method named after the operator.
                state.GenerateLoadRegion(il, userState.Compilation.PushStateVariableAddress!, true);
                il.Emit(OpCodes.Ldc_I4, state.ClockVariables[clockConstraint.ClockOne.Variable]);
                il.Emit(OpCodes.Ldc_I4, state.ClockVariables[clockConstraint.ClockTwo.Variable]);

                var desiredIntType = Dispatch(clockConstraint.Value, userState)!;
                if (typeof(Rational).Equals(desiredIntType))
                {
                    TimeConstraintCompiler.GenerateCheckedRationalToInteger(il, null, null, true);
                }
                else if (typeof(double).Equals(desiredIntType))
                {
                    TimeConstraintCompiler.GenerateCheckedDoubleToInteger(il, null, true);
                }
                else if (typeof(long).Equals(desiredIntType))
                {
                    il.Emit(OpCodes.Conv_Ovf_I4);
                }
                else if (!typeof(int).Equals(desiredIntType))
                {
                    ErrorUnexpectedType(clockConstraint.Value);
                }

                var methodName = "IsClockDifference" + clockConstraint.Operator.ToString();

                il.Emit(OpCodes.Call, typeof(Region).GetMethod(methodName)!);
            }

            return true;
        }
    }

    /// <inheritdoc/>
    protected override Type Compute(Expression element, State userState)
    {
        // Fallback for expression kinds without a dedicated override. It reports the expression
        // and its location instead of emitting anything.
        throw new ErrorException(string.Empty, $"Unsupported expression type: {element}", element.Location);
    }

    /// <inheritdoc/>
    protected override Type Compute(Addition element, State userState)
    {
        var il = userState.Compilation.ILGen;
        var generateCode = userState.GenerateCode;

        // After PrepareBinaryOperator, both operands are on the stack in the common type.
        var overallType = PrepareBinaryOperator(element, userState);

        if (generateCode)
        {
            // Rational uses its addition operator method and double uses plain add. long and int
            // use add.ovf, which throws OverflowException at run time instead of wrapping, for
            // example for int.MaxValue + 1. Any other common type, such as bool, is a type error.
            if (typeof(Rational).Equals(overallType))
            {
                il.Emit(OpCodes.Call, typeof(Rational).GetMethod("op_Addition", BindingFlags.Public | BindingFlags.Static)!);
            }
            else if (typeof(double).Equals(overallType))
            {
                il.Emit(OpCodes.Add);
            }
            else if (typeof(long).Equals(overallType) || typeof(int).Equals(overallType))
            {
                il.Emit(OpCodes.Add_Ovf);
            }
            else
            {
                ErrorUnexpectedType(element);
            }
        }

        return overallType;
    }

    /// <inheritdoc/>
    protected override Type Compute(ArrayConstructor element, State userState)
    {
        var il = userState.Compilation.ILGen;
        var generateCode = userState.GenerateCode;

        // The runtime type for an array is a StateObjectWrapper whose generic argument is the CLR
        // array type; that array's element type drives newarr and stelem.
        var arrayWrapperType = userState.CompiledState.GetRuntimeType(element.Type!, false);

        if (generateCode)
        {
            var arrayType = arrayWrapperType.CompiledType.GetGenericArguments()[0];
            var elementType = arrayType.GetElementType()!;

            // The length expression must produce exactly int, and its value is left on the stack
            // for newarr.
            var lengthType = Dispatch(element.Length, userState)!;

            if (!typeof(int).Equals(lengthType))
            {
                ErrorUnexpectedType(element.Length);
            }

            il.Emit(OpCodes.Newarr, elementType);

            // The index local doubles as the storage of the constructor's bound variable.
            // Registering it in LocalVariables lets the element expression read the current index.
            var indexLocal = il.DeclareLocal(typeof(int));

            il.Emit(OpCodes.Ldc_I4_0);
            il.Emit(OpCodes.Stloc, indexLocal);

            // The local's slot is passed as a short. The finally block removes the binding even
            // when compiling the element expression throws, so the name is not visible to later
            // expressions.
            userState.Compilation.LocalVariables.Add(element.Variable.Variable, (short)indexLocal.LocalIndex);
            try
            {
                var loopStart = il.DefineLabel();
                var loopEnd = il.DefineLabel();

                // Loop head: it leaves when the array length equals the index, so a length of 0
                // produces an empty array without evaluating the element expression.
                il.MarkLabel(loopStart);

                il.Emit(OpCodes.Dup);
                il.Emit(OpCodes.Ldlen);

                il.Emit(OpCodes.Ldloc, indexLocal);
                il.Emit(OpCodes.Beq, loopEnd);

                // Pushes the array and the index for stelem, then the element value. For length 3,
                // the element code runs with index 0, 1 and 2.
                il.Emit(OpCodes.Dup);

                il.Emit(OpCodes.Ldloc, indexLocal);

                // The element code is emitted inside the loop body, so it is evaluated again for
                // each element.
                var elementTypeInner = Dispatch(element.Expression, userState)!;

                if (!LosslessCast(elementTypeInner, elementType, userState))
                {
                    ErrorUnexpectedType(element.Expression);
                }

                il.Emit(OpCodes.Stelem, elementType);

                il.Emit(OpCodes.Ldloc, indexLocal);
                il.Emit(OpCodes.Ldc_I4_1);
                il.Emit(OpCodes.Add_Ovf);
                il.Emit(OpCodes.Stloc, indexLocal);

                il.Emit(OpCodes.Br, loopStart);

                il.MarkLabel(loopEnd);
            }
            finally
            {
                userState.Compilation.LocalVariables.Remove(element.Variable.Variable);
            }

            // false is the wrapper constructor's bool argument, as in the other wrapper
            // constructions in this class.
            il.Emit(OpCodes.Ldc_I4_0);

            il.Emit(OpCodes.Newobj, arrayWrapperType.CompiledType.GetConstructor(new Type[] { arrayType, typeof(bool) })!);
        }

        // The wrapper type is returned whether or not code was emitted; the probe needs only
        // element.Type.
        return arrayWrapperType.CompiledType;
    }

    /// <inheritdoc/>
    protected override Type Compute(ArrayValue element, State userState)
    {
        var il = userState.Compilation.ILGen;
        var generateCode = userState.GenerateCode;

        var arrayWrapperType = userState.CompiledState.GetRuntimeType(element.Type!, false);

        if (generateCode)
        {
            var arrayType = arrayWrapperType.CompiledType.GetGenericArguments()[0];
            var elementType = arrayType.GetElementType()!;

            // A literal array's length is known at compile time, so the elements are stored by an
            // unrolled sequence of dup, index, value and stelem.
            il.Emit(OpCodes.Ldc_I4, element.Elements.Length);

            il.Emit(OpCodes.Newarr, elementType);

            for (int i = 0; i < element.Elements.Length; i++)
            {
                il.Emit(OpCodes.Dup);

                il.Emit(OpCodes.Ldc_I4, i);

                // Each element is converted to the declared element type. An int literal in a
                // double array, for example, gets conv.r8 or the checked helper before stelem.
                var elementTypeInner = Dispatch(element.Elements[i], userState)!;

                if (!LosslessCast(elementTypeInner, elementType, userState))
                {
                    ErrorUnexpectedType(element.Elements[i]);
                }

                il.Emit(OpCodes.Stelem, elementType);
            }

            il.Emit(OpCodes.Ldc_I4_0);

            il.Emit(OpCodes.Newobj, arrayWrapperType.CompiledType.GetConstructor(new Type[] { arrayType, typeof(bool) })!);
        }

        return arrayWrapperType.CompiledType;
    }

    /// <inheritdoc/>
    protected override Type Compute(BooleanAnd element, State userState)
    {
        var il = userState.Compilation.ILGen;
        var generateCode = userState.GenerateCode;

        // Labels are defined only when emitting; the default value is never used otherwise.
        var label_end = generateCode ? il.DefineLabel() : default;

        // Without emission the result is reported as bool without checking the operands' types.
        if (!generateCode)
        {
            return typeof(bool);
        }

        var leftType = Dispatch(element.Left, userState)!;

        if (!typeof(bool).Equals(leftType))
        {
            ErrorUnexpectedType(element.Left);
        }

        // Short-circuit: the left value is duplicated, and if it is false the copy stays as the
        // result at label_end. Otherwise it is popped and the right value becomes the result.
        il.Emit(OpCodes.Dup);
        il.Emit(OpCodes.Brfalse, label_end);
        il.Emit(OpCodes.Pop);

        var rightType = Dispatch(element.Right, userState)!;

        if (!typeof(bool).Equals(rightType))
        {
            ErrorUnexpectedType(element.Right);
        }

        il.MarkLabel(label_end);

        return typeof(bool);
    }

    /// <inheritdoc/>
    protected override Type Compute(BooleanNot element, State userState)
    {
        var il = userState.Compilation.ILGen;

        if (!userState.GenerateCode)
        {
            return typeof(bool);
        }

        var type = Dispatch(element.Expression, userState)!;

        if (!typeof(bool).Equals(type))
        {
            ErrorUnexpectedType(element.Expression);
        }
        // Comparing with 0 flips 1 to 0 and 0 to 1.
        il.Emit(OpCodes.Ldc_I4_0);
        il.Emit(OpCodes.Ceq);

        return typeof(bool);
    }

    /// <inheritdoc/>
    protected override Type Compute(BooleanOr element, State userState)
    {
        var il = userState.Compilation.ILGen;
        var generateCode = userState.GenerateCode;

        var label_end = generateCode ? il.DefineLabel() : default;

        if (!generateCode)
        {
            return typeof(bool);
        }

        var leftType = Dispatch(element.Left, userState)!;

        if (!typeof(bool).Equals(leftType))
        {
            ErrorUnexpectedType(element.Left);
        }

        // Mirror of BooleanAnd: a true left value jumps to the end and stays as the result, so the
        // right operand runs only when the left is false.
        il.Emit(OpCodes.Dup);
        il.Emit(OpCodes.Brtrue, label_end);
        il.Emit(OpCodes.Pop);

        var rightType = Dispatch(element.Right, userState)!;
        if (!typeof(bool).Equals(rightType))
        {
            ErrorUnexpectedType(element.Right);
        }

        il.MarkLabel(label_end);

        return typeof(bool);
    }

    /// <inheritdoc/>
    protected override Type Compute(BooleanValue element, State userState)
    {
        var il = userState.Compilation.ILGen;

        if (userState.GenerateCode)
        {
            // Booleans are pushed as the int32 values 1 and 0.
            if (element.Value)
            {
                il.Emit(OpCodes.Ldc_I4_1);
            }
            else
            {
                il.Emit(OpCodes.Ldc_I4_0);
            }
        }

        return typeof(bool);
    }

    /// <inheritdoc/>
    protected override Type Compute(ConstantValue element, State userState)
    {
        var il = userState.Compilation.ILGen;

        if (userState.GenerateCode)
        {
            // Only e and pi are handled; any other constant throws InvalidOperationException
            // during emission.
            if (element.Value == MathematicalConstant.E)
            {
                il.Emit(OpCodes.Ldc_R8, Math.E);
            }
            else if (element.Value == MathematicalConstant.Pi)
            {
                il.Emit(OpCodes.Ldc_R8, Math.PI);
            }
            else
            {
                throw new InvalidOperationException();
            }

            // In rational mode the double is turned into a Rational through its double
            // constructor, so the emitted value matches the type returned below.
            if (userState.Compilation.UseRationalNumbers)
            {
                il.Emit(OpCodes.Newobj, typeof(Rational).GetConstructor(new Type[] { typeof(double) })!);
            }
        }

        // The type depends only on UseRationalNumbers, so probes without emission agree with the
        // emitted code.
        return userState.Compilation.UseRationalNumbers ? typeof(Rational) : typeof(double);
    }

    /// <inheritdoc/>
    protected override Type Compute(Choice element, State userState)
    {
        var il = userState.Compilation.ILGen;
        var generateCode = userState.GenerateCode;

        var label_end = generateCode ? il.DefineLabel() : default;
        var label_else = generateCode ? il.DefineLabel() : default;

        // The condition must be bool; when emitting, brfalse consumes it and jumps to the
        // alternative.
        var conditionType = Dispatch(element.Condition, userState)!;

        if (!typeof(bool).Equals(conditionType))
        {
            ErrorUnexpectedType(element.Condition);
        }

        if (generateCode)
        {
            il.Emit(OpCodes.Brfalse, label_else);
        }

        // Consequence code is emitted in the true branch. The alternative is only probed here, so
        // both branch types are known before any conversion is chosen.
        var consequenceType = Dispatch(element.Consequence, userState)!;
        var alternativeType = Dispatch(element.Alternative, NoCodeGeneration(userState))!;

        // For example, condition ? 1 : 2.5 gives double, so the consequence's int is converted
        // inside its own branch before the jump to label_end.
        var desiredType = GetMostGeneralType(consequenceType, alternativeType);
        if (desiredType == null)
        {
            ErrorUnexpectedType(element);
        }

        if (!LosslessCast(consequenceType, desiredType!, userState))
        {
            throw new InvalidOperationException();
        }

        if (generateCode)
        {
            il.Emit(OpCodes.Br, label_end);
        }

        if (generateCode)
        {
            il.MarkLabel(label_else);
        }

        // The alternative is emitted after label_else with its own conversion, so both branches
        // leave one value of desiredType on the stack when they meet at label_end.
        _ = Dispatch(element.Alternative, userState);

        if (!LosslessCast(alternativeType, desiredType!, userState))
        {
            throw new InvalidOperationException();
        }

        if (generateCode)
        {
            il.MarkLabel(label_end);
        }

        return desiredType!;
    }

    /// <inheritdoc/>
    protected override Type Compute(ConstantReference element, State userState)
    {
        // A constant with no value is an open parameter, which this compiler rejects. The error
        // points at the constant's declaration when that has a location, otherwise at the
        // reference.
        if (element.Constant.Value == null)
        {
            throw new ErrorException(string.Empty, "Parameters are not supported.", element.Constant.Location ?? element.Location!);
        }
        else
        {
            // Otherwise the constant's value expression is compiled inline in place of the
            // reference.
            return Dispatch(element.Constant.Value, userState)!;
        }
    }

    /// <inheritdoc/>
    protected override Type Compute(Division element, State userState)
    {
        var il = userState.Compilation.ILGen;
        var generateCode = userState.GenerateCode;

        // Starting from Rational or double means division never yields an integer type. With
        // rationals off, 7 / 2 joins double, int and int into double, converts both operands and
        // divides to 3.5.
        var overallType = userState.Compilation.UseRationalNumbers ? typeof(Rational) : typeof(double);

        var leftType = Dispatch(element.Left, userState)!;
        var rightType = Dispatch(element.Right, NoCodeGeneration(userState))!;

        // The params overload already throws a type error when the join fails, so the null check
        // after it is a second guard.
        overallType = GetMostGeneralType(element, overallType, leftType, rightType);
        if (overallType == null)
        {
            ErrorUnexpectedType(element);
        }

        if (!LosslessCast(leftType, overallType!, userState))
        {
            throw new InvalidOperationException();
        }

        _ = Dispatch(element.Right, userState);

        if (!LosslessCast(rightType, overallType!, userState))
        {
            throw new InvalidOperationException();
        }

        if (generateCode)
        {
            if (typeof(Rational).Equals(overallType))
            {
                // The Rational division operator is looked up with explicit parameter types, which
                // selects the overload taking two Rationals.
                il.Emit(OpCodes.Call, typeof(Rational).GetMethod("op_Division", BindingFlags.Public | BindingFlags.Static, new Type[] { typeof(Rational), typeof(Rational) })!);
            }
            else if (typeof(double).Equals(overallType))
            {
                il.Emit(OpCodes.Div);
            }
            else
            {
                ErrorUnexpectedType(element);
            }
        }

        return overallType!;
    }

    /// <inheritdoc/>
    protected override Type Compute(EmptyOption element, State userState)
    {
        // Emits nothing. The marker type lets GetMostGeneralType and LosslessCast later turn it
        // into a default MutableNullable of the needed type.
        return typeof(EmptyOption);
    }

    /// <inheritdoc/>
    protected override Type Compute(Equal element, State userState)
    {
        // In region mode, clock constraints are compiled into a Region call before the ordinary
        // path is tried.
        if (TryComputeClockConstraintWithRegion(element, userState))
        {
            return typeof(bool);
        }

        var il = userState.Compilation.ILGen;
        var generateCode = userState.GenerateCode;

        // Without emission, comparisons report bool without probing the operand types.
        if (!userState.GenerateCode)
        {
            return typeof(bool);
        }

        // Both operands end on the stack in their common type, and ComputeEquals emits the
        // comparison for that type.
        var overallType = PrepareBinaryOperator(element, userState);

        ComputeEquals(element, overallType, userState);

        return typeof(bool);
    }
    
    /// <summary>
    /// Recursively generates code that computes equality of two arbitrary types on the evaluation stack (on a best-effort basis).
    /// </summary>
    /// <param name="originalElement">Original element whose code generates is generated.</param>
    /// <param name="overallType">Overall type on the evaluation stack (and the other two values are on top of it).</param>
    /// <param name="userState">User state.</param>
    private static void ComputeEquals(Expression originalElement, Type overallType, State userState)
    {
        var il = userState.Compilation.ILGen;

        // Primitive bool and numeric values compare with ceq, which pushes 1 when they are equal.
        if (typeof(bool).Equals(overallType) || typeof(double).Equals(overallType) || typeof(long).Equals(overallType) || typeof(int).Equals(overallType))
        {
            il.Emit(OpCodes.Ceq);
        }
        else if (typeof(Rational).Equals(overallType))
        {
            il.Emit(OpCodes.Call, typeof(Rational).GetMethod("op_Equality", BindingFlags.Public | BindingFlags.Static)!);
        }
        else if (overallType.IsArray && overallType.GetArrayRank() == 1)
        {
            throw new ErrorException(string.Empty, "Comparisons between arrays are not yet supported.", originalElement.Location);
        }
        else if (overallType.BaseType!.Equals(typeof(DatatypeBase)))
        {
            // A class whose direct base is DatatypeBase is compared through its own Equals
            // overload that takes that same type.
            il.Emit(OpCodes.Call, overallType.GetMethod(nameof(DatatypeBase.Equals), new Type[] { overallType })!);
        }
        else if (overallType.IsGenericType && overallType.GetGenericTypeDefinition() == typeof(MutableNullable<>))
        {
            // Option equality: the top value, the right operand, goes to local1 and the one below,
            // the left, to local2. Different HasValue flags give false and two empty options give
            // true. Two present values load both Values and recurse on the inner type, so two
            // MutableNullable<int> holding 3 end in ceq pushing 1.
            var label_end = il.DefineLabel();

            var local1 = il.DeclareLocal(overallType);
            il.Emit(OpCodes.Stloc, local1);

            var local2 = il.DeclareLocal(overallType);
            il.Emit(OpCodes.Stloc, local2);

            var label = il.DefineLabel();

            il.Emit(OpCodes.Ldloca, local2);
            il.Emit(OpCodes.Ldfld, overallType.GetField(nameof(MutableNullable<int>.HasValue))!);

            il.Emit(OpCodes.Ldloca, local1);
            il.Emit(OpCodes.Ldfld, overallType.GetField(nameof(MutableNullable<int>.HasValue))!);

            // beq_s jumps when both HasValue flags agree; otherwise false is pushed as the result.
            il.Emit(OpCodes.Beq_S, label);

            il.Emit(OpCodes.Ldc_I4_0);

            il.Emit(OpCodes.Br, label_end);

            il.MarkLabel(label);

            var label2 = il.DefineLabel();

            // Since the flags agree, testing the left flag alone shows whether both options are
            // empty.
            il.Emit(OpCodes.Ldloca, local2);
            il.Emit(OpCodes.Ldfld, overallType.GetField(nameof(MutableNullable<int>.HasValue))!);
            il.Emit(OpCodes.Brtrue, label2);

            il.Emit(OpCodes.Ldc_I4_1);

            il.Emit(OpCodes.Br, label_end);

            il.MarkLabel(label2);

            il.Emit(OpCodes.Ldloca, local2);
            il.Emit(OpCodes.Ldfld, overallType.GetField(nameof(MutableNullable<int>.Value))!);
            il.Emit(OpCodes.Ldloca, local1);
            il.Emit(OpCodes.Ldfld, overallType.GetField(nameof(MutableNullable<int>.Value))!);

            // The recursion emits the inner comparison, whose bool result reaches label_end like
            // the other two outcomes.
            ComputeEquals(originalElement, overallType.GetGenericArguments()[0], userState);

            il.MarkLabel(label_end);

            return;
        }
        else if (overallType.IsGenericType && overallType.GetGenericTypeDefinition() == typeof(StateObjectWrapper<>))
        {
            // Wrapper equality unwraps both operands into their Object fields, left then right,
            // and recurses on the wrapped type. A wrapped array reaches the array branch above and
            // reports that array comparisons are unsupported.
            var local1 = il.DeclareLocal(overallType);
            il.Emit(OpCodes.Stloc, local1);

            var local2 = il.DeclareLocal(overallType);
            il.Emit(OpCodes.Stloc, local2);

            il.Emit(OpCodes.Ldloca, local2);
            il.Emit(OpCodes.Ldfld, overallType.GetField(nameof(StateObjectWrapper<int>.Object))!);
            il.Emit(OpCodes.Ldloca, local1);
            il.Emit(OpCodes.Ldfld, overallType.GetField(nameof(StateObjectWrapper<int>.Object))!);

            ComputeEquals(originalElement, overallType.GetGenericArguments()[0], userState);
        }
        else
        {
            ErrorUnexpectedType(originalElement);
        }
    }

    /// <summary>
    /// Helper function to get the name of the C# API version of a mathematical function.
    /// </summary>
    /// <param name="fs">Function symbol.</param>
    /// <returns>Function name.</returns>
    private static string GetMathFunctionName(FunctionSymbol fs)
    {
        // Ceil is the one symbol whose Math method name differs by more than capitalisation.
        if (fs == FunctionSymbol.Ceil)
        {
            return nameof(Math.Ceiling);
        }
        else
        {
            // Upper-cases only the first character, so a symbol named sqrt would map to Sqrt; the
            // result is looked up on System.Math.
            return char.ToUpperInvariant(fs.Name[0]) + fs.Name[1..];
        }
    }

    /// <summary>
    /// Helper function to get the name of the C# API version of a mathematical function if rational numbers are used.
    /// </summary>
    /// <param name="fs">Function symbol.</param>
    /// <returns>Function name.</returns>
    private static string? GetRationalFunctionName(FunctionSymbol fs)
    {
        // Maps symbols to the names of Rational's static methods. Any other symbol yields null,
        // which the caller turns into an error in rational mode.
        if (fs == FunctionSymbol.Min)
        {
            return $"Min";
        }
        else if (fs == FunctionSymbol.Max)
        {
            return $"Max";
        }
        else if (fs == FunctionSymbol.Abs)
        {
            return $"Abs";
        }
        else if (fs == FunctionSymbol.Floor)
        {
            return $"Floor";
        }
        else if (fs == FunctionSymbol.Ceil)
        {
            return $"Ceil";
        }
        else if (fs == FunctionSymbol.Sign)
        {
            return $"Sign";
        }
        else if (fs == FunctionSymbol.Pow)
        {
            return $"Pow";
        }
        else
        {
            return null;
        }
    }

    /// <inheritdoc/>
    protected override Type Compute(FunctionCall element, State userState)
    {
        var state = userState.CompiledState;
        var il = userState.Compilation.ILGen;
        var generateCode = userState.GenerateCode;

        Type result;

        // Min, Max and Abs keep their argument type. With one parameter, the argument's type is
        // taken unchanged; with two, both types are joined and each argument is converted, as in
        // PrepareBinaryOperator.
        if (element.Function == FunctionSymbol.Min ||
            element.Function == FunctionSymbol.Max ||
            element.Function == FunctionSymbol.Abs)
        {
            // The parameter count comes from the function symbol's declaration, not from the
            // call's argument list.
            var paramCount = element.Function.Parameters.Length;

            if (paramCount == 1)
            {
                result = Dispatch(element.Parameters[0], userState)!;
            }
            else
            {
                var xType = Dispatch(element.Parameters[0], userState)!;
                var yType = Dispatch(element.Parameters[1], NoCodeGeneration(userState))!;

                result = GetMostGeneralType(xType, yType)!;

                if (result == null)
                {
                    ErrorUnexpectedType(element);
                }

                if (!LosslessCast(xType, result!, userState))
                {
                    throw new InvalidOperationException();
                }

                _ = Dispatch(element.Parameters[1], userState);

                if (!LosslessCast(yType, result!, userState))
                {
                    throw new InvalidOperationException();
                }

            }

            if (generateCode)
            {
                // The Math overload is chosen by repeating the result type once per parameter, so
                // Max on long looks up Math.Max(long, long).
                if (typeof(Rational).Equals(result))
                {
                    il.Emit(OpCodes.Call, typeof(Rational).GetMethod(GetRationalFunctionName(element.Function)!, BindingFlags.Public | BindingFlags.Static)!);
                }
                else if (typeof(double).Equals(result))
                {
                    il.Emit(OpCodes.Call, typeof(Math).GetMethod(GetMathFunctionName(element.Function), Enumerable.Repeat(typeof(double), paramCount).ToArray())!);
                }
                else if (typeof(long).Equals(result))
                {
                    il.Emit(OpCodes.Call, typeof(Math).GetMethod(GetMathFunctionName(element.Function), Enumerable.Repeat(typeof(long), paramCount).ToArray())!);
                }
                else if (typeof(int).Equals(result))
                {
                    il.Emit(OpCodes.Call, typeof(Math).GetMethod(GetMathFunctionName(element.Function), Enumerable.Repeat(result, paramCount).ToArray())!);
                }
                else
                {
                    ErrorUnexpectedType(element);
                }
            }
        }
        else if (
            element.Function == FunctionSymbol.Floor ||
            element.Function == FunctionSymbol.Ceil ||
            element.Function == FunctionSymbol.Sign)
        {
            // Floor, Ceil and Sign always produce int. Rational results of Floor and Ceil, and
            // every double result, are narrowed with conv.ovf.i4, which throws when the value does
            // not fit. For long arguments, Floor and Ceil only narrow, since the value is already
            // integral. int arguments pass through unchanged unless the function is Sign.
            var xType = Dispatch(element.Parameters[0], userState)!;

            result = typeof(int);

            if (generateCode)
            {
                if (typeof(Rational).Equals(xType))
                {
                    il.Emit(OpCodes.Call, typeof(Rational).GetMethod(GetRationalFunctionName(element.Function)!, BindingFlags.Public | BindingFlags.Static)!);
                    if (element.Function != FunctionSymbol.Sign)
                    {
                        il.Emit(OpCodes.Conv_Ovf_I4);
                    }
                }
                else if (typeof(double).Equals(xType))
                {
                    il.Emit(OpCodes.Call, typeof(Math).GetMethod(GetMathFunctionName(element.Function), new Type[] { typeof(double) })!);
                    il.Emit(OpCodes.Conv_Ovf_I4);
                }
                else if (typeof(long).Equals(xType) || typeof(int).Equals(xType))
                {
                    if (element.Function == FunctionSymbol.Sign)
                    {
                        il.Emit(OpCodes.Call, typeof(Math).GetMethod(nameof(Math.Sign), new Type[] { xType })!);
                    }
                    else if (typeof(long).Equals(xType))
                    {
                        il.Emit(OpCodes.Conv_Ovf_I4);
                    }
                }
                else
                {
                    ErrorUnexpectedType(element);
                }
            }
        }
        else if (
            element.Function == FunctionSymbol.Pow ||

            element.Function == FunctionSymbol.Exp ||
            element.Function == FunctionSymbol.Sqrt ||
            element.Function == FunctionSymbol.Log ||

            element.Function == FunctionSymbol.Sin ||
            element.Function == FunctionSymbol.Cos ||
            element.Function == FunctionSymbol.Tan ||

            element.Function == FunctionSymbol.Asin ||
            element.Function == FunctionSymbol.Acos ||
            element.Function == FunctionSymbol.Atan ||

            element.Function == FunctionSymbol.Sinh ||
            element.Function == FunctionSymbol.Cosh ||
            element.Function == FunctionSymbol.Tanh)
        {
            // Pow and the transcendental functions return Rational in rational mode and double
            // otherwise. Each argument is converted to that type, so an int argument to Sqrt gains
            // conv.r8 or the checked helper.
            result = userState.Compilation.UseRationalNumbers ? typeof(Rational) : typeof(double);
            var paramCount = element.Function.Parameters.Length;

            if (paramCount == 1)
            {
                var xType = Dispatch(element.Parameters[0], userState)!;

                if (!LosslessCast(xType, result!, userState))
                {
                    ErrorUnexpectedType(element.Parameters[0]);
                }
            }
            else
            {
                var xType = Dispatch(element.Parameters[0], userState)!;
                var yType = Dispatch(element.Parameters[1], NoCodeGeneration(userState))!;

                // With two arguments, the join also includes the base result type, so a Rational
                // argument lifts a double result to Rational.
                result = GetMostGeneralType(element, result!, xType, yType)!;

                if (!LosslessCast(xType, result!, userState))
                {
                    ErrorUnexpectedType(element.Parameters[0]);
                }

                _ = Dispatch(element.Parameters[1], userState);

                if (!LosslessCast(yType, result!, userState))
                {
                    ErrorUnexpectedType(element.Parameters[1]);
                }
            }

            if (generateCode)
            {
                if (typeof(Rational).Equals(result))
                {
                    // Among the functions in this branch only Pow has a Rational name, so the
                    // others are rejected in rational mode with an error naming the function.
                    var functionName = GetRationalFunctionName(element.Function);

                    if (functionName == null)
                    {
                        throw new ErrorException(string.Empty, $"Function {element.Function} is not supported with rational arithmetic.", element.Location);
                    }
                    il.Emit(OpCodes.Call, typeof(Rational).GetMethod(functionName, BindingFlags.Public | BindingFlags.Static)!);
                }
                else if (typeof(double).Equals(result))
                {
                    il.Emit(OpCodes.Call, typeof(Math).GetMethod(GetMathFunctionName(element.Function), Enumerable.Repeat(typeof(double), paramCount).ToArray())!);
                }
                else
                {
                    ErrorUnexpectedType(element);
                }
            }
        }
        else
        {
            // Any remaining symbol is treated as user defined; the cast throws
            // InvalidCastException if it is not.
            var functionSymbol = (UserDefinedFunctionSymbol)element.Function;

            // GetMethodInfo supplies the compiled method and its parameter types. The first two
            // parameter slots receive the state address and the random number generator address,
            // hence the offset of 2 below.
            var functionData = state.GetMethodInfo(functionSymbol);
            var functionTypes = functionData.Item2;

            if (generateCode)
            {
                userState.Compilation.PushStateVariableAddress!(userState.Compilation.ILGen);

                // When no generator address callback is set, null is passed in its place.
                if (userState.Compilation.PushRandomNumberGeneratorAddress != null)
                {
                    userState.Compilation.PushRandomNumberGeneratorAddress!(userState.Compilation.ILGen);
                }
                else
                {
                    il.Emit(OpCodes.Ldnull);
                }
            }

            for (int i = 0; i < functionSymbol.Parameters.Length; i++)
            {
                var desiredType = Dispatch(element.Parameters[i], userState)!;
                var actualType = functionTypes[i + 2];

                // Narrow parameter types are normalised to int because arguments arrive as int32
                // on the stack; a byte parameter thus takes an int argument with no conversion.
                if (IsInt32StackType(actualType))
                {
                    actualType = typeof(int);
                }

                // Each argument's code and conversion are emitted in parameter order, right after
                // the two addresses.
                if (!LosslessCast(desiredType, actualType, userState))
                {
                    ErrorUnexpectedType(element.Parameters[i]);
                }
            }

            if (generateCode)
            {
                il.Emit(OpCodes.Call, functionData.Item1);
            }

            // The call's type is the compiled method's return type, also when nothing is emitted.
            result = functionData.Item1.ReturnType;
        }

        return result;
    }

    /// <inheritdoc/>
    protected override Type Compute(GreaterThan element, State userState)
    {
        if (TryComputeClockConstraintWithRegion(element, userState))
        {
            return typeof(bool);
        }

        var il = userState.Compilation.ILGen;
        var generateCode = userState.GenerateCode;

        if (!userState.GenerateCode)
        {
            return typeof(bool);
        }

        var overallType = PrepareBinaryOperator(element, userState);

        // cgt pushes 1 when left > right; Rational uses its operator method instead.
        if (typeof(Rational).Equals(overallType))
        {
            il.Emit(OpCodes.Call, typeof(Rational).GetMethod("op_GreaterThan", BindingFlags.Public | BindingFlags.Static)!);
        }
        else if (typeof(double).Equals(overallType) || typeof(long).Equals(overallType) || typeof(int).Equals(overallType))
        {
            il.Emit(OpCodes.Cgt);
        }
        else
        {
            ErrorUnexpectedType(element);
        }

        return typeof(bool);
    }

    /// <inheritdoc/>
    protected override Type Compute(GreaterThanOrEqual element, State userState)
    {
        if (TryComputeClockConstraintWithRegion(element, userState))
        {
            return typeof(bool);
        }

        var il = userState.Compilation.ILGen;
        var generateCode = userState.GenerateCode;

        if (!userState.GenerateCode)
        {
            return typeof(bool);
        }

        var overallType = PrepareBinaryOperator(element, userState);

        if (typeof(Rational).Equals(overallType))
        {
            il.Emit(OpCodes.Call, typeof(Rational).GetMethod("op_GreaterThanOrEqual", BindingFlags.Public | BindingFlags.Static)!);
        }
        else if (typeof(double).Equals(overallType) || typeof(long).Equals(overallType) || typeof(int).Equals(overallType))
        {
            // Computes !(left < right) as clt followed by a comparison with 0. For 3 >= 3, clt
            // gives 0, then ceq with 0 gives 1.
            il.Emit(OpCodes.Clt);
            il.Emit(OpCodes.Ldc_I4_0);
            il.Emit(OpCodes.Ceq);
        }
        else
        {
            ErrorUnexpectedType(element);
        }

        return typeof(bool);
    }

    /// <inheritdoc/>
    protected override Type Compute(IntegerCast element, State userState)
    {
        var il = userState.Compilation.ILGen;
        var generateCode = userState.GenerateCode;

        var type = Dispatch(element.Expression, userState)!;

        if (generateCode)
        {
            if (typeof(Rational).Equals(type))
            {
                // Rational has several op_Explicit overloads; the one returning int is picked by
                // its return type.
                il.Emit(OpCodes.Call, typeof(Rational).GetMethods(BindingFlags.Public | BindingFlags.Static).Where(m => m.Name == "op_Explicit" && typeof(int).Equals(m.ReturnType)).First()!);
            }
            else if (typeof(double).Equals(type))
            {
                // conv.ovf.i4 truncates a double toward zero, so 2.7 becomes 2 and −2.7 becomes
                // −2. It throws OverflowException when the value is out of int range or NaN.
                il.Emit(OpCodes.Conv_Ovf_I4);
            }
            else if (typeof(long).Equals(type))
            {
                il.Emit(OpCodes.Conv_Ovf_I4);
            }
            else if (!typeof(int).Equals(type))
            {
                ErrorUnexpectedType(element);
            }
        }

        // Always int. In the no-emission case the operand is probed, but its type is not checked.
        return typeof(int);
    }

    /// <inheritdoc/>
    protected override Type Compute(LessThan element, State userState)
    {
        if (TryComputeClockConstraintWithRegion(element, userState))
        {
            return typeof(bool);
        }

        var il = userState.Compilation.ILGen;
        var generateCode = userState.GenerateCode;

        if (!userState.GenerateCode)
        {
            return typeof(bool);
        }

        var overallType = PrepareBinaryOperator(element, userState);

        if (typeof(Rational).Equals(overallType))
        {
            il.Emit(OpCodes.Call, typeof(Rational).GetMethod("op_LessThan", BindingFlags.Public | BindingFlags.Static)!);
        }
        else if (typeof(double).Equals(overallType) || typeof(long).Equals(overallType) || typeof(int).Equals(overallType))
        {
            il.Emit(OpCodes.Clt);
        }
        else
        {
            ErrorUnexpectedType(element);
        }

        return typeof(bool);
    }

    /// <inheritdoc/>
    protected override Type Compute(LessThanOrEqual element, State userState)
    {
        if (TryComputeClockConstraintWithRegion(element, userState))
        {
            return typeof(bool);
        }

        var il = userState.Compilation.ILGen;
        var generateCode = userState.GenerateCode;

        if (!userState.GenerateCode)
        {
            return typeof(bool);
        }

        var overallType = PrepareBinaryOperator(element, userState);

        if (typeof(Rational).Equals(overallType))
        {
            il.Emit(OpCodes.Call, typeof(Rational).GetMethod("op_LessThanOrEqual", BindingFlags.Public | BindingFlags.Static)!);
        }
        else if (typeof(double).Equals(overallType) || typeof(long).Equals(overallType) || typeof(int).Equals(overallType))
        {
            // Computes !(left > right): for 2 <= 5, cgt gives 0, then ceq with 0 gives 1.
            il.Emit(OpCodes.Cgt);
            il.Emit(OpCodes.Ldc_I4_0);
            il.Emit(OpCodes.Ceq);
        }
        else
        {
            ErrorUnexpectedType(element);
        }

        return typeof(bool);
    }

    /// <inheritdoc/>
    protected override Type Compute(LValue element, State userState)
    {
        // Loading is delegated to CompiledState.GenerateLoad, which receives the GenerateCode flag
        // and reports the stored CLR type; that type may be narrower than int.
        var prevType = userState.CompiledState.GenerateLoad(element, userState.Compilation, userState.Compilation, userState.GenerateCode);

        // A short or byte variable is reported as int, matching its int32 form on the stack, so
        // later joins and casts treat it as int.
        if (IsInt32StackType(prevType))
        {
            prevType = typeof(int);
        }

        return prevType;
    }

    /// <inheritdoc/>
    protected override Type Compute(Modulo element, State userState)
    {
        var il = userState.Compilation.ILGen;
        var generateCode = userState.GenerateCode;

        var overallType = PrepareBinaryOperator(element, userState);

        if (generateCode)
        {
            // Modulo works on long or int only, calling Modulo.Calculate for that width; a
            // fractional common type is a type error.
            if (typeof(long).Equals(overallType))
            {
                il.Emit(OpCodes.Call, typeof(Modulo).GetMethod(nameof(Modulo.Calculate), BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(long), typeof(long) }, null)!);
            }
            else if (typeof(int).Equals(overallType))
            {
                il.Emit(OpCodes.Call, typeof(Modulo).GetMethod(nameof(Modulo.Calculate), BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(int), typeof(int) }, null)!);
            }
            else
            {
                ErrorUnexpectedType(element);
            }
        }

        return overallType;
    }

    /// <inheritdoc/>
    protected override Type Compute(Multiplication element, State userState)
    {
        var il = userState.Compilation.ILGen;
        var generateCode = userState.GenerateCode;

        var overallType = PrepareBinaryOperator(element, userState);

        if (generateCode)
        {
            // mul.ovf on long and int throws OverflowException on overflow; double uses plain mul
            // and Rational its operator method.
            if (typeof(Rational).Equals(overallType))
            {
                il.Emit(OpCodes.Call, typeof(Rational).GetMethod("op_Multiply", BindingFlags.Public | BindingFlags.Static)!);
            }
            else if (typeof(double).Equals(overallType))
            {
                il.Emit(OpCodes.Mul);
            }
            else if (typeof(long).Equals(overallType) || typeof(int).Equals(overallType))
            {
                il.Emit(OpCodes.Mul_Ovf);
            }
            else
            {
                ErrorUnexpectedType(element);
            }
        }

        return overallType;
    }

    /// <inheritdoc/>
    protected override Type Compute(NamedExpression element, State userState)
    {
        // A named expression compiles to its inner expression; the name adds no code.
        return Dispatch(element.Expression, userState)!;
    }

    /// <inheritdoc/>
    protected override Type Compute(NotEqual element, State userState)
    {
        if (TryComputeClockConstraintWithRegion(element, userState))
        {
            return typeof(bool);
        }

        var il = userState.Compilation.ILGen;
        var generateCode = userState.GenerateCode;

        if (!userState.GenerateCode)
        {
            return typeof(bool);
        }

        var overallType = PrepareBinaryOperator(element, userState);

        // Primitive types negate the result of ceq, Rational uses op_Inequality, and options reuse
        // ComputeEquals and negate its result. Datatype and wrapper types are type errors here.
        if (typeof(bool).Equals(overallType) || typeof(double).Equals(overallType) || typeof(long).Equals(overallType) || typeof(int).Equals(overallType))
        {
            il.Emit(OpCodes.Ceq);
            il.Emit(OpCodes.Ldc_I4_0);
            il.Emit(OpCodes.Ceq);
        }
        else if (typeof(Rational).Equals(overallType))
        {
            il.Emit(OpCodes.Call, typeof(Rational).GetMethod("op_Inequality", BindingFlags.Public | BindingFlags.Static)!);
        }
        else if (overallType.IsGenericType && overallType.GetGenericTypeDefinition() == typeof(MutableNullable<>))
        {
            ComputeEquals(element, overallType, userState);

            il.Emit(OpCodes.Ldc_I4_0);
            il.Emit(OpCodes.Ceq);
        }
        else
        {
            ErrorUnexpectedType(element);
        }

        return typeof(bool);
    }

    /// <inheritdoc/>
    protected override Type Compute(NumericValue element, State userState)
    {
        var il = userState.Compilation.ILGen;
        var generateCode = userState.GenerateCode;

        // Integers get the narrower of int and long. Numerators strictly between int.MinValue and
        // int.MaxValue use ldc.i4, while the two bounds themselves and anything beyond use ldc.i8,
        // so 2147483647 becomes a long.
        if (element.Value.IsInteger)
        {
            if (element.Value.Numerator >= int.MaxValue || element.Value.Numerator <= int.MinValue)
            {
                if (generateCode)
                {
                    il.Emit(OpCodes.Ldc_I8, element.Value.Numerator);
                }

                return typeof(long);
            }
            else
            {
                if (generateCode)
                {
                    il.Emit(OpCodes.Ldc_I4, (int)element.Value.Numerator);
                }

                return typeof(int);
            }
        }

        // Non-integers become a Rational built from the numerator, the denominator and a true flag
        // in rational mode, and a double otherwise. For example, 3/4 pushes 3 and 4, or pushes
        // 0.75.
        if (userState.Compilation.UseRationalNumbers)
        {
            if (generateCode)
            {
                il.Emit(OpCodes.Ldc_I8, element.Value.Numerator);
                il.Emit(OpCodes.Ldc_I8, element.Value.Denominator);
                il.Emit(OpCodes.Ldc_I4_1);
                il.Emit(OpCodes.Newobj, typeof(Rational).GetConstructor(new Type[] { typeof(long), typeof(long), typeof(bool) })!);
            }

            return typeof(Rational);
        }
        else
        {
            if (generateCode)
            {
                il.Emit(OpCodes.Ldc_R8, (double)element.Value);
            }

            return typeof(double);
        }
    }

    /// <inheritdoc/>
    protected override Type Compute(OptionValue element, State userState)
    {
        var il = userState.Compilation.ILGen;
        var generateCode = userState.GenerateCode;

        // The inner value is emitted first and then wrapped by the MutableNullable constructor
        // taking the inner type, so an int expression yields MutableNullable<int>.
        var innerType = Dispatch(element.Expression, userState)!;
        var outerType = typeof(MutableNullable<>).MakeGenericType(innerType);

        if (generateCode)
        {
            il.Emit(OpCodes.Newobj, outerType.GetConstructor(new Type[] { innerType })!);
        }

        return outerType;
    }

    /// <inheritdoc/>
    protected override Type Compute(SamplingExpression element, State userState)
    {
        var state = userState.CompiledState;
        var il = userState.Compilation.ILGen;
        var generateCode = userState.GenerateCode;

        // Sampling is rejected when the configuration's sampling type is None.
        if (state.Configuration.SamplingType == ExplorationSamplingType.None)
        {
            throw new ErrorException(string.Empty, "Sampling expressions are not supported in this configuration.", element.Location);
        }

        // Distributions whose type is assignable to IntegerType yield int, others double.
        // Non-integer distributions are not implemented in rational mode.
        bool integerDistribution = IntegerType.Instance.IsAssignableFrom(element.Distribution.Type);

        if (!integerDistribution && userState.Compilation.UseRationalNumbers)
        {
            throw new NotImplementedException();
        }
        else
        {
            if (!generateCode)
            {
                if (!integerDistribution)
                {
                    return typeof(double);
                }
                else
                {
                    return typeof(int);
                }
            }
            else
            {
                // The generator's address is the first argument of the evaluator method, followed
                // by the distribution parameters in declaration order.
                userState.Compilation.PushRandomNumberGeneratorAddress!(userState.Compilation.ILGen);

                for (int p = 0; p < element.Parameters.Length; p++)
                {
                    var paramType = Dispatch(element.Parameters[p], userState)!;
                    var desiredParamType = state.GetRuntimeType(element.Distribution.Parameters[p].Type, false).CompiledType!;

                    // Each parameter is converted to the runtime type of the distribution's
                    // declared parameter. int widens with conv.i8 or conv.r8, long narrows with
                    // conv.ovf.i4 or converts with conv.r8, and Rational goes to double through
                    // Value. Any other mismatch is a type error.
                    if (paramType != desiredParamType)
                    {
                        if (typeof(int).Equals(paramType) && typeof(long).Equals(desiredParamType))
                        {
                            il.Emit(OpCodes.Conv_I8);
                        }
                        else if (typeof(int).Equals(paramType) && typeof(double).Equals(desiredParamType))
                        {
                            il.Emit(OpCodes.Conv_R8);
                        }
                        else if (typeof(long).Equals(paramType) && typeof(int).Equals(desiredParamType))
                        {
                            il.Emit(OpCodes.Conv_Ovf_I4);
                        }
                        else if (typeof(long).Equals(paramType) && typeof(double).Equals(desiredParamType))
                        {
                            il.Emit(OpCodes.Conv_R8);
                        }
                        else if (typeof(Rational).Equals(paramType) && typeof(double).Equals(desiredParamType))
                        {
                            il.Emit(OpCodes.Call, typeof(Rational).GetProperty(nameof(Rational.Value))!.GetGetMethod()!);
                        }
                        else
                        {
                            ErrorUnexpectedType(element.Parameters[p]);
                        }
                    }
                }

                // The evaluator is found by name, Evaluate followed by the distribution's name. A
                // distribution without such a public static method is reported as unsupported.
                var evaluationMethod = typeof(SamplingExpressionEvaluator).GetMethod("Evaluate" + element.Distribution.Name, BindingFlags.Public | BindingFlags.Static) ??
                    throw new ErrorException(string.Empty, "Unsupported probability distribution.", element.Location);

                il.Emit(OpCodes.Call, evaluationMethod!);

                if (!integerDistribution)
                {
                    return typeof(double);
                }
                else
                {
                    return typeof(int);
                }
            }
        }
    }

    /// <inheritdoc/>
    protected override Type Compute(DatatypeValue element, State userState)
    {
        var il = userState.Compilation.ILGen;
        var generateCode = userState.GenerateCode;

        // The runtime type is a wrapper whose generic argument is the datatype's class, which is
        // created with its parameterless constructor.
        var outerType = userState.CompiledState.GetRuntimeType(element.Datatype, false).CompiledType;

        if (generateCode)
        {
            var cd = userState.CompiledState.GetCompiledDatatype(element.Datatype);

            var innerType = outerType.GetGenericArguments()[0];

            il.Emit(OpCodes.Newobj, innerType.GetConstructor(Type.EmptyTypes)!);

            // Members are set in the datatype's declaration order. dup keeps the instance on the
            // stack for the next member while stfld consumes the copy.
            foreach (var member in element.Datatype.Members)
            {
                il.Emit(OpCodes.Dup);

                // A member missing from the literal falls back to its type's default initial value
                // expression, which is compiled like any other value.
                var index = Array.FindIndex(element.MemberValues, mv => mv.Member == member.Name);

                var value = index < 0 ? member.Type.GetDefaultInitialValue(member.Location) : element.MemberValues[index].Value;

                var memberType = Dispatch(value, userState)!;

                var fieldInfo = cd.FieldInfos[member.Name];

                // The value is converted to the field's CLR type, so an int given for a long field
                // gets conv.ovf.i8 before stfld.
                if (!LosslessCast(memberType, fieldInfo.FieldType, userState))
                {
                    ErrorUnexpectedType(value);
                }

                il.Emit(OpCodes.Stfld, fieldInfo);
            }

            // The filled instance is wrapped, with false as the wrapper constructor's bool
            // argument.
            il.Emit(OpCodes.Ldc_I4_0);

            il.Emit(OpCodes.Newobj, outerType.GetConstructor(new Type[] { innerType, typeof(bool) })!);
        }

        return outerType;
    }

    /// <inheritdoc/>
    protected override Type Compute(Subtraction element, State userState)
    {
        var il = userState.Compilation.ILGen;
        var generateCode = userState.GenerateCode;

        var overallType = PrepareBinaryOperator(element, userState);

        if (generateCode)
        {
            if (typeof(Rational).Equals(overallType))
            {
                il.Emit(OpCodes.Call, typeof(Rational).GetMethod("op_Subtraction", BindingFlags.Public | BindingFlags.Static)!);
            }
            else if (typeof(double).Equals(overallType))
            {
                // sub.ovf on long and int throws OverflowException on overflow; double uses plain
                // sub.
                il.Emit(OpCodes.Sub);
            }
            else if (typeof(long).Equals(overallType) || typeof(int).Equals(overallType))
            {
                il.Emit(OpCodes.Sub_Ovf);
            }
            else
            {
                ErrorUnexpectedType(element);
            }
        }

        return overallType;
    }

    /// <inheritdoc/>
    protected override Type Compute(UnaryMinus element, State userState)
    {
        var il = userState.Compilation.ILGen;
        var generateCode = userState.GenerateCode;

        // The operand is probed first because the zero to subtract from must be pushed before the
        // operand's code.
        var type = Dispatch(element.Expression, NoCodeGeneration(userState))!;

        if (generateCode)
        {
            // Rational negates after the operand through op_UnaryNegation. The other types compute
            // 0 − x, with sub.ovf for long and int, so negating int.MinValue throws
            // OverflowException. For −(5), the code pushes 0 and 5 and subtracts to −5.
            if (typeof(Rational).Equals(type))
            {
                _ = Dispatch(element.Expression, userState);
                il.Emit(OpCodes.Call, typeof(Rational).GetMethod("op_UnaryNegation", BindingFlags.Public | BindingFlags.Static)!);
            }
            else if (typeof(double).Equals(type))
            {
                il.Emit(OpCodes.Ldc_R8, 0.0d);
                _ = Dispatch(element.Expression, userState);
                il.Emit(OpCodes.Sub);
            }
            else if (typeof(long).Equals(type))
            {
                il.Emit(OpCodes.Ldc_I8, 0L);
                _ = Dispatch(element.Expression, userState);
                il.Emit(OpCodes.Sub_Ovf);
            }
            else if (typeof(int).Equals(type))
            {
                il.Emit(OpCodes.Ldc_I4_0);
                _ = Dispatch(element.Expression, userState);
                il.Emit(OpCodes.Sub_Ovf);
            }
            else
            {
                // Without emission the probed type is returned without checking that it is
                // numeric.
                ErrorUnexpectedType(element);
            }
        }

        return type;
    }

    /// <summary>
    /// Writes out an "unexpected type" exception.
    /// </summary>
    /// <param name="element">Element to write out.</param>
    [DoesNotReturn]
    internal static void ErrorUnexpectedType(Expression element)
    {
        // DoesNotReturn lets callers skip null handling after a failed check; the error carries
        // only the element's location.
        throw new ErrorException(string.Empty, "Type error.", element.Location);
    }

    /// <summary>
    /// State of a compiler. Contains the compiled state, and code generation settings that apply to the whole compilation.
    /// </summary>
    internal class State
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="State"/> class.
        /// </summary>
        /// <param name="compiledState">Compiled state of the automaton.</param>
        /// <param name="compilationState">Compilation state.</param>
        /// <param name="generateCode"><see langword="true"/> to generate IL code; otherwise, <see langword="false"/>.</param>
        public State(CompiledState compiledState, CompilationState compilationState, bool generateCode)
        {
            // The fields are readonly, so turning emission off means building a new State, as
            // NoCodeGeneration does.
            CompiledState = compiledState;
            Compilation = compilationState;
            GenerateCode = generateCode;
        }

        /// <summary>
        /// Compiled state.
        /// </summary>
        public readonly CompiledState CompiledState;

        /// <summary>
        /// Compilation state.
        /// </summary>
        public readonly CompilationState Compilation;

        /// <summary>
        /// <see langword="true"/> to generate IL code; otherwise <see langword="false"/>.
        /// </summary>
        public readonly bool GenerateCode;
    }

    /// <summary>
    /// Expression compiler singleton.
    /// </summary>
    internal static readonly ExpressionCompiler Instance = new();
}
