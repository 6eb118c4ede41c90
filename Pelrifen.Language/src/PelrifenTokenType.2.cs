using System;
using Pelrifen.Expressions;
using Pelrifen;
using ExplicitAssignment = Pelrifen.Expressions.Assignment;

namespace Pelrifen.Language
{
    #region Base classes

    /// <summary>
    /// Represents the different token (or lexeme) types in the Pelrifen language.
    /// </summary>
    public enum PelrifenTokenType
    {
        /// <summary>
        /// The element represents no type.
        /// </summary>
        None,

        /// <summary>
        /// The element represents the "abort" keyword tokens.
        /// </summary>
        Abort,

        /// <summary>
        /// The element represents the "action" keyword tokens.
        /// </summary>
        Action,

        /// <summary>
        /// The element represents the "alt" keyword tokens.
        /// </summary>
        Alt,

        /// <summary>
        /// The element represents the "binary" keyword tokens.
        /// </summary>
        Binary,

        /// <summary>
        /// The element represents the "boolean" keyword tokens.
        /// </summary>
        Boolean,

        /// <summary>
        /// The element represents the "broadcast" keyword tokens.
        /// </summary>
        Broadcast,

        /// <summary>
        /// The element represents the "by" keyword tokens.
        /// </summary>
        By,

        /// <summary>
        /// The element represents the "catch" keyword tokens.
        /// </summary>
        Catch,

        /// <summary>
        /// The element represents the "clock" keyword tokens.
        /// </summary>
        Clock,

        /// <summary>
        /// The element represents the "const" keyword tokens.
        /// </summary>
        Const,

        /// <summary>
        /// The element represents the "constrain" keyword tokens.
        /// </summary>
        Constrain,

        /// <summary>
        /// The element represents the "delay" keyword tokens.
        /// </summary>
        Delay,

        /// <summary>
        /// The element represents the "do" keyword tokens.
        /// </summary>
        Do,

        /// <summary>
        /// The element represents the "exception" keyword tokens.
        /// </summary>
        Exception,

        /// <summary>
        /// The element represents the "extend" keyword tokens.
        /// </summary>
        Extend,

        /// <summary>
        /// The element represents the "function" keyword tokens.
        /// </summary>
        Function,

        /// <summary>
        /// The element represents the "hide" keyword tokens.
        /// </summary>
        Hide,

        /// <summary>
        /// The element represents the "impatient" keyword tokens.
        /// </summary>
        Impatient,

        /// <summary>
        /// The element represents the "int" keyword tokens.
        /// </summary>
        Integer,

        /// <summary>
        /// The element represents the "invariant" keyword tokens.
        /// </summary>
        Invariant,

        /// <summary>
        /// The element represents the "option" keyword tokens.
        /// </summary>
        Option,

        /// <summary>
        /// The element represents the "palt" keyword tokens.
        /// </summary>
        Palt,

        /// <summary>
        /// The element represents the "par" keyword tokens.
        /// </summary>
        Par,

        /// <summary>
        /// The element represents the "patient" keyword tokens.
        /// </summary>
        Patient,

        /// <summary>
        /// The element represents the "process" keyword tokens.
        /// </summary>
        Process,

        /// <summary>
        /// The element represents the "property" keyword tokens.
        /// </summary>
        Property,

        /// <summary>
        /// The element represents the "rate" keyword tokens.
        /// </summary>
        Rate,

        /// <summary>
        /// The element represents the "real" keyword tokens.
        /// </summary>
        Real,

        /// <summary>
        /// The element represents the "relabel" keyword tokens.
        /// </summary>
        Relabel,

        /// <summary>
        /// The element represents the "restrict" keyword tokens.
        /// </summary>
        Restrict,

        /// <summary>
        /// The element represents the "stop" keyword tokens.
        /// </summary>
        Stop,

        /// <summary>
        /// The element represents the "struct" keyword tokens.
        /// </summary>
        Struct,

        /// <summary>
        /// The element represents the "throw" keyword tokens.
        /// </summary>
        Throw,

        /// <summary>
        /// The element represents the "transient" keyword tokens.
        /// </summary>
        Transient,

        /// <summary>
        /// The element represents the "try" keyword tokens.
        /// </summary>
        Try,

        /// <summary>
        /// The element represents the "urgent" keyword tokens.
        /// </summary>
        Urgent,

        /// <summary>
        /// The element represents the "continuous" keyword tokens.
        /// </summary>
        Continuous,

        /// <summary>
        /// The element represents the "when" keyword tokens.
        /// </summary>
        When,

        /// <summary>
        /// The element represents the "while" keyword tokens.
        /// </summary>
        While,

        /// <summary>
        /// The element represents the "with" keyword tokens.
        /// </summary>
        With,

        /// <summary>
        /// The element represents the ".." operator tokens.
        /// </summary>
        DoubleDot,

        /// <summary>
        /// The element represents the "::" operator tokens.
        /// </summary>
        DoubleColon,

        /// <summary>
        /// The ";" unit operator.
        /// </summary>
        Semicolon,

        /// <summary>
        /// The element represents the "{=" operator tokens.
        /// </summary>
        LeftAssignmentBrace,

        /// <summary>
        /// The element represents the "=}" operator tokens.
        /// </summary>
        RightAssignmentBrace,

        /// <summary>
        /// The element represents the "=" operator tokens.
        /// </summary>
        Assignment,

        /// <summary>
        /// The element represents the "+=" operator tokens.
        /// </summary>
        AssignPlus,

        /// <summary>
        /// The element represents the "-=" operator tokens.
        /// </summary>
        AssignMinus,

        /// <summary>
        /// The element represents the "*=" operator tokens.
        /// </summary>
        AssignMultiply,

        /// <summary>
        /// The element represents the "/=" operator tokens.
        /// </summary>
        AssignDivide,

        /// <summary>
        /// The element represents the "%=" operator tokens.
        /// </summary>
        AssignModulo,

        /// <summary>
        /// The element represents the "|=" operator tokens.
        /// </summary>
        AssignOr,

        /// <summary>
        /// The element represents the "&amp;=" operator tokens.
        /// </summary>
        AssignAnd,

        /// <summary>
        /// The element represents the "++" operator tokens.
        /// </summary>
        Increment,

        /// <summary>
        /// The element represents the "--" operator tokens.
        /// </summary>
        Decrement
    }
    #endregion
}
