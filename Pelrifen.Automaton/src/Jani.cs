/*
 * Holds the fixed identifiers that tie the JANI input formalism and the JANI input toolchain to
 * each other.
 */
using System;

namespace Pelrifen.Automaton
{
    internal static class Jani
    {
        public static readonly Guid InputFormalismId = new Guid("08D31D85-FC23-4D84-A5C2-3D6658A5820B");

        public static readonly Guid InputToolchainId = new Guid("324BD7BC-D521-4683-97A6-F322A880558C");
    }
}
