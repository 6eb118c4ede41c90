/*
 * Declares how actions are classed as input, output or internal, and an interface that parses
 * action strings, classifies them and prints them back.
 */
namespace Pelrifen.ModelBasedTesting {

    public enum IoType
    {
        Input, Output, Internal
    }

    public enum IoTypeDefinition
    {
        Succeeding, Preceding, Explicit
    }
    public interface IIoRepresenter
    {
        Action GetActionFrom(string action);
        bool IsInputAction(string action);
        bool IsOutputAction(string action);
        bool IsInternalAction(string action);

        string ActionToString(Action action);
    }
}
