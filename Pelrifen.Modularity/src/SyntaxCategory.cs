/*
 * Enumerates syntax categories; None is zero, so an unassigned value reads as None.
 */
namespace Pelrifen.Modularity
{
    public enum SyntaxCategory
    {
        None = 0,
        Invalid,
        Keyword,
        Identifier,
        String,
        Type,
        Comment,
        Literal,
        Number,
        Operator
    }
}
