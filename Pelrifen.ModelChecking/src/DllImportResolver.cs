/*
 * Maps the library names used in DllImport attributes to the paths found by each solver's
 * FindLibrary, so the native solvers load from configured or searched locations. Register installs
 * the resolver for this assembly once.
 */
using System.Reflection;
using System.Runtime.InteropServices;

namespace Pelrifen.ModelChecking
{
    internal static class DllImportResolver
    {
        private static bool isRegistered = false;

        public static void Register()
        {
            // The flag prevents a second SetDllImportResolver call, which the runtime rejects for
            // the same assembly.
            if (!isRegistered)
                NativeLibrary.SetDllImportResolver(typeof(DllImportResolver).Assembly, Resolve);
            isRegistered = true;
        }

        private static IntPtr Resolve(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
        {
            if (libraryName == "copt")
            {
                return NativeLibrary.Load(CoptSolver.FindLibrary());
            }

            if (libraryName == "cplex2211")
            {
                return NativeLibrary.Load(CplexSolver.FindLibrary());
            }

            if (libraryName == "gurobi110")
            {
                return NativeLibrary.Load(GurobiSolver.FindLibrary());
            }

            if (libraryName == "mosekxx10_2")
            {
                return NativeLibrary.Load(MosekSolver.FindLibrary());
            }

            // Returning zero for other names lets the runtime use its default search.
            return IntPtr.Zero;
        }
    }
}
