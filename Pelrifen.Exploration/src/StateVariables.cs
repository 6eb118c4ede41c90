/*
 * Describes the variables that make up an explored state: each has an index, a name, a type
 * carrying a bit width, an observability flag and, for location variables, the names of its
 * locations. Each descriptor and type can emit IL that rebuilds an equal object. It pushes the
 * constructor arguments in parameter order and then calls Newobj, so emitted code can recreate
 * these descriptors.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using System.Reflection;
using System.Reflection.Emit;

namespace Pelrifen.Exploration;

public class StateVariableInfo
{
    public int Index { get; }

    public string Name { get; }

    public StateVariableType Type { get; }

    public bool IsObservable { get; }

    /// <summary>
    /// The attribute tells the compiler that LocationNames is non-null when this returns true. That
    /// lets EmitConstructorIL read it without null checks.
    /// </summary>
    [MemberNotNullWhen(true, nameof(LocationNames))]
    public bool IsLocationVariable => LocationNames != null;

    public string[]? LocationNames { get; }

    public StateVariableInfo(int index, string name, StateVariableType type, bool isObservable,
        string[]? locationNames = null)
    {
        Index = index;
        Name = name;
        Type = type;
        IsObservable = isObservable;
        LocationNames = locationNames;
    }

    /// <summary>
    /// Leaves a new StateVariableInfo on the evaluation stack. The pushes must follow the
    /// constructor's parameter order: index, name, type, observability, location names.
    /// </summary>
    public void EmitConstructorIL(ILGenerator ilgen)
    {
        ilgen.Emit(OpCodes.Ldc_I4, Index);
        ilgen.Emit(OpCodes.Ldstr, Name);

        if(Type == null)
            ilgen.Emit(OpCodes.Ldnull);
        else
            Type.EmitConstructorIL(ilgen);

        ilgen.Emit(IsObservable ? OpCodes.Ldc_I4_1 : OpCodes.Ldc_I4_0);

        if(IsLocationVariable)
        {
            ilgen.Emit(OpCodes.Ldc_I4, LocationNames.Length);
            ilgen.Emit(OpCodes.Newarr, typeof(string));

            // Dup keeps the array reference on the stack because Stelem consumes the array, index
            // and value. After the loop the array remains as the last constructor argument.
            for(var i = 0; i < LocationNames.Length; i++)
            {
                ilgen.Emit(OpCodes.Dup);
                ilgen.Emit(OpCodes.Ldc_I4, i);
                ilgen.Emit(OpCodes.Ldstr, LocationNames[i]);
                ilgen.Emit(OpCodes.Stelem, typeof(string));
            }
        }
        else
            ilgen.Emit(OpCodes.Ldnull);

        ilgen.Emit(OpCodes.Newobj, typeof(StateVariableInfo).GetConstructor(new[] { typeof(int), typeof(string), typeof(StateVariableType), typeof(bool), typeof(string[]) })!);
    }
}

/// <summary>
/// Base of the variable types. Bits is the storage width and must be positive, otherwise the
/// constructor throws ArgumentOutOfRangeException.
/// </summary>
public abstract class StateVariableType
{
    public static readonly StateVariableType Boolean = new BooleanStateVariableType(1);
    public static readonly StateVariableType Boolean8 = new BooleanStateVariableType(8);

    public int Bits { get; }

    protected StateVariableType(int bits)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(bits);
        Bits = bits;
    }

    public abstract void EmitConstructorIL(ILGenerator ilgen);
}

public class BooleanStateVariableType : StateVariableType
{
    public BooleanStateVariableType(int bits = 1)
        : base(bits)
    {
    }

    public override void EmitConstructorIL(ILGenerator ilgen)
    {
        ilgen.Emit(OpCodes.Ldc_I4, Bits);
        ilgen.Emit(OpCodes.Newobj, typeof(BooleanStateVariableType).GetConstructor(new[] { typeof(int) })!);
    }

    public override string ToString()
    {
        return $"bool";
    }
}

public class IntegerStateVariableType : StateVariableType
{
    public IntegerStateVariableType(int bits)
        : base(bits)
    {
    }

    public override void EmitConstructorIL(ILGenerator ilgen)
    {
        ilgen.Emit(OpCodes.Ldc_I4, Bits);
        ilgen.Emit(OpCodes.Newobj, typeof(IntegerStateVariableType).GetConstructor(new[] { typeof(int) })!);
    }

    public override string ToString()
    {
        return $"int";
    }
}

public class BoundedIntegerStateVariableType : StateVariableType
{
    public long LowerBound { get; }

    public long UpperBound { get; }

    /// <summary>
    /// With bits = 0 the width comes from the size of the range: bounds 0..5 give 6 values, Log2(6)
    /// = 2, plus one gives 3 bits. The base constructor computes the width before the bounds are
    /// compared.
    /// </summary>
    public BoundedIntegerStateVariableType(long lowerBound, long upperBound, int bits = 0)
        : base(bits == 0 ? BitOperations.Log2((ulong)(upperBound - lowerBound + 1)) + 1 : bits)
    {
        if(lowerBound > upperBound)
            throw new ArgumentException($"{nameof(lowerBound)} must not be larger than {nameof(upperBound)}.");

        LowerBound = lowerBound;
        UpperBound = upperBound;
    }

    public override void EmitConstructorIL(ILGenerator ilgen)
    {
        // Ldc_I8 pushes the 64-bit bounds to match the long parameters.
        ilgen.Emit(OpCodes.Ldc_I8, LowerBound);
        ilgen.Emit(OpCodes.Ldc_I8, UpperBound);
        ilgen.Emit(OpCodes.Ldc_I4, Bits);
        ilgen.Emit(OpCodes.Newobj, typeof(BoundedIntegerStateVariableType).GetConstructor(new[] { typeof(long), typeof(long), typeof(int) })!);
    }

    public override string ToString()
    {
        // Invariant formatting keeps bounds such as -5 free of culture-specific signs or digits.
        return FormattableString.Invariant($"int({LowerBound}..{UpperBound})");
    }
}
