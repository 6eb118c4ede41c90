/*
 * Holds a scheduler class as an immutable set of six feature flags plus a discretisation count,
 * built directly, parsed from text or read from a binary stream. Parse accepts forms such as
 * "hist(l,v)/4" or "ml(t,e)". It returns null for any spec it can't read rather than throwing.
 * Serialize and Deserialize handle the seven fields in one fixed order, so the two must change
 * together. Equality and hashing use all seven fields, so equal specs collapse to one dictionary
 * key.
 */
using System;
using System.Globalization;
using System.IO;

namespace Pelrifen.Simulation
{
    public sealed class STASchedulerClass : IEquatable<STASchedulerClass>
    {
        public readonly bool UseHistory;
        public readonly bool UseLocation;
        public readonly bool UseValues;
        public readonly bool UseGlobalTime;
        public readonly bool UseExpirationTimes;
        public readonly bool UseExpirationOrder;
        public readonly int Discretisation;
        
        
        public STASchedulerClass(bool useHistory, bool useLocation, bool useValues, bool useGlobalTime, bool useExpirationTimes, bool useExpirationOrder, int discretisation)
        {
            // Parse and Deserialize both end in this constructor, so a discretisation of 0
            // reaching them surfaces as this exception rather than as null.
            if (discretisation < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(discretisation));
            }
            
            UseHistory = useHistory;
            UseLocation = useLocation;
            UseValues = useValues;
            UseGlobalTime = useGlobalTime;
            UseExpirationTimes = useExpirationTimes;
            UseExpirationOrder = useExpirationOrder;
            Discretisation = discretisation;
        }


        public static STASchedulerClass Parse(string spec)
        {
            if (spec == null) throw new ArgumentNullException(nameof(spec));
            
            // Lowercasing makes both the prefix and the flag letters case-insensitive, so
            // "HIST(L)" parses like "hist(l)".
            spec = spec.ToLowerInvariant();
            
            
            bool useHistory;
            
            // The prefix alone decides UseHistory; a spec starting with neither "hist(" nor "ml("
            // is rejected.
            if (spec.StartsWith("hist("))
            {
                useHistory = true;
                spec = spec.Substring(5);
            }
            else if (spec.StartsWith("ml("))
            {
                useHistory = false;
                spec = spec.Substring(3);
            }
            else
            {
                return null;
            }
            
            
            // Default used when the spec has no "/n" suffix after the closing parenthesis.
            int discretisation = 2;

            // Find the end of the automaton info
            if (spec.EndsWith(")"))
            {
                // A trailing ')' means there is no suffix, so only the parenthesis is stripped and
                // the default of 2 stays.
                spec = spec.Substring(0, spec.Length - 1);
            }
            else
            {
                // The text after the first ')' must be '/' plus digits. For "ml(l)/8" the prefix
                // is already gone, leaving "l)/8": parenIndex is 1, postSpec is "/8", spec becomes
                // "l" and discretisation 8.
                var parenIndex = spec.IndexOf(')');
                if (parenIndex == -1) return null;

                var postSpec = spec.Substring(parenIndex + 1);
                spec = spec.Substring(0, parenIndex);

                // Needs at least one character after the '/', so "ml(l)/" is rejected.
                if (postSpec.Length < 2) return null;
                if (postSpec[0] != '/') return null;

                // NumberStyles.None admits digits only, so "/+4", "/ 4" and values beyond Int32
                // range all fail TryParse and return null.
                if (!int.TryParse(postSpec.Substring(1), NumberStyles.None, CultureInfo.InvariantCulture, out discretisation)) return null;
            }
            

            bool useLocation = false;
            bool useValues = false;
            bool useGlobalTime = false;
            bool useExpirationTimes = false;
            bool useExpirationOrder = false;
            
            // RemoveEmptyEntries lets "hist()" yield all flags false and ignores doubled commas
            // like "l,,v". A blank entry such as "hist( )" is not empty, though, and is rejected
            // below once trimmed.
            var info = spec.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (var part in info)
            {
                var p = part.Trim();
                // Each entry must trim to exactly one letter. Repeating a letter, as in "l,l",
                // just sets the same flag twice.
                if (p.Length != 1) return null;

                switch (p[0])
                {
                    case 'l':
                        useLocation = true;
                        break;

                    case 'v':
                        useValues = true;
                        break;

                    case 't':
                        useGlobalTime = true;
                        break;

                    case 'e':
                        useExpirationTimes = true;
                        break;

                    case 'o':
                        useExpirationOrder = true;
                        break;

                    default:
                        // Any letter other than l, v, t, e or o rejects the whole spec.
                        return null;
                }
            }
            
            return new STASchedulerClass(useHistory, useLocation, useValues, useGlobalTime, useExpirationTimes, useExpirationOrder, discretisation);
        }


        /// <summary>
        /// BinaryWriter stores each bool as one byte and the int as four, so the record is always
        /// ten bytes in this order.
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

        public static STASchedulerClass Deserialize(BinaryReader reader)
        {
            var useHistory = reader.ReadBoolean();
            var useLocation = reader.ReadBoolean();
            var useValues = reader.ReadBoolean();
            var useGlobalTime = reader.ReadBoolean();
            var useExpirationTimes = reader.ReadBoolean();
            var useExpirationOrder = reader.ReadBoolean();
            // Values pass through the constructor, so a stored discretisation below 1 throws here.
            var discretisation = reader.ReadInt32();
            return new STASchedulerClass(useHistory, useLocation, useValues, useGlobalTime, useExpirationTimes, useExpirationOrder, discretisation);
        }


        public override bool Equals(object obj)
        {
            return Equals(obj as STASchedulerClass);
        }

        public bool Equals(STASchedulerClass other)
        {
            // && binds tighter than ||, so a reference match returns true at once. A null other
            // makes the whole expression false.
            return ReferenceEquals(this, other) || other != null &&
                UseHistory == other.UseHistory && UseLocation == other.UseLocation && UseValues == other.UseValues && 
                UseGlobalTime == other.UseGlobalTime && UseExpirationTimes == other.UseExpirationTimes && UseExpirationOrder == other.UseExpirationOrder &&
                Discretisation == other.Discretisation;
        }

        public override int GetHashCode()
        {
            // Packs the flags into bits 0–5; with only UseHistory and UseValues set, the code is 1
            // | 4 = 5.
            var boolValueCoded = (UseHistory ? 1 : 0) | (UseLocation ? 2 : 0) | (UseValues ? 4 : 0) | (UseGlobalTime ? 8 : 0) | (UseExpirationTimes ? 16 : 0) | (UseExpirationOrder ? 32 : 0);
            return (-949809335 + boolValueCoded) * 31 + Discretisation;
        }
    }
}
