/*
 * Gives an element one read-only property: its source location.
 */
namespace Pelrifen.Expressions
{
    using Pelrifen.Modularity;

    public interface ISourceElement
    {
        ILocation Location { get; }
    }
}
