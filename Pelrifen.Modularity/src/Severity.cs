namespace Pelrifen.Modularity
{
    /// <summary>
    /// Describes the severity of an error.
    /// </summary>
    public enum Severity : byte
    {
        /// <summary>
        /// Represents an error severity level.
        /// </summary>
        Error = 0,

        /// <summary>
        /// Represents a warning severity level.
        /// </summary>
        Warning = 1,

        /// <summary>
        /// Represents an information severity level.
        /// </summary>
        Info = 2,

        // Other names that callers use for the three levels.
        Fatal = Error, Critical = Error, CriticalError = Error, ModelError = Error, Unsupported = Error, FourStars = Error,
        Major = Warning,
        Information = Info, Informational = Info, Debug = Info, Remark = Info, Message = Info, MessageHint = Info, Minor = Info
    }
}
