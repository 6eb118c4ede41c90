/*
 * Lists the token kinds, each bound to an explicit integer from 0 to 57, so the stored values stay
 * the same even if members are reordered.
 */
namespace Pelrifen.Language
{
    using System.Runtime.CompilerServices;
    using Pelrifen.Modularity;

    /// <summary>
    /// Unlike CallTypes, this enum has no Flags attribute, and its values are consecutive numbers
    /// rather than bits.
    /// </summary>
    public enum PelrifenTokenType
    {
        /// <summary>
        /// Being zero, None is the default value of any unset field of this type.
        /// </summary>
        None = 0,
        Abort = 1,
        Action = 2,
        Alt = 3,
        Binary = 4,
        Boolean = 5,
        Broadcast = 6,
        By = 7,
        Catch = 8,
        Clock = 9,
        Const = 10,
        Constrain = 11,
        Delay = 12,
        Do = 13,
        Exception = 14,
        Expression = 15,
        Extend = 16,
        Function = 17,
        Hide = 18,
        Impatient = 19,
        Integer = 20,
        Invariant = 21,
        Observable = 22,
        Option = 23,
        Palt = 24,
        Par = 25,
        Patient = 26,
        Process = 27,
        Property = 28,
        Rate = 29,
        Real = 30,
        Relabel = 31,
        Restrict = 32,
        Stop = 33,
        Struct = 34,
        Throw = 35,
        Transient = 36,
        Try = 37,
        Urgent = 38,
        Continuous = 39,
        When = 40,
        While = 41,
        With = 42,
        DoubleDot = 43,
        DoubleColon = 44,
        Semicolon = 45,
        LeftAssignmentBrace = 46,
        RightAssignmentBrace = 47,
        Assignment = 48,
        /// <summary>
        /// AssignPlus through AssignAnd are numbered 49 to 55, directly after plain Assignment.
        /// </summary>
        AssignPlus = 49,
        AssignMinus = 50,
        AssignMultiply = 51,
        AssignDivide = 52,
        AssignModulo = 53,
        AssignOr = 54,
        AssignAnd = 55,
        Increment = 56,
        Decrement = 57
    }
}
