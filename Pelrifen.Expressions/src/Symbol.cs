namespace Pelrifen.Expressions {
    using Pelrifen.Modularity;

    /// <summary>
    /// Represents a function or variable.
    /// </summary>
    public abstract class Symbol : ISourceElement {
        private readonly string name;
        private readonly ILocation location;

        /// <summary>
        /// Neither the name nor the location is checked for null here. Built-in distributions rely
        /// on this to pass a null location.
        /// </summary>
        public Symbol(string name, ILocation location) {
            this.name = name;
            this.location = location;
        }

        /// <summary>
        /// Gets the name of the symbol.
        /// </summary>
        public string Name {
            get { return name; }
        }

        public ILocation Location {
            get { return location; }
        }

        /// <summary>
        /// A symbol prints as its bare name.
        /// </summary>
        public override string ToString() {
            return name;
        }
    }
}
