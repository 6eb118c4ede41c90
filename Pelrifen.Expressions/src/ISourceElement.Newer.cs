/*
 * Contract for elements that report the source location they come from.
 */
using Pelrifen.Modularity;

namespace Pelrifen.Expressions;

public interface ISourceElement {
    ILocation Location { get; }
}
