using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;

using Pelrifen.Exploration.Types;
using Pelrifen.Modularity;

namespace Pelrifen.Exploration.Compiled
{
  /// <summary>
  /// Defines a set of helper methods that are required during execution of 
  /// <see cref="CompiledExploration">compiled explorations</see>.
  /// </summary>
  /// <remarks>
  /// <para>Note that the methods of this class must be public (and cannot be in an internal
  /// namespace) because the compiled assemblies will have to reference them.</para>
  /// </remarks>
  [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling",
    Justification = "Due to the nature of this class.")]
  public static class RuntimeLibrary
  {
    /// <summary>
    /// Cache shared by every caller; all reads and writes happen under a lock on this dictionary,
    /// so each runtime type is described once.
    /// </summary>
    private static Dictionary<Type, ITypeInfo> typeInfos = new Dictionary<Type, ITypeInfo>();

    public static T CreateDefault<T>() => default(T);

    [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0",
      Justification = "This is the System.Math.Floor method, it performs its own validation.")]
    public static double Floor(double d) => System.Math.Floor(d);

    /// <summary>
    /// Throws ExplorationException with no inner exception; a value equal to either bound passes,
    /// so both bounds are inclusive.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void CheckBounds(int value, int lowerBound, int upperBound, string errorObjectRef)
    {
      if (value < lowerBound)
        throw new ExplorationException("Value " + value.ToString(CultureInfo.InvariantCulture) +
          " is less than the lower bound of " + lowerBound + " for " + errorObjectRef + ".", null);
      if (value > upperBound)
        throw new ExplorationException("Value " + value.ToString(CultureInfo.InvariantCulture) +
          " is greater than the upper bound of " + upperBound + " for " + errorObjectRef + ".", null);
    }

    /// <summary>
    /// Unlike the int overload, this gives one message for both sides and does not name the
    /// violated bound.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void CheckBounds(long value, long lowerBound, long upperBound, string errorObjectRef)
    {
      if (value < lowerBound || value > upperBound)
        throw new ExplorationException("Value " + value.ToString(CultureInfo.InvariantCulture) +
          " is out of bounds for " + errorObjectRef + ".", null);
    }

    /// <summary>
    /// Formats the specified state as a comma-separated list of variable assignments enclosed in parentheses.
    /// </summary>
    /// <remarks>
    /// <para>If the specified format is "short" (case insensitive), only the variable values are included in the result.
    /// </para>
    /// </remarks>
    public static string StateToString<T>(ref T state, string format, IFormatProvider provider)
      where T : IState
    {
      return StateToStringFiltered(ref state, null, format, provider);
    }

    /// <summary>
    /// Formats the specified state as a comma-separated list of variable assignments enclosed in parentheses.
    /// </summary>
    /// <remarks>
    /// <para>Only the variables whose name passes the specified filter are included in the result.
    /// This is used for hiding synthetic variables. For example, time is always synthetic in continuous
    /// components, and does not appear in diagnostic output. </para>
    /// <para>If the specified format is "short" (case insensitive), only the variable values are included in the result.
    /// </para>
    /// </remarks>
    public static string StateToStringFiltered<T>(ref T state, Func<string, bool> variableFilter, string format, IFormatProvider provider)
      where T : IState
    {
      if (variableFilter == null)
        variableFilter = str => true;
      if (provider == null)
        provider = CultureInfo.CurrentCulture;
      var sb = new StringBuilder("(");
      var names = state.VariableNames;
      var types = state.VariableTypes;
      // Only the exact word "short" in any casing selects values-only output; null or any other
      // format includes the names.
      if (format != null && format.ToLowerInvariant() == "short")
      {
        var hasAny = false;
        for (int i = 0; i < names.Length; i++)
        {
          if (!variableFilter(names[i]))
            continue;
          hasAny = true;
          sb.Append(types[i].FormatValue(state.GetVariableValue(i), provider)).Append(", ");
        }
        // Removes the trailing ", " only when something was appended, so a state whose variables
        // are all filtered out gives "()".
        if (hasAny)
          sb.Remove(sb.Length - 2, 2);
      }
      else
      {
        var hasAny = false;
        // Takes the list separator from the provider's culture, falls back to the current culture,
        // and adds a space. With a culture whose separator is ";", this gives "(x = 1; y = 2)".
        var separator = ((CultureInfo)(provider as CultureInfo ?? provider.GetFormat(typeof(CultureInfo)) ??
          CultureInfo.CurrentCulture)).TextInfo.ListSeparator + " ";
        for (int i = 0; i < names.Length; i++)
        {
          if (!variableFilter(names[i]))
            continue;
          hasAny = true;
          sb.Append(names[i]).Append(" = ").Append(types[i].FormatValue(state.GetVariableValue(i),
            provider)).Append(separator);
        }
        // Trims exactly one trailing separator; its length depends on the culture, so it cannot be
        // a fixed 2.
        if (hasAny)
          sb.Remove(sb.Length - separator.Length, separator.Length);
      }
      return sb.Append(")").ToString();
    }

    public static ITypeInfo GetTypeInfo(Type type)
    {
      lock (typeInfos)
      {
        // Creation recurses into GetTypeInfo for element and field types. The lock is taken on the
        // same thread each time, so the re-entry is allowed and does not block.
        if (!typeInfos.ContainsKey(type))
          CreateTypeInfo(type);
        return typeInfos[type];
      }
    }

    private static void CreateTypeInfo(Type type)
    {
      if (type == typeof(bool))
        typeInfos.Add(type, TypeInfo.Boolean);
      else if (type == typeof(byte))
        typeInfos.Add(type, TypeInfo.Byte);
      else if (type == typeof(short))
        typeInfos.Add(type, TypeInfo.Short);
      else if (type == typeof(int))
        typeInfos.Add(type, TypeInfo.Integer);
      else if (type == typeof(long))
        typeInfos.Add(type, TypeInfo.LongInteger);
      else if (type == typeof(double))
        typeInfos.Add(type, TypeInfo.Double);
      else if (type == typeof(Rational))
        typeInfos.Add(type, TypeInfo.Rational);
      else if (type.IsArray && type.GetArrayRank() == 1)
      {
        // The element lookup may already have registered this array type through recursion, so the
        // entry is added only if it is still missing, which avoids a duplicate-key exception.
        var tInfo = TypeInfo.Array(GetTypeInfo(type.GetElementType()));
        if (!typeInfos.ContainsKey(type))
          typeInfos[type] = tInfo;
      }
      else if (type.BaseType.Equals(typeof(DatatypeBase)))
      {
        // A datatype is described by its private instance fields, in the order reflection returns
        // them.
        var properties = type.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        var names = properties.SelectArray(f => f.Name);
        var types = new ITypeInfo[properties.Length];
        var tInfo = new ReflectiveTypeInfo(type, names, types);
        // Registered before the field types are resolved, so a datatype whose fields refer back to
        // it finds this entry and the recursion stops. The types array is filled afterwards
        // through the shared reference.
        typeInfos.Add(type, tInfo);
        for (int i = 0; i < properties.Length; i++)
          types[i] = GetTypeInfo(properties[i].FieldType);
      }
      else if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(MutableNullable<>))
      {
        var elementType = type.GetGenericArguments()[0];
        var tInfo = (ITypeInfo)typeof(MutableNullableTypeInfo<>).MakeGenericType(elementType)
          .GetConstructor(new[] { typeof(ITypeInfo) })
          .Invoke(new object[] { GetTypeInfo(elementType) });
        if (!typeInfos.ContainsKey(type))
          typeInfos[type] = tInfo;
      }
      else if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(StateObjectWrapper<>))
      {
        var elementType = type.GetGenericArguments()[0];
        var tInfo = (ITypeInfo)typeof(WrappedTypeInfo<>).MakeGenericType(elementType)
          .GetConstructor(new[] { typeof(ITypeInfo) })
          .Invoke(new object[] { GetTypeInfo(elementType) });
        if (!typeInfos.ContainsKey(type))
          typeInfos[type] = tInfo;
      }
      else if (typeof(IFormattable).IsAssignableFrom(type))
      {
        // Any other formattable type is formatted with a null format string.
        var tInfo = (ITypeInfo)typeof(FormattableTypeInfo<>).MakeGenericType(type)
          .GetConstructor(new[] { typeof(string) })
          .Invoke(new object[] { null });
        if (!typeInfos.ContainsKey(type))
          typeInfos[type] = tInfo;
      }
      else
        throw new NotImplementedException();
    }

    public static void InitializeToPositiveUniversal(out DoubleIntervalSet timeConstraint)
    {
      // Time constraint [0, +inf): zero is included and infinity is open.
      timeConstraint = new DoubleIntervalSet(new DoubleInterval(new DoubleLowerBound(0, true),
        new DoubleUpperBound(double.PositiveInfinity, false)));
    }

    public static void InitializeToPositiveUniversal(out Int32IntervalSet timeConstraint)
    {
      // For integer time the bound stands at int.MaxValue, which is exclusive, so the largest
      // allowed value is int.MaxValue - 1.
      timeConstraint = new Int32IntervalSet(new Int32Interval(new Int32LowerBound(0, true),
        new Int32UpperBound(int.MaxValue, false)));
    }
  }
}
