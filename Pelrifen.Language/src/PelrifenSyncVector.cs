/*
 * Describes how the labels of several components combine into one result label. Position i of
 * Labels pairs with position i of Roles, and a null label means that position takes no part, shown
 * as — by ToString, e.g. (a, —) -> b. Equality and hashing ignore location and comment, and also
 * ignore the role at any position whose label is null.
 */
using System;
using System.Linq;
using System.Text;

using Pelrifen.Modularity;

namespace Pelrifen.Language
{
    public sealed class PelrifenSyncVector : IEquatable<PelrifenSyncVector>
    {
        private readonly PelrifenEdgeLabel[] labels;
        private readonly SyncRole[] syncRoles;
        private readonly PelrifenEdgeLabel result;
        private readonly SyncRole resultSyncRole;
        private readonly ILocation location;
        private readonly String comment;

        /// <summary>
        /// labels and syncRoles must have the same length, and no label may be
        /// PelrifenEdgeLabel.Silent, though null entries are allowed. The arrays are stored as
        /// given and returned by Labels and Roles, so their contents must stay unchanged while the
        /// vector serves as a hash key.
        /// </summary>
        public PelrifenSyncVector(PelrifenEdgeLabel[] labels, SyncRole[] syncRoles, PelrifenEdgeLabel result, SyncRole resultSyncRole, ILocation location, String comment = null)
        {
            if (labels == null)
                throw new ArgumentNullException("labels");
            if (syncRoles == null)
                throw new ArgumentNullException("syncRoles");
            if (result == null)
                throw new ArgumentNullException("result");
            if (location == null)
                throw new ArgumentNullException("location");
            if (labels.Length != syncRoles.Length)
                throw new ArgumentException();
            if (labels.Any(l => l == PelrifenEdgeLabel.Silent))
                throw new ArgumentException();
            this.labels = labels;
            this.syncRoles = syncRoles;
            this.result = result;
            this.resultSyncRole = resultSyncRole;
            this.location = location;
            this.comment = comment;
        }

        /// <summary>
        /// Starts from a constant plus the hashes of the result and its role, then folds in each
        /// position with two multiply-by-31 steps; a null label adds 0 for both its label and its
        /// role, matching Equals.
        /// </summary>
        public override int GetHashCode()
        {
            var hash = -221895335;
            if (result != null)
            {
                hash += result.GetHashCode();
                hash += resultSyncRole.GetHashCode();
            }
            for (int i = 0; i < labels.Length; i++)
            {
                hash = hash * 31 + (labels[i] == null ? 0 : labels[i].GetHashCode());
                hash = hash * 31 + (labels[i] == null ? 0 : syncRoles[i].GetHashCode());
            }
            return hash;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as PelrifenSyncVector);
        }

        /// <summary>
        /// Results are compared with the != operator, and roles only at positions whose labels are
        /// non-null; for labels (a, null) with roles (X, Y) against (X, Z), the two vectors are
        /// equal.
        /// </summary>
        public bool Equals(PelrifenSyncVector other)
        {
            if (other == null)
                return false;
            if (result != other.result)
                return false;
            if (result != null && resultSyncRole != other.resultSyncRole)
                return false;
            if (!labels.SequenceEqual(other.labels))
                return false;
            if (!syncRoles.Where((sr, i) => labels[i] != null).SequenceEqual(other.syncRoles.Where((sr, i) => other.labels[i] != null)))
                return false;
            return true;
        }

        public PelrifenEdgeLabel[] Labels { get { return this.labels; } }
        public SyncRole[] Roles { get { return this.syncRoles; } }
        public PelrifenEdgeLabel Result { get { return this.result; } }
        public SyncRole ResultRole { get { return this.resultSyncRole; } }
        public ILocation SourceLocation { get { return this.location; } }
        public String Comment { get { return this.comment; } }

        /// <summary>
        /// Prints the labels in order, with — for a null label, followed by the result's Name.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder("(");
            for (int i = 0; i < this.labels.Length; i++)
            {
                sb.Append(this.labels[i]?.Name ?? "—");
                if (i != this.labels.Length - 1)
                    sb.Append(", ");
            }
            sb.Append(") -> ");
            sb.Append(this.result.Name);
            return sb.ToString();
        }
    }
}
