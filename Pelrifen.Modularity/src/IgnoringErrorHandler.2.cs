/*
 * Error handler that discards every error; its private constructor makes Instance the only
 * instance.
 */
namespace Pelrifen.Modularity
{
  public sealed class IgnoringErrorHandler : IErrorHandler
  {
    private IgnoringErrorHandler()
    {
    }

    public void Add(IError error)
    {
    }

    public static readonly IErrorHandler Instance = new IgnoringErrorHandler();
  }
}
