/*
 * Base for IIoRepresenter implementations: subclasses define action parsing, formatting and
 * input/output classification.
 */
using System;

namespace Pelrifen.ModelBasedTesting
{
    public abstract class AbstractIoRepresentor : IIoRepresenter
    {
        public abstract Action GetActionFrom(string action);

        public abstract bool IsInputAction(string action);

        public abstract bool IsOutputAction(string action);

        public abstract string ActionToString(Action action);

        /// <summary>
        /// Any action string that is neither input nor output counts as internal.
        /// </summary>
        public bool IsInternalAction(string action) => !IsInputAction(action) && !IsOutputAction(action);
    }
}
