/*
 * Holds a token's kind, source location, text and two numeric fields, and turns a token kind into
 * text that describes it. TypeToString returns plain words for categories such as identifiers,
 * numbers or end of file. For keyword and operator kinds it returns their spelling, passed through
 * Utilities.Quote when asked.
 */
using System;

namespace Pelrifen.Expressions
{
  public class Token
  {
    /// <summary>
    /// A new token is Other until its Type is set.
    /// </summary>
    public TokenType Type = TokenType.Other;
    public Pelrifen.Modularity.ILocation Location;

    public string Text;

    public long Numerator;
    public long Denominator;

    public Token() { }

    /// <summary>
    /// quoteSymbols affects only the keyword and symbol kinds; category words are never quoted.
    /// Example: Plus gives "+" when quoteSymbols is false and the result of Utilities.Quote("+")
    /// when it is true, while Identifier gives "identifier" either way.
    /// </summary>
    public static string TypeToString(TokenType type, bool quoteSymbols = false)
    {
      switch(type)
      {
      // The first six kinds name a category rather than a fixed spelling, so they are returned as
      // plain words.
      case TokenType.Error:
        return "error";
      case TokenType.EOF:
        return "end of file";
      case TokenType.Other:
        return "other";
      case TokenType.NumericValue:
        return "numeric value";
      case TokenType.StringValue:
        return "string";
      case TokenType.Identifier:
        return "identifier";
      // From here on each kind returns its spelling as a fixed string.
      case TokenType.True:
        return Quote("true", quoteSymbols);
      case TokenType.False:
        return Quote("false", quoteSymbols);
      case TokenType.Array:
        return Quote("array", quoteSymbols);
      case TokenType.Derivative:
        return Quote("der", quoteSymbols);
      case TokenType.EmptyOption:
        return Quote("none", quoteSymbols);
      case TokenType.Nondeterministic:
        return Quote("any", quoteSymbols);
      case TokenType.OptionValue:
        return Quote("some", quoteSymbols);
      case TokenType.IntegerCast:
        return Quote("(int)", quoteSymbols);
      case TokenType.Dot:
        return Quote(".", quoteSymbols);
      case TokenType.LeftBracket:
        return Quote("[", quoteSymbols);
      case TokenType.RightBracket:
        return Quote("]", quoteSymbols);
      case TokenType.LeftCurly:
        return Quote("{", quoteSymbols);
      case TokenType.RightCurly:
        return Quote("}", quoteSymbols);
      case TokenType.LeftBrace:
        return Quote("(", quoteSymbols);
      case TokenType.RightBrace:
        return Quote(")", quoteSymbols);
      case TokenType.Comma:
        return Quote(",", quoteSymbols);
      case TokenType.Colon:
        return Quote(":", quoteSymbols);
      case TokenType.Question:
        return Quote("?", quoteSymbols);
      case TokenType.If:
        return Quote("if", quoteSymbols);
      case TokenType.Then:
        return Quote("then", quoteSymbols);
      case TokenType.Else:
        return Quote("else", quoteSymbols);
      case TokenType.Or:
        return Quote("||", quoteSymbols);
      case TokenType.And:
        return Quote("&&", quoteSymbols);
      case TokenType.Implies:
        return Quote("=>", quoteSymbols);
      case TokenType.Equal:
        return Quote("==", quoteSymbols);
      case TokenType.NotEqual:
        return Quote("!=", quoteSymbols);
      case TokenType.Greater:
        return Quote(">", quoteSymbols);
      case TokenType.Less:
        return Quote("<", quoteSymbols);
      case TokenType.GreaterOrEqual:
        return Quote(">=", quoteSymbols);
      case TokenType.LessOrEqual:
        return Quote("<=", quoteSymbols);
      case TokenType.Plus:
        return Quote("+", quoteSymbols);
      case TokenType.Minus:
        return Quote("-", quoteSymbols);
      case TokenType.Multiply:
        return Quote("*", quoteSymbols);
      case TokenType.Divide:
        return Quote("/", quoteSymbols);
      case TokenType.Modulo:
        return Quote("%", quoteSymbols);
      case TokenType.Not:
        return Quote("!", quoteSymbols);
      // These kinds spell multi-letter operator names, returned exactly as listed.
      case TokenType.ProbabilityMax:
        return Quote("Pmax", quoteSymbols);
      case TokenType.ProbabilityMin:
        return Quote("Pmin", quoteSymbols);
      case TokenType.SteadyStateMax:
        return Quote("Smax", quoteSymbols);
      case TokenType.SteadyStateMin:
        return Quote("Smin", quoteSymbols);
      case TokenType.ExpectedMax:
        return Quote("Xmax", quoteSymbols);
      case TokenType.ExpectedMin:
        return Quote("Xmin", quoteSymbols);
      case TokenType.Filter:
        return Quote("filter", quoteSymbols);
      // Single-letter spellings are returned unchanged, and only quoteSymbols decides whether they
      // are wrapped.
      case TokenType.Release:
        return Quote("R", quoteSymbols);
      case TokenType.Until:
        return Quote("U", quoteSymbols);
      case TokenType.WeakUntil:
        return Quote("W", quoteSymbols);
      case TokenType.Eventually:
        return Quote("<>", quoteSymbols);
      case TokenType.Always:
        return Quote("[]", quoteSymbols);
      case TokenType.Exists:
        return Quote("E", quoteSymbols);
      case TokenType.ForAll:
        return Quote("A", quoteSymbols);
      case TokenType.TimeAccumulation:
        return Quote("T", quoteSymbols);
      case TokenType.StepAccumulation:
        return Quote("S", quoteSymbols);
      case TokenType.ExitAccumulation:
        return Quote("X", quoteSymbols);
      case TokenType.Initial:
        return Quote("initial", quoteSymbols);
      case TokenType.Deadlock:
        return Quote("deadlock", quoteSymbols);
      case TokenType.Timelock:
        return Quote("timelock", quoteSymbols);
      // Any TokenType value with no case above throws.
      default:
        throw new ArgumentOutOfRangeException("type");
      }
    }

    //Utility methods
    private static string Quote(string str, bool quote)
    {
      // With quoting off the spelling is returned unchanged; otherwise the formatting is left
      // entirely to Utilities.Quote.
      if(!quote)
        return str;
      return Utilities.Quote(str);
    }
  }
}
