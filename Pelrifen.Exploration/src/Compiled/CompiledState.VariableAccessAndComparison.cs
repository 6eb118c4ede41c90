/*
 * Emits, through Reflection.Emit, the members of a generated state type that let general code
 * reach its fields by a numeric index: typed getters and setters, derivative evaluation, packing
 * into a bit array and field comparison. Each indexed method loads its int index argument and
 * hands it to CompilerHelper.CreateJumpTable, which emits one branch per entry of
 * stateFieldInfos.Keys. The matching or type checks run while the IL is generated, so an index
 * whose variable has the wrong type gets a branch that only throws. A key pairs an automaton
 * (Item1) with a variable (Item2), and a null variable stands for that automaton's current
 * location. The CompareTo/StateEquals helpers pick comparison code by field type and can limit it
 * to selected projection indices.
 */
using MathNet.Numerics.LinearAlgebra;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Reflection.Emit;
using Pelrifen.Automaton;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Exploration.Compiled
{
  public sealed partial class CompiledState
  {
    /// <summary>
    /// Defines seven indexed accessors: GetVariableValue, three typed getters and three
    /// SetVariableValue overloads taking a bool, an int or a double. In every one, argument 0 is
    /// the state instance, argument 1 is the index into variables and, for setters, argument 2 is
    /// the new value.
    /// </summary>
    private void CreateGetAndSetVariableValues(TypeBuilder tb)
    {
      // Branch i of every jump table below serves variables[i], so an index means the same
      // variable in all seven methods.
      var variables = this.stateFieldInfos.Keys;

      // Get the variable value. Different loads and cast from the identified automaton
      MethodBuilder mb = tb.DefineMethod("GetVariableValue", MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual | MethodAttributes.FamANDAssem, typeof(object), new[] { typeof(int) });
      var ilgen = mb.GetILGenerator();
      // The index is pushed before the jump table is built so the emitted dispatch can branch on
      // it.
      ilgen.Emit(OpCodes.Ldarg_1);
      CompilerHelper.CreateJumpTable(ilgen, variables.Count, (i) =>
      {
        var variable = variables[i].Item2;
        Type variableType;
        // The region is loaded by its own routine and yields a Region value rather than a state
        // variable's field.
        if (ReferenceEquals(variable, RegionVariable))
        {
          GenerateLoadRegion(ilgen, ilg => ilg.Emit(OpCodes.Ldarg_0), false);
          variableType = typeof(Region);
        }
        else
        {
          variableType = GenerateStateOrTransientVariableLoad(variable, ilgen, variables[i].Item1, ilg => ilg.Emit(OpCodes.Ldarg_0), true, false, false);
        }
        // Boxing lets bool, int, double and struct values, including Region, all come back through
        // the single object return type.
        if (variableType.IsValueType)
        {
          ilgen.Emit(OpCodes.Box, variableType);
        }
        ilgen.Emit(OpCodes.Ret);
      }, null);

      // Get the variable value as a boolean
      mb = tb.DefineMethod("GetBooleanVariableValue", MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual | MethodAttributes.FamANDAssem, typeof(bool), new[] { typeof(int) });
      ilgen = mb.GetILGenerator();
      ilgen.Emit(OpCodes.Ldarg_1);
      CompilerHelper.CreateJumpTable(ilgen, variables.Count, (i) =>
      {
        var variable = variables[i].Item2;
        // The check runs at generation time: location entries (null), the region and non-boolean
        // variables get a branch that only throws InvalidCastException when called.
        if (variable == null || ReferenceEquals(variable, RegionVariable) || !BooleanType.Instance.IsAssignableFrom(variable.Type))
        {
          ilgen.ThrowException(typeof(InvalidCastException));
        }
        else
        {
          GenerateStateOrTransientVariableLoad(variable, ilgen, variables[i].Item1, ilg => ilg.Emit(OpCodes.Ldarg_0), true, false, false);
          ilgen.Emit(OpCodes.Ret);
        }
      }, null);

      // Get the variable value as an integer
      mb = tb.DefineMethod("GetIntegerVariableValue", MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual | MethodAttributes.FamANDAssem, typeof(int), new[] { typeof(int) });
      ilgen = mb.GetILGenerator();
      ilgen.Emit(OpCodes.Ldarg_1);
      CompilerHelper.CreateJumpTable(ilgen, variables.Count, (i) =>
      {
        var variable = variables[i].Item2;
        // Booleans, integers and location entries (null passes because of the null test) are all
        // accepted; only the region and variables of other types throw InvalidCastException.
        if (ReferenceEquals(variable, RegionVariable) || (variable != null && !BooleanType.Instance.IsAssignableFrom(variables[i].Item2.Type) && !IntegerType.Instance.IsAssignableFrom(variable.Type)))
        {
          ilgen.ThrowException(typeof(InvalidCastException));
        }
        else
        {
          // The loaded value goes through ExpandStackType before being returned as an int.
          ExpandStackType(GenerateStateOrTransientVariableLoad(variable, ilgen, variables[i].Item1, ilg => ilg.Emit(OpCodes.Ldarg_0), true, false, false));
          ilgen.Emit(OpCodes.Ret);
        }
      }, null);

      // Get the variable value as a real
      mb = tb.DefineMethod("GetRealVariableValue", MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual | MethodAttributes.FamANDAssem, typeof(double), new[] { typeof(int) });
      ilgen = mb.GetILGenerator();
      ilgen.Emit(OpCodes.Ldarg_1);
      CompilerHelper.CreateJumpTable(ilgen, variables.Count, (i) =>
      {
        var variable = variables[i].Item2;
        // Booleans and location entries are accepted here as well as real-typed variables, since
        // each can be widened to a double.
        if (ReferenceEquals(variable, RegionVariable) || (variable != null && !BooleanType.Instance.IsAssignableFrom(variables[i].Item2.Type) && !RealType.Instance.IsAssignableFrom(variable.Type)))
        {
          ilgen.ThrowException(typeof(InvalidCastException));
        }
        else
        {
          var type = ExpandStackType(GenerateStateOrTransientVariableLoad(variable, ilgen, variables[i].Item1, ilg => ilg.Emit(OpCodes.Ldarg_0), true, false, false));
          // conv.r8 widens bool and int stack values, e.g. true gives 1.0 and an int 3 gives 3.0;
          // other types are returned as loaded.
          if (typeof(bool).Equals(type) || typeof(int).Equals(type))
          {
            ilgen.Emit(OpCodes.Conv_R8);
          }
          ilgen.Emit(OpCodes.Ret);
        }
      }, null);

      // Set the variable value from a boolean
      mb = tb.DefineMethod("SetVariableValue", MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual | MethodAttributes.FamANDAssem, typeof(void), new[] { typeof(int), typeof(bool) });
      ilgen = mb.GetILGenerator();
      ilgen.Emit(OpCodes.Ldarg_1);
      CompilerHelper.CreateJumpTable(ilgen, variables.Count, (i) =>
      {
        var automaton = variables[i].Item1;
        var variable = variables[i].Item2;
        // Only true boolean variables may be set from a bool; the location and the region throw
        // InvalidCastException.
        if (variable == null || ReferenceEquals(variable, RegionVariable) || !BooleanType.Instance.IsAssignableFrom(variable.Type))
        {
          ilgen.ThrowException(typeof(InvalidCastException));
        }
        else
        {
          ilgen.Emit(OpCodes.Ldarg_0);
          ilgen.Emit(OpCodes.Ldarg_2);
          // The value from argument 2 is stored straight into the backing field returned by
          // GetFieldInfo for this automaton/variable pair.
          ilgen.Emit(OpCodes.Stfld, GetFieldInfo(automaton, variable));
          ilgen.Emit(OpCodes.Ret);
        }
      }, null);

      // Set the variable value from an integer
      mb = tb.DefineMethod("SetVariableValue", MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual | MethodAttributes.FamANDAssem, typeof(void), new[] { typeof(int), typeof(int) });
      ilgen = mb.GetILGenerator();
      ilgen.Emit(OpCodes.Ldarg_1);
      CompilerHelper.CreateJumpTable(ilgen, variables.Count, (i) =>
      {
        var automaton = variables[i].Item1;
        var variable = variables[i].Item2;
        // The variable check only rejects the region and types RealType does not accept; the
        // backing field's CLR type then picks the conversion below.
        if (ReferenceEquals(variable, RegionVariable) || (variable != null && !RealType.Instance.IsAssignableFrom(variable.Type)))
        {
          ilgen.ThrowException(typeof(InvalidCastException));
        }
        else
        {
          ilgen.Emit(OpCodes.Ldarg_0);
          ilgen.Emit(OpCodes.Ldarg_2);
          var fi = GetFieldInfo(automaton, variable);
          // Use an OverflowException for byte/short via Conv, and the "checked" operation being done to the integer value before conversion
          if (typeof(double).Equals(fi.FieldType))
          {
            // With GenerateSafeCode set, the int-to-double conversion is emitted by
            // TimeConstraintCompiler's checked routine; otherwise a plain conv.r8 is used.
            if (this.config.GenerateSafeCode)
            {
              TimeConstraintCompiler.GenerateCheckedIntegerToDouble(ilgen, false);
            }
            else
            {
              ilgen.Emit(OpCodes.Conv_R8);
            }
          }
          else if (typeof(short).Equals(fi.FieldType))
          {
            // conv.ovf.i2 throws OverflowException outside -32768..32767, so storing 40000 into a
            // short field fails instead of wrapping.
            ilgen.Emit(OpCodes.Conv_Ovf_I2);
          }
          else if (typeof(byte).Equals(fi.FieldType))
          {
            // conv.ovf.u1 accepts only 0..255, e.g. 300 or -1 throw OverflowException.
            ilgen.Emit(OpCodes.Conv_Ovf_U1);
          }
          else if (!typeof(int).Equals(fi.FieldType))
          {
            // Any backing field that is not double, short, byte or int rejects an integer with
            // InvalidCastException.
            ilgen.ThrowException(typeof(InvalidCastException));
          }
          ilgen.Emit(OpCodes.Stfld, fi);
          ilgen.Emit(OpCodes.Ret);
        }
      }, null);

      // Set the variable value from a real
      mb = tb.DefineMethod("SetVariableValue", MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual | MethodAttributes.FamANDAssem, typeof(void), new[] { typeof(int), typeof(double) });
      ilgen = mb.GetILGenerator();
      ilgen.Emit(OpCodes.Ldarg_1);
      CompilerHelper.CreateJumpTable(ilgen, variables.Count, (i) =>
      {
        var automaton = variables[i].Item1;
        var variable = variables[i].Item2;
        var fi = GetFieldInfo(automaton, variable);
        // A real value is only stored into a field whose CLR type is exactly double; no narrowing
        // conversion is offered.
        if (variable == null || ReferenceEquals(variable, RegionVariable) || !typeof(double).Equals(fi.FieldType))
        {
          ilgen.ThrowException(typeof(InvalidCastException));
        }
        else
        {
          ilgen.Emit(OpCodes.Ldarg_0);
          ilgen.Emit(OpCodes.Ldarg_2);
          ilgen.Emit(OpCodes.Stfld, fi);
          ilgen.Emit(OpCodes.Ret);
        }
      }, null);
    }

    /// <summary>
    /// Builds GetDerivativeValue(int), which evaluates a variable's differential equation in its
    /// automaton's current location; when the time type is not Real the whole method only throws
    /// NotSupportedException.
    /// </summary>
    private MethodBuilder CreateGetDerivativeValue(TypeBuilder tb)
    {
      MethodBuilder mb = tb.DefineMethod("GetDerivativeValue", MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual | MethodAttributes.FamANDAssem, typeof(double), new[] { typeof(int) });
      var ilgen = mb.GetILGenerator();
      if (this.config.TimeType == ExplorationTimeType.Real)
      {
        var variables = this.stateFieldInfos.Keys;
        // deDict maps each variable with a differential equation to its automaton and an array
        // holding that variable's equation for each location, in Locations order.
        var deDict = new Dictionary<VariableSymbol, Pair<Pelrifen.Automaton.Automaton, DifferentialEquation[]>>();
        foreach (var automaton in this.network.AutomataComposition.Automata)
        {
          // The first location's time-progress expression decides which variables of this
          // automaton have differential equations.
          var diffVars = System.Array.ConvertAll(DifferentialEquationExtensions.ExtractDifferentialEquations(automaton.Automaton.Locations[0].TimeProgress.Expression).Item2, (x) => x.Variable);
          if (diffVars.Length > 0)
          {
            // Every location's equations are extracted so the derivative can later be chosen by
            // location index.
            var locations = System.Array.ConvertAll(automaton.Automaton.Locations, (loc) => DifferentialEquationExtensions.ExtractDifferentialEquations(loc.TimeProgress.Expression).Item2);

            // Add the variable/automata/equation mapping for all variables handled in this automaton
            foreach (var cvi in variables.Where((cvi) => diffVars.Contains(cvi.Item2)))
            {
              // Single requires exactly one equation for the variable in every location, and
              // Dictionary.Add throws if a second automaton also has the same variable, so either
              // case fails at generation time.
              deDict.Add(cvi.Item2, Pair.Create(automaton.Automaton, System.Array.ConvertAll(locations, (l) => l.Single((deq) => ReferenceEquals(cvi.Item2, deq.Variable)))));
            }
          }
        }
        // The outer jump table dispatches on the requested variable index, as in the accessors
        // above.
        ilgen.Emit(OpCodes.Ldarg_1);
        CompilerHelper.CreateJumpTable(ilgen, variables.Count, (i) =>
        {
          var variable = variables[i].Item2;
          if (variable == null || !deDict.TryGetValue(variable, out var de))
          {
            // Only variables with differential equations have a derivative; asking for any other
            // variable's derivative throws at runtime.
            ilgen.Emit(OpCodes.Ldstr, $"No rule for loading state variable 'de({(variables[i].Item1 == null ? string.Empty : variables[i].Item1.Name + ".")}{(variable == null ? LocationVariableName : variable.Name)})'");
            ilgen.Emit(OpCodes.Newobj, typeof(InvalidOperationException).GetConstructor(new[] { typeof(string) }));
            ilgen.Emit(OpCodes.Throw);
            return;
          }
          // The equation is selected by the current location of the automaton that defines it,
          // indexed in the same order as Locations.
          GenerateStateOrTransientVariableLoad(null, ilgen, de.Item1, ilg => ilg.Emit(OpCodes.Ldarg_0), true, false, false);
          CompilerHelper.CreateJumpTable(ilgen, de.Item2.Length, (l) =>
          {
            // Each branch compiles that location's derivative expression as a double, in a
            // compilation state bound to the automaton and that location with argument 0 as the
            // state.
            var cState = new CompilationState(ilgen, de.Item1, de.Item1.Locations[l], ilg => ilg.Emit(OpCodes.Ldarg_0), null, null, null, null, false);
            CompileExpression(de.Item2[l].Derivative, cState, typeof(double));
            ilgen.Emit(OpCodes.Ret);
          });
        }, null);
      }
      else
      {
        // Derivatives only exist under real-valued time.
        ilgen.ThrowException(typeof(NotSupportedException));
      }
      return mb;
    }

    /// <summary>
    /// Emits ToBits(bool[]) and FromBits(bool[]), which pack all state fields into a bit array and
    /// unpack them again, plus a BitCount getter that returns the number of bits, or -1 when the
    /// state cannot be packed.
    /// </summary>
    private void CreateDecisionDiagramSupport(TypeBuilder tb)
    {
      int bits = 0;
      var tbil = tb.DefineMethod("ToBits", MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual | MethodAttributes.FamANDAssem, typeof(void), new[] { typeof(bool[]) }).GetILGenerator();
      var fbil = tb.DefineMethod("FromBits", MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual | MethodAttributes.FamANDAssem, typeof(void), new[] { typeof(bool[]) }).GetILGenerator();
      foreach (var field in this.stateFieldInfos.Keys)
      {
        var v = field.Item2;
        // A first pass sets bits to -1 if any field is the region or a variable of neither boolean
        // nor real type; in that case both methods only throw InvalidOperationException.
        if (ReferenceEquals(v, RegionVariable) || (v != null && !BooleanType.Instance.IsAssignableFrom(v.Type) && !RealType.Instance.IsAssignableFrom(v.Type)))
        {
          bits = -1; // first incompatible item makes it unsupported
        }
      }
      if (bits == 0)
      {
        // i is the array offset of the current field's first bit; fields are packed one after
        // another in iteration order.
        var i = 0;
        foreach (var sfi in this.stateFieldInfos)
        {
          var automaton = sfi.Key.Item1;
          var variable = sfi.Key.Item2;
          var fieldInfo = sfi.Value.Field;
          var isNeg = false; // True for integers that may be negative
          int fieldBits;
          // Handle four cases: (1) for null, we need N bits to represent the locations (log2 + 1)
          if (variable == null)
          {
            if (automaton.Locations.Length == 0)
            {
              fieldBits = 0;
            }
            else
            {
                // Enough bits for indices 0..Length-1: five locations give 1 + Log2(4) = 3 bits,
                // and one location gives 1 + Log2(0) = 1 bit.
                fieldBits = 1 + BitOperations.Log2((ulong)(automaton.Locations.Length - 1));
            }
          }
          // (2) for boolean, we need one bit
          else if (BooleanType.Instance.IsAssignableFrom(variable.Type))
          {
            fieldBits = 1;
          }
          // (3) for integer, we need either enough bits for the bounded range or the full width of the default integer type
          else if (IntegerType.Instance.IsAssignableFrom(variable.Type))
          {
            if (boundedFields.TryGetValue(fieldInfo, out var range) && range.Item1.HasValue && range.Item2.HasValue)
            {
              // Width covers the larger absolute bound, e.g. range -5..10 gives 1 + Log2(10) = 4
              // bits, then one more for the sign because the lower bound is negative, 5 in all;
              // range 0..255 gives 8 bits with no sign bit.
              fieldBits = 1 + BitOperations.Log2((ulong)Math.Max(Math.Abs(range.Item1.Value), Math.Abs(range.Item2.Value)));
              if (range.Item1.Value < 0)
              {
                isNeg = true;
                fieldBits++;
              }
            }
            else
            {
              // Without both bounds the field uses the full width of the default integer type and
              // is treated as signed.
              isNeg = true;
              if (typeof(long).Equals(config.DefaultIntegerType))
              {
                fieldBits = 64;
              }
              else if (typeof(int).Equals(config.DefaultIntegerType))
              {
                fieldBits = 32;
              }
              else if (typeof(short).Equals(config.DefaultIntegerType))
              {
                fieldBits = 16;
              }
              else
              {
                // A default integer type other than long, int or short stops generation.
                throw new NotSupportedException();
              }
            }
          }
          // (4) anything else is unsupported
          else
          {
            // A type that passed the first pass but is not boolean or integer, such as a real,
            // makes both emitted methods throw NotSupportedException; the loop stops and BitCount
            // becomes -1.
            bits = -1;
            tbil.ThrowException(typeof(NotSupportedException));
            fbil.ThrowException(typeof(NotSupportedException));
            break;
          }
          // bits accumulates the total packed width that BitCount will report.
          bits += fieldBits;
          // For 0-bits fields we still store a value
          if (fieldBits == 0)
          {
            // A zero-width field (an automaton without locations) takes no array space; FromBits
            // still stores 0 into it so it is always set.
            fbil.Emit(OpCodes.Ldarg_0);
            fbil.Emit(OpCodes.Ldc_I4_0);
            GenerateStore(variable, fbil, automaton);
            continue;
          }
          // First we load the field's value and store it to a local
          var fieldType = GenerateStateOrTransientVariableLoad(variable, tbil, automaton, ilg => ilg.Emit(OpCodes.Ldarg_0), true, false, false);
          // Fields wider than 32 bits are 64-bit values, so masks use 64-bit constants and the
          // result is narrowed to int before being stored as a bool.
          bool useLongs = fieldBits > 32;
          var localField = tbil.DeclareLocal(fieldType);
          tbil.Emit(OpCodes.Stloc, localField);
          // Bits are written most significant first: a 3-bit value 5 (101) fills array[i..i+2]
          // with true, false, true via 5>>2&1, 5>>1&1 and 5&1.
          for (int bit = 0; bit < fieldBits; bit++)
          {
            tbil.Emit(OpCodes.Ldarg_1);
            tbil.Emit(OpCodes.Ldc_I4, i + bit);
            tbil.Emit(OpCodes.Ldloc, localField);
            if (bit != fieldBits - 1)
            {
              // Shift the wanted bit into the lowest position
              tbil.Emit(OpCodes.Ldc_I4, fieldBits - bit - 1);
              // An unsigned shift keeps the high bits of a negative value out of the masked
              // result.
              tbil.Emit(OpCodes.Shr_Un);
            }
            if (useLongs)
            {
              tbil.Emit(OpCodes.Ldc_I8, 1L);
            }
            else
            {
              tbil.Emit(OpCodes.Ldc_I4_1);
            }
            tbil.Emit(OpCodes.And);
            if (useLongs)
            {
              tbil.Emit(OpCodes.Conv_I4);
            }
            tbil.Emit(OpCodes.Stelem, typeof(bool));
          }
          // Argument 0 is pushed first so it sits under the rebuilt value when GenerateStore runs.
          fbil.Emit(OpCodes.Ldarg_0);
          if (useLongs)
          {
            fbil.Emit(OpCodes.Ldc_I8, 0L);
          }
          else
          {
            fbil.Emit(OpCodes.Ldc_I4_0);
          }
          // Now load each bit, or it into the value, then shift
          for (int bit = 0; bit < fieldBits; bit++)
          {
            fbil.Emit(OpCodes.Ldarg_1);
            fbil.Emit(OpCodes.Ldc_I4, i + bit);
            fbil.Emit(OpCodes.Ldelem, typeof(bool));
            // The sign bit of a possibly negative integer is extended to -1 | 0; other bits become 1 | 0
            if (isNeg && bit == 0)
            {
              // For a signed field the first, most significant bit is loaded as -1 when set, so
              // later shifts leave all higher bits set; bits 1,1,0,1,1 then rebuild as -1, -2,
              // -4|1, -6|1 = -5, the 5-bit two's complement value.
              var negLabel = fbil.DefineLabel();
              var afterLabel = fbil.DefineLabel();
              fbil.Emit(OpCodes.Brfalse_S, negLabel);
              fbil.Emit(OpCodes.Ldc_I4_M1);
              fbil.Emit(OpCodes.Br_S, afterLabel);
              fbil.MarkLabel(negLabel);
              fbil.Emit(OpCodes.Ldc_I4_0);
              fbil.MarkLabel(afterLabel);
            }
            else
            {
              fbil.Emit(OpCodes.Ldc_I4_0);
              // cgt.un against 0 turns the loaded bool into exactly 1 or 0 before it is or-ed in.
              fbil.Emit(OpCodes.Cgt_Un);
            }
            if (useLongs)
            {
              fbil.Emit(OpCodes.Conv_I8);
            }
            fbil.Emit(OpCodes.Or);
            if (bit != fieldBits - 1)
            {
              // Do shl to shift the existing bits over
              fbil.Emit(OpCodes.Ldc_I4_1);
              // The accumulator is shifted after every bit except the last, so the first bit read
              // ends up most significant, mirroring ToBits.
              fbil.Emit(OpCodes.Shl);
            }
          }
          // Finally, we call store
          GenerateStore(variable, fbil, automaton);
          // Increment i
          i += fieldBits;
        }
      }
      else
      {
        tbil.ThrowException(typeof(InvalidOperationException));
        fbil.ThrowException(typeof(InvalidOperationException));
      }
      // Both methods end with ret on every path, including after the emitted throws.
      tbil.Emit(OpCodes.Ret);
      fbil.Emit(OpCodes.Ret);
      var builder = tb.DefineProperty("BitCount", PropertyAttributes.None, typeof(bool), null);
      var getterBuilder = tb.DefineMethod("get_BitCount", MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual | MethodAttributes.FamANDAssem | MethodAttributes.HideBySig | MethodAttributes.SpecialName, typeof(int), Type.EmptyTypes);
      builder.SetGetMethod(getterBuilder);
      var gbil = getterBuilder.GetILGenerator();
      // The total is fixed at generation time and returned as a constant.
      gbil.Emit(OpCodes.Ldc_I4, bits);
      gbil.Emit(OpCodes.Ret);
    }

    // Type.GetMethod/GetField are not supported on generic types instantiated over type builders, so fall back to TypeBuilder
    private static MethodInfo GetMethod(Type t, string methodName, Type[] parameterTypes)
    {
      try
      {
        return t.GetMethod(methodName, parameterTypes);
      }
      catch (NotSupportedException) 
      {
        if (t.IsGenericType)
        {
          // The method is looked up on the open generic definition and then mapped onto the
          // instantiated type.
          return TypeBuilder.GetMethod(t, t.GetGenericTypeDefinition().GetMethod(methodName, parameterTypes));
        }
        // Non-generic types have no fallback, so the original exception propagates.
        throw;
      }
    }

    private static FieldInfo GetField(Type t, string fieldName)
    {
      try
      {
        return t.GetField(fieldName);
      }
      catch (NotSupportedException)
      {
        if (t.IsGenericType)
        {
          // Same fallback as GetMethod, for fields.
          return TypeBuilder.GetField(t, t.GetGenericTypeDefinition().GetField(fieldName));
        }
        throw;
      }
    }

    // This is a helper method that creates CompareTo or StateEquals code for a field, optionally only for the given projections
    private void CreateCompareToEquals(ILGenerator ilgen, FieldInfo fieldInfo, bool createCompareTo, bool useRefParameter, int[]? projections)
    {
      // If we have projections, we need to check the index first
      Label? useDefault = null;
      // A null projections array compares the field for every index; an empty array emits nothing,
      // so the field is never compared.
      if (projections != null)
      {
        if (projections.Length == 0)
        {
          return;
        }
        useDefault = ilgen.DefineLabel();
        if (projections.Length == 1)
        {
          // Argument 2 is the projection index of the generated method; if it is not the single
          // listed projection the comparison code is jumped over.
          ilgen.Emit(OpCodes.Ldarg_2);
          ilgen.Emit(OpCodes.Ldc_I4, projections[0]);
          ilgen.Emit(OpCodes.Ceq);
          ilgen.Emit(OpCodes.Brfalse, useDefault.Value);
        }
        else
        {
          var found = ilgen.DefineLabel();
          foreach (var projection in projections)
          {
            ilgen.Emit(OpCodes.Ldarg_2);
            ilgen.Emit(OpCodes.Ldc_I4, projection);
            // Any matching projection jumps to found; if none matches, control branches past the
            // comparison to useDefault.
            ilgen.Emit(OpCodes.Beq, found);
          }
          ilgen.Emit(OpCodes.Br, useDefault.Value);
          ilgen.MarkLabel(found);
        }
      }
      // Since this needs similar handling for state and input, we pass delegates that load the field of each
      CreateCompareToEquals(ilgen, fieldInfo.FieldType, createCompareTo, ilg => 
      { 
        ilg.Emit(OpCodes.Ldarg_0); 
        // Region fields are loaded by address, every other type by value, and the second loader
        // below does the same.
        ilg.Emit(typeof(Region).Equals(fieldInfo.FieldType) ? OpCodes.Ldflda : OpCodes.Ldfld, fieldInfo); 
      }, ilg => 
      { 
        // if useRefParameter, the argument already is a reference; otherwise we load its address
        if (useRefParameter)
        {
          ilg.Emit(OpCodes.Ldarg_1);
        }
        else
        {
          // Without a ref parameter the other state is argument 1 passed by value, so its address
          // is taken to reach the field.
          ilg.Emit(OpCodes.Ldarga_S, (byte)1);
        }
        ilg.Emit(typeof(Region).Equals(fieldInfo.FieldType) ? OpCodes.Ldflda : OpCodes.Ldfld, fieldInfo);
      });
      if (useDefault != null)
      {
        // Marked after the comparison code so skipped projections continue with whatever the
        // caller emits next.
        ilgen.MarkLabel(useDefault.Value);
      }
    }

    // This overload dispatches on the field type; the delegates load the two values to compare
    private void CreateCompareToEquals(ILGenerator ilgen, Type fieldType, bool createCompareTo, Action<ILGenerator> loadField1, Action<ILGenerator> loadField2)
    {
      // StateObjectWrapper adds one level of indirection that is unwrapped here
      if (fieldType.IsGenericType && fieldType.GetGenericTypeDefinition() == typeof(StateObjectWrapper<>))
      {
        // GetField is used because the wrapper type may be instantiated over a type under
        // construction.
        var objectField = GetField(fieldType, "Object");
        fieldType = fieldType.GetGenericArguments()[0];
        var oldLoadField1 = loadField1;
        // Both loaders are wrapped to also load the Object field, and fieldType becomes the
        // wrapped type, so the dispatch below compares the inner values.
        loadField1 = (ilg) => { oldLoadField1(ilg); ilg.Emit(OpCodes.Ldfld, objectField); };
        var oldLoadField2 = loadField2;
        loadField2 = (ilg) => { oldLoadField2(ilg); ilg.Emit(OpCodes.Ldfld, objectField); };
      }

      // The checks run in order: Region, one-dimensional arrays, direct subclasses of
      // DatatypeBase, MutableNullable, and anything else, including multi-dimensional arrays,
      // falls to the simple comparison.
      if (typeof(Region).Equals(fieldType))
      {
        CreateRegionCompareToEquals(ilgen, createCompareTo, loadField1, loadField2);
      }
      else if (fieldType.IsArray && fieldType.GetArrayRank() == 1)
      {
        CreateArrayCompareToEquals(ilgen, fieldType, createCompareTo, loadField1, loadField2);
      }
      else if (fieldType.BaseType.Equals(typeof(DatatypeBase)))
      {
        CreateDatatypeCompareToEquals(ilgen, fieldType, createCompareTo, loadField1, loadField2);
      }
      else if (fieldType.IsGenericType && fieldType.GetGenericTypeDefinition() == typeof(MutableNullable<>))
      {
        CreateNullableCompareToEquals(ilgen, fieldType, createCompareTo, loadField1, loadField2);
      }
      else
      {
        CreateSimpleCompareToEquals(ilgen, fieldType, createCompareTo, loadField1, loadField2);
      }
    }
  }
}
