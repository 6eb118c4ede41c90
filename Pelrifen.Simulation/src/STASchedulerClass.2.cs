/*
 * Holds an immutable set of six feature flags plus a discretisation count describing a scheduler
 * class, built directly, by parsing a text spec, or by reading back the binary form written by
 * Serialize. Parse strips a "hist(" or "ml(" prefix, an optional "/n" suffix and then
 * single-letter arguments, and returns null for malformed text instead of throwing, except for a
 * null spec or a zero discretisation. Serialize and Deserialize must keep the same field order,
 * six booleans then one Int32. Equals and GetHashCode both cover all seven fields, so instances
 * with equal settings behave as equal keys.
 */
using System;
using System.Linq;
using System.IO;
using System.Globalization;

namespace Pelrifen.Simulation {
    public sealed class STASchedulerClass : IEquatable<STASchedulerClass> {

        // scheduler class features
        public readonly bool UseHistory;
        public readonly bool UseLocation;
        public readonly bool UseValues;
        public readonly bool UseGlobalTime;
        public readonly bool UseExpirationTimes;
        public readonly bool UseExpirationOrder;

        // discretisation (at least 1)
        public readonly int Discretisation;

        public STASchedulerClass(bool useHistory, bool useLocation, bool useValues, bool useGlobalTime, bool useExpirationTimes, bool useExpirationOrder, int discretisation) {
            // A zero or negative discretisation is rejected here, so a parsed "/0" suffix makes
            // Parse throw rather than return null.
            if (discretisation < 1) throw new ArgumentOutOfRangeException("discretisation");
            UseHistory = useHistory;
            UseLocation = useLocation;
            UseValues = useValues;
            UseGlobalTime = useGlobalTime;
            UseExpirationTimes = useExpirationTimes;
            UseExpirationOrder = useExpirationOrder;
            Discretisation = discretisation;
        }

        // returns null or parses from a string like this (whitespace ignored around the letters):
        //   hist(l, v, t, e, o)/100
        // or ml(...) in place of hist(...); the "/n" discretisation suffix is optional.
        public static STASchedulerClass Parse(string spec) {

            if (spec == null) throw new ArgumentNullException("spec");
            // Lowercasing makes the prefix and letters case-insensitive, e.g. "HIST(L, V)" parses
            // like "hist(l, v)"; leading whitespace is not stripped, so " hist(l)" returns null.
            spec = spec.ToLowerInvariant();

            bool useHistory;
            if (spec.StartsWith("hist(")) {
                useHistory = true;
                spec = spec.Substring(5);
            } else if (spec.StartsWith("ml(")) {
                useHistory = false;
                spec = spec.Substring(3);
            } else {
                return null;
            }

            // Used when the spec has no "/n" suffix, e.g. "ml(l)" yields discretisation 2.
            int discretisation = 2;
            // A spec ending in ")" has no suffix; only the closing parenthesis is dropped, leaving
            // the argument list.
            if (spec.EndsWith(")")) {
                spec = spec.Substring(0, spec.Length - 1);
            } else {
                // Example "l, v)/100": idx is 4, discr becomes "/100", spec becomes "l, v", and
                // discretisation ends up 100; text after ")" that does not start with "/" returns
                // null.
                int idx = spec.IndexOf(')');
                if (idx == -1) return null;
                string discr = spec.Substring(idx + 1);
                spec = spec.Substring(0, idx);
                // At least one character must follow the slash; NumberStyles.None then rejects
                // signs, spaces and separators, so "/-1" or "/ 5" return null.
                if (discr.Length < 2 || discr[0] != '/') return null;
                if (!int.TryParse(discr.Substring(1), NumberStyles.None, CultureInfo.InvariantCulture, out discretisation)) {
                    return null;
                }
            }

            bool l = false;
            bool v = false;
            bool t = false;
            bool e = false;
            bool o = false;
            // Empty pieces are dropped, so "hist()" gives all features off and "l,,v" is accepted;
            // repeated letters just set the same flag again, while "hist( )" returns null because
            // its blank piece trims to length zero.
            foreach (var arg in spec.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)) {
                string s = arg.Trim();
                if (s.Length != 1) return null;
                switch (s[0]) {
                    case 'l': l = true; break;
                    case 'v': v = true; break;
                    case 't': t = true; break;
                    case 'e': e = true; break;
                    case 'o': o = true; break;
                    default: return null;
                }
            }

            return new STASchedulerClass(useHistory, l, v, t, e, o, discretisation);
        }

        /// <summary>
        /// Deserialize reads these fields back in this exact order, so both methods must change
        /// together.
        /// </summary>
        public void Serialize(BinaryWriter writer) {
            writer.Write(UseHistory);
            writer.Write(UseLocation);
            writer.Write(UseValues);
            writer.Write(UseGlobalTime);
            writer.Write(UseExpirationTimes);
            writer.Write(UseExpirationOrder);
            writer.Write(Discretisation);
        }

        public static STASchedulerClass Deserialize(BinaryReader reader) {
            // C# evaluates arguments left to right, so the reads match the constructor parameter
            // order, and the constructor check still applies to the stored discretisation.
            return new STASchedulerClass(
                reader.ReadBoolean(), reader.ReadBoolean(), reader.ReadBoolean(), reader.ReadBoolean(), reader.ReadBoolean(), reader.ReadBoolean(), reader.ReadInt32()
            );
        }

        public override bool Equals(object obj) {
            return Equals(obj as STASchedulerClass);
        }

        public bool Equals(STASchedulerClass other) {
            // The first test is a reference comparison, since no equality operator is defined, and
            // short-circuits for the same instance.
            return this == other || (other != null && UseHistory == other.UseHistory && UseLocation == other.UseLocation && UseValues == other.UseValues && UseGlobalTime == other.UseGlobalTime && UseExpirationTimes == other.UseExpirationTimes && UseExpirationOrder == other.UseExpirationOrder && Discretisation == other.Discretisation);
        }

        public override int GetHashCode() {
            // Each flag sets its own bit, e.g. UseHistory and UseValues alone give 1 | 4 = 5.
            int boolCode =
                (UseHistory ? 1 : 0) |
                (UseLocation ? 2 : 0) |
                (UseValues ? 4 : 0) |
                (UseGlobalTime ? 8 : 0) |
                (UseExpirationTimes ? 0x10 : 0) |
                (UseExpirationOrder ? 0x20 : 0);
            // Mixing the flag bits with Discretisation keeps equal instances, which agree on all
            // seven fields, on equal hash codes.
            return (-949809335 + boolCode) * 31 + Discretisation;
        }

    }
}
