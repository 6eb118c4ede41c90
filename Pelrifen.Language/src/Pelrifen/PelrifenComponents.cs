/*
 * Holds fixed GUID identifiers for modelling and input formalisms, an input toolchain, a
 * restriction and a conversion, so other code can refer to them.
 */
using System;

namespace Pelrifen
{
    public static class PelrifenComponents
    {
        /// <summary>
        /// These are static readonly because a Guid cannot be a compile-time constant.
        /// </summary>
        public static readonly Guid PelrifenModellingFormalism = new Guid("D10B5CF3-A4A6-4E29-A110-BC46B018D0EF");
        public static readonly Guid PelrifenInputFormalism = new Guid("BC4B1A96-D777-4482-888B-390E7A456446");
        public static readonly Guid PelrifenInputToolchain = new Guid("41F25138-8099-48C4-AB22-A424F1CC3EBF");
        public static readonly Guid TailRecursiveRestriction = new Guid("90F72730-7199-41AA-A9D8-DBBBC4F27420");
        public static readonly Guid NSHAToPelrifenConversion = new Guid("1561B374-BB59-4566-AB7D-0836B68B9AC8");
    }
}
