using System;
using Pelrifen.ModelBasedTesting;

namespace Pelrifen.ModelBasedTesting
{
    /// <summary>
    /// Parses action strings with suffices.
    /// </summary>
    public class SuffixIoRepresentor : AbstractIoRepresentor
    {
        /// <summary>
        /// Parses an action to have an IoType based on a sufix with '!' and '?' respectively for output and input actions.
        /// </summary> 
        public override Action GetActionFrom(string action)
        {
            // Only the last character is checked, so "a!?" parses as input with label "a!"; an
            // empty string or one with no suffix becomes an internal action.
            if (action.EndsWith("!", StringComparison.CurrentCulture))
            {
                // Drops the single '!' suffix, so "coin!" becomes output "coin"; a bare "!" yields
                // an output with an empty label.
                return new Action(action.Substring(0, action.Length - 1), IoType.Output);
            }
            else if (action.EndsWith("?", StringComparison.CurrentCulture))
            {
                return new Action(action.Substring(0, action.Length - 1), IoType.Input);
            }
            else
            {
                // Anything without a '!' or '?' suffix is kept whole as an internal action.
                return new Action(action, IoType.Internal);
            }
        }

        /// <summary>
        /// Assumes that the IoType of the action is based on suffixes '!' and '?' for respectively output and input actions. 
        /// </summary>
        public override bool IsInputAction(string action)
        {
            return action.EndsWith("?", StringComparison.CurrentCulture);
        }

        /// <summary>
        /// Assumes that the IoType of the action is based on suffixes '!' and '?' for respectively output and input actions. 
        /// </summary>
        public override bool IsOutputAction(string action)
        {
            return action.EndsWith("!", StringComparison.CurrentCulture);
        }

        /// <summary>
        /// Prints an action based on a sufix with '!' and '?' for respectively output and input actions.
        /// </summary> 
        public override string ActionToString(Action action)
        {
            // Quiescence is checked before the IoType switch so it prints as "\delta" rather than
            // as its label with a suffix.
            if (action is Quiescence)
            {
                return "\\delta";
            }

            // Reverses GetActionFrom: input "coin" prints as "coin?" and parses back to the same
            // label and IoType.
            switch (action.IoType)
            {
                case IoType.Input:
                    return action.Label + "?";
                case IoType.Output:
                    return action.Label + "!";
                default:
                    return action.Label;
            }
        }
    }
}
