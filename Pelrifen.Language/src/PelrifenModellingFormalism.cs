using System;

namespace Pelrifen.Language {
    /// <summary>
    /// Describes the Pelrifen modelling formalism, whose input is the Pelrifen input formalism.
    /// </summary>
    public sealed class PelrifenModellingFormalism : Pelrifen.Modularity.IModellingFormalism {
        private const string name = "Pelrifen";

        public Guid InputFormalism {
            get { return PelrifenComponents.PelrifenInputFormalism; }
        }

        public Guid Id {
            get { return PelrifenComponents.PelrifenModellingFormalism; }
        }

        public string Name {
            get { return name; }
        }
    }
}
