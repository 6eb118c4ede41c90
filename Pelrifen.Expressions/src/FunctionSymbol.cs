/*
 * Describes a function by name, result type and parameter list, and supplies one shared static
 * instance for each built-in mathematical function. The constructors are protected, so new
 * functions are created only here or in subclasses. BuiltInFunctions enumerates the shared
 * instances lazily. GetRealParameter and GetIntegerParameter build the unnamed parameters that
 * give argument types.
 */
using System.Collections.Generic;
using Pelrifen.Modularity;

namespace Pelrifen.Expressions
{
  public class FunctionSymbol : Symbol
  {
    /// <summary>
    /// This overload leaves Parameters null, unlike the overload below.
    /// </summary>
    protected FunctionSymbol(string name, ValueSymbolType type, ILocation location = null)
      : base(name, location)
    {
      this.type = type;
    }

    protected FunctionSymbol(string name, ValueSymbolType type, NamedParameter[] parameters, ILocation location = null)
      : base(name, location)
    {
      this.type = type;
      this.parameters = parameters;
    }

    public ValueSymbolType Type => type;

    public NamedParameter[] Parameters => parameters;

    //build-ins
    public static readonly FunctionSymbol Min = new FunctionSymbol("min", null, new NamedParameter[2] { GetRealParameter(), GetRealParameter() });
    /// <summary>
    /// Max and Abs, like Min, have a null result type, while the built-ins below fix integer or
    /// real.
    /// </summary>
    public static readonly FunctionSymbol Max = new FunctionSymbol("max", null, new NamedParameter[2] { GetRealParameter(), GetRealParameter() });
    public static readonly FunctionSymbol Abs = new FunctionSymbol("abs", null, new NamedParameter[1] { GetRealParameter() });

    /// <summary>
    /// Ceil, Floor and Sign take a real argument but declare an integer result.
    /// </summary>
    public static readonly FunctionSymbol Ceil = new FunctionSymbol("ceil", IntegerType.Instance, new NamedParameter[1] { GetRealParameter() });
    public static readonly FunctionSymbol Floor = new FunctionSymbol("floor", IntegerType.Instance, new NamedParameter[1] { GetRealParameter() });
    public static readonly FunctionSymbol Sign = new FunctionSymbol("sign", IntegerType.Instance, new NamedParameter[1] { GetRealParameter() });

    public static readonly FunctionSymbol Pow = new FunctionSymbol("pow", RealType.Instance, new NamedParameter[2] { GetRealParameter(), GetRealParameter() });
    public static readonly FunctionSymbol Exp = new FunctionSymbol("exp", RealType.Instance, new NamedParameter[1] { GetRealParameter() });
    public static readonly FunctionSymbol Sqrt = new FunctionSymbol("sqrt", RealType.Instance, new NamedParameter[1] { GetRealParameter() });
    /// <summary>
    /// Log takes two real arguments, as Pow does, while the other functions declared here take one.
    /// </summary>
    public static readonly FunctionSymbol Log = new FunctionSymbol("log", RealType.Instance, new NamedParameter[2] { GetRealParameter(), GetRealParameter() });

    public static readonly FunctionSymbol Sin = new FunctionSymbol("sin", RealType.Instance, new NamedParameter[1] { GetRealParameter() });
    public static readonly FunctionSymbol Cos = new FunctionSymbol("cos", RealType.Instance, new NamedParameter[1] { GetRealParameter() });
    public static readonly FunctionSymbol Tan = new FunctionSymbol("tan", RealType.Instance, new NamedParameter[1] { GetRealParameter() });
    public static readonly FunctionSymbol Asin = new FunctionSymbol("asin", RealType.Instance, new NamedParameter[1] { GetRealParameter() });
    public static readonly FunctionSymbol Acos = new FunctionSymbol("acos", RealType.Instance, new NamedParameter[1] { GetRealParameter() });
    public static readonly FunctionSymbol Atan = new FunctionSymbol("atan", RealType.Instance, new NamedParameter[1] { GetRealParameter() });
    public static readonly FunctionSymbol Sinh = new FunctionSymbol("sinh", RealType.Instance, new NamedParameter[1] { GetRealParameter() });
    public static readonly FunctionSymbol Cosh = new FunctionSymbol("cosh", RealType.Instance, new NamedParameter[1] { GetRealParameter() });
    public static readonly FunctionSymbol Tanh = new FunctionSymbol("tanh", RealType.Instance, new NamedParameter[1] { GetRealParameter() });

    /// <summary>
    /// Yields all 19 built-ins, each once, with Sign listed before Floor unlike the declarations.
    /// Each enumeration starts a new iterator but returns the same static instances.
    /// </summary>
    public static IEnumerable<FunctionSymbol> BuiltInFunctions
    {
      get
      {
        yield return Min;
        yield return Max;
        yield return Abs;
        yield return Ceil;
        yield return Sign;
        yield return Floor;
        yield return Pow;
        yield return Exp;
        yield return Sqrt;
        yield return Log;
        yield return Sin;
        yield return Cos;
        yield return Tan;
        yield return Asin;
        yield return Acos;
        yield return Atan;
        yield return Sinh;
        yield return Cosh;
        yield return Tanh;
      }
    }

    protected static NamedParameter GetIntegerParameter()
    {
      return new NamedParameter(string.Empty, IntegerType.Instance, null);
    }

    /// <summary>
    /// Each call creates a new unnamed parameter, so no two built-ins share a NamedParameter
    /// object.
    /// </summary>
    protected static NamedParameter GetRealParameter()
    {
      return new NamedParameter(string.Empty, RealType.Instance, null);
    }

    private ValueSymbolType type;
    /// <summary>
    /// Protected, so subclasses can fill or replace the parameter list after construction.
    /// </summary>
    protected NamedParameter[] parameters;
  }
}
