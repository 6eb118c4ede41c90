using System;

namespace Pelrifen.Modularity
{
    /// <summary>
    /// Represents an error.
    /// </summary>
    public interface IError
    {
        /// <summary>
        /// Gets the message string; this should be an appropriate ToString implementation.
        /// </summary>
        string Message { get; }

        /// <summary>
        /// Gets a more detailed description of the error; if there is no such description, returns the same as <see cref="Message"/>.
        /// </summary>
        string Description { get; }

        /// <summary>
        /// Gets the location in a file where this error applies.
        /// </summary>
        ILocation Location { get; }

        /// <summary>
        /// Gets whether this error means that the process whose error handler has created this <see cref="IError"/> has failed.
        /// </summary>
        Severity Severity { get; }

        /// <summary>
        /// Gets the 128 bit ID of the <see cref="IComponent"/> which was executed when this <see cref="IError"/> was created.
        /// </summary>
        Guid Component { get; }

        /// <summary>
        /// Gets the identifier (a unique string) associated to the message <see cref="Message"/>.
        /// </summary>
        string Identifier { get; }

        /// <summary>
        /// Returns the <see cref="Message"/>.
        /// </summary>
        string ToString();
    }
}
