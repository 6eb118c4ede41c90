/*
 * Forwards every error to an inner handler while recording whether any of them had Error severity.
 */
using System;

namespace Pelrifen.Modularity
{
  public sealed class ObservedErrorHandler : IErrorHandler
  {
    private readonly IErrorHandler errors;
    private Boolean hasError = false;

    public ObservedErrorHandler(IErrorHandler errors)
    {
      if (errors == null)
      {
        throw new ArgumentNullException("errors");
      }

      this.errors = errors;
    }

    public void Add(IError error)
    {
      // The flag latches: once an Error-severity error arrives it stays true until a caller sets
      // HasError back.
      hasError |= error.Severity == Severity.Error;
      errors.Add(error);
    }

    public Boolean HasError
    {
      get
      {
        return hasError;
      }
      set
      {
        hasError = value;
      }
    }
  }
}
