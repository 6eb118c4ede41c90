/*
 * Immutable named token that remembers where it was declared. Equality compares names only, so two
 * tokens with the same name but different locations are equal and hash alike.
 */
using System;
using Pelrifen.Modularity;

namespace Pelrifen.Xsadf
{
    public sealed class ControlToken : IEquatable<ControlToken>
    {
        private readonly string name;
        private readonly ILocation location;

        public ControlToken(string name, ILocation location)
        {
            if (name == null)
                throw new ArgumentNullException("name");
            // Empty names are refused as well as null.
            if (name.Length == 0)
                throw new ArgumentException();
            if (location == null)
                throw new ArgumentNullException("location");
            this.name = name;
            this.location = location;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ControlToken);
        }

        public bool Equals(ControlToken other)
        {
            // Location plays no part here, which keeps Equals in line with GetHashCode, since that
            // also reads only the name.
            return other != null && other.name == name;
        }

        public override int GetHashCode()
        {
            return name.GetHashCode() * 7907;
        }

        public string Name
        {
            get { return name; }
        }

        public ILocation Location
        {
            get { return location; }
        }
    }
}
