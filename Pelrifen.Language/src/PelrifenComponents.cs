using Pelrifen.Modularity;

namespace Pelrifen.Language {
    /// <summary>
    /// Components that deal with the Pelrifen language.
    /// </summary>
    public sealed class PelrifenComponents: IPlugin {
        /// <summary>
        /// Generic Pelrifen modelling formalism.
        /// </summary>
        public static readonly System.Guid PelrifenModellingFormalism =
            new System.Guid("D10B5CF3-A4A6-4E29-A110-BC46B018D0EF");

        /// <summary>
        /// Pelrifen modelling formalism for input files.
        /// </summary>
        public static readonly System.Guid PelrifenInputFormalism =
            new System.Guid("BC4B1A96-D777-4482-888B-390E7A456446");

        /// <summary>
        /// Toolchain that reads Pelrifen input files.
        /// </summary>
        public static readonly System.Guid PelrifenInputToolchain =
            new System.Guid("41F25138-8099-48C4-AB22-A424F1CC3EBF");

        /// <summary>
        /// Toolchain that writes Pelrifen input files.
        /// </summary>
        public static readonly System.Guid PelrifenOutputToolchain =
            new System.Guid("1A0AC6E9-9F27-4FA0-A060-CBFC2106F447");

        /// <summary>
        /// Conversion from Pelrifen to NSHA.
        /// </summary>
        public static readonly System.Guid PelrifenToNSHAConversion =
            new System.Guid("EE9B756F-4AD5-4321-AEE7-A7CE562A73F2");

        /// <summary>
        /// Conversion from NSHA to Pelrifen.
        /// </summary>
        public static readonly System.Guid NSHAToPelrifenConversion =
            new System.Guid("1561B374-BB59-4566-AB7D-0836B68B9AC8");

        /// <summary>
        /// The static tail recursion restriction.
        /// </summary>
        public static readonly System.Guid TailRecursiveRestriction =
            new System.Guid("90F72730-7199-41AA-A9D8-DBBBC4F27420");

        /// <summary>
        /// Plugin instance for the Pelrifen components.
        /// </summary>
        public static readonly IPlugin Plugin = new PelrifenComponents();

        /// <summary>
        /// The constructor is private so that Plugin stays the only instance handed to the host.
        /// </summary>
        private PelrifenComponents() {
        }

        /// <summary>
        /// Retrieves the ID of the plugin.
        /// </summary>
        public System.Guid Id {
            get {
                // The plugin identifier is fixed so that the host can recognise this plugin across
                // runs; it must never coincide with any component identifier declared above.
                return new System.Guid("D4E705D7-73D0-4610-A3B1-52FC39706046");
            }
        }

        /// <summary>
        /// Retrieve the collection of components contained in this plugin.
        /// </summary>
        /// <returns>
        /// A collection containing all components contained in this plugin.
        /// </returns>
        public System.Collections.Generic.IEnumerable<IComponent> Components {
            get {
                // Components are yielded lazily in this order; the formalisms come before the
                // toolchains and conversions that refer to them.
                yield return new PelrifenModellingFormalism();
                yield return new PelrifenInputFormalism();
                yield return new PelrifenInputToolchain();
                yield return new PelrifenOutputToolchain();
                yield return new PelrifenToNSHAConversion();
                yield return new NSHAToPelrifenConversion();
                // Each enumeration creates fresh component instances, so callers that compare
                // components should use their identifiers rather than object identity.
                yield return new TailRecursiveRestriction();
            }
        }
    }
}
