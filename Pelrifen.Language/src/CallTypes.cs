/*
 * Flag set for how a call is made; Normal is zero and the other values are distinct bits that
 * combine.
 */
namespace Pelrifen.Language
{
    using System;
    using System.Runtime.CompilerServices;
    using Pelrifen.Modularity;

    [Flags]
    public enum CallTypes
    {
        Normal = 0,
        TailRecursive = 1,
        Guarded = 2,
        CoImmediate = 4
    }
}
