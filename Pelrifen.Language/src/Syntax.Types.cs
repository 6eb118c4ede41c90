using Pelrifen.Modularity;

namespace Pelrifen.Language
{
    #region Auxiliary definitions

    /// <summary>
    /// Represents different types of contexts in which expressions or processes can occur. This is merely a tag and
    /// does not enforce any kind of checking.
    /// </summary>
    public enum SyncMode
    {
        /// <summary>
        /// The expression does not occur in a synchronisations context.
        /// </summary>
        None,

        /// <summary>
        /// Represents a constraint, action declaration, or conjunctive/disjunctive condition (action parameter list) in Pelrifen 2.
        /// </summary>
        PelrifenPatient,

        /// <summary>
        /// Represents an event, action declaration, or conjunctive/disjunctive condition (action parameter list) in Pelrifen 2.
        /// </summary>
        PelrifenImpatient,

        /// <summary>
        /// Represents an action, declaration, or conjunctive/disjunctive condition (action parameter list) in Pelrifen 1.
        /// </summary>
        Binary,

        /// <summary>
        /// Represents an action, declaration, or conjunctive/disjunctive condition (action parameter list) in Pelrifen 1.
        /// </summary>
        Broadcast

    }

    /// <summary>
    /// Indicates the role of an action pattern in an action or constraint.
    /// </summary>
    public enum SyncRole
    {
        /// <summary>
        /// Represents an output action parameter or sent message action parameter.
        /// </summary>
        Send,

        /// <summary>
        /// Represents a synchronisation action parameter or action declaration in an action, a constraint, or a palt construct.
        /// </summary>
        Sync,

        /// <summary>
        /// Represents an input action parameter or received message action parameter.
        /// </summary>
        Receive
    }

    #endregion
}
