/*
 * Expands one non-silent PelrifenEdgeLabel into up to three automaton EdgeLabels, chosen by its
 * sync mode. A role that the mode does not produce is held as null. The indexer, the Labels
 * sequence, the named properties and the reverse mapping all read these same three fields, which
 * are fixed at construction. Equality and hashing cover the source label together with all three
 * derived labels.
 */
using System;
using System.Collections.Generic;
using Pelrifen.Automaton;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Language
{
    public struct PelrifenEdgeLabelMapping : IEquatable<PelrifenEdgeLabelMapping>
    {
        private readonly PelrifenEdgeLabel pelrifenEdgeLabel;
        private readonly EdgeLabel sendLabel;
        private readonly EdgeLabel syncLabel;
        private readonly EdgeLabel receiveLabel;

        /// <summary>
        /// Rejects null and the shared Silent instance, since the silent label must not be split
        /// into roles. When no location is given, the derived labels take the source label's
        /// location.
        /// </summary>
        public PelrifenEdgeLabelMapping(PelrifenEdgeLabel pelrifenEdgeLabel, ILocation location = null)
        {
            if (pelrifenEdgeLabel == null)
                throw new ArgumentNullException(nameof(pelrifenEdgeLabel));
            if (pelrifenEdgeLabel == PelrifenEdgeLabel.Silent)
                throw new ArgumentException();

            this.pelrifenEdgeLabel = pelrifenEdgeLabel;
            if (location == null)
                location = pelrifenEdgeLabel.Location;

            // Example: a binary label "a" yields "a!", "a" and "a?"; a broadcast label "a" yields
            // only "a!" and "a?".
            switch (pelrifenEdgeLabel.SyncMode)
            {
                case SyncMode.Binary:
                    sendLabel = new EdgeLabel(pelrifenEdgeLabel.Name + "!", location, null);
                    syncLabel = new EdgeLabel(pelrifenEdgeLabel.Name, location, null);
                    receiveLabel = new EdgeLabel(pelrifenEdgeLabel.Name + "?", location, null);
                    break;
                case SyncMode.Broadcast:
                    sendLabel = new EdgeLabel(pelrifenEdgeLabel.Name + "!", location, null);
                    syncLabel = null;
                    receiveLabel = new EdgeLabel(pelrifenEdgeLabel.Name + "?", location, null);
                    break;
                // The patient, impatient and None modes, and any other value, get only a plain
                // sync label with the bare name.
                default:
                    sendLabel = null;
                    syncLabel = new EdgeLabel(pelrifenEdgeLabel.Name, location, null);
                    receiveLabel = null;
                    break;
            }
        }

        /// <summary>
        /// Any role other than Send or Sync returns the receive label. A role that the mode did not
        /// produce returns null, for example Sync on a broadcast label.
        /// </summary>
        public EdgeLabel this[SyncRole role]
        {
            get
            {
                switch (role)
                {
                    case SyncRole.Send:
                        return sendLabel;
                    case SyncRole.Sync:
                        return syncLabel;
                    default:
                        return receiveLabel;
                }
            }
        }

        /// <summary>
        /// Yields the non-null labels in the order send, sync, receive, so a binary label gives
        /// three and the other modes fewer.
        /// </summary>
        public IEnumerable<EdgeLabel> Labels
        {
            get
            {
                if (sendLabel != null)
                    yield return sendLabel;
                if (syncLabel != null)
                    yield return syncLabel;
                if (receiveLabel != null)
                    yield return receiveLabel;
            }
        }

        /// <summary>
        /// Adds one entry for each non-null derived label, mapping it back to the source label and
        /// its role. Under the IDictionary contract, Add throws when a key already exists, so
        /// filling one dictionary from several mappings needs distinct derived labels.
        /// </summary>
        public void GetReverseMapping(IDictionary<EdgeLabel, Pair<PelrifenEdgeLabel, SyncRole>> reverseEdgeLabels)
        {
            if (sendLabel != null)
                reverseEdgeLabels.Add(sendLabel,
                                      Pair.Create(pelrifenEdgeLabel, SyncRole.Send));
            if (syncLabel != null)
                reverseEdgeLabels.Add(syncLabel,
                                      Pair.Create(pelrifenEdgeLabel, SyncRole.Sync));
            if (receiveLabel != null)
                reverseEdgeLabels.Add(receiveLabel,
                                      Pair.Create(pelrifenEdgeLabel, SyncRole.Receive));
        }

        /// <summary>
        /// Starts from a fixed seed and adds the source label's hash. It then folds in each
        /// non-null derived label as result*31 plus its hash.
        /// </summary>
        public override int GetHashCode()
        {
            int result = 0x7DE0548;
            result += pelrifenEdgeLabel.GetHashCode();
            if (sendLabel != null)
                result = result*0x1F + sendLabel.GetHashCode();
            if (syncLabel != null)
                result = result*0x1F + syncLabel.GetHashCode();
            if (receiveLabel != null)
                result = result*0x1F + receiveLabel.GetHashCode();
            return result;
        }

        /// <summary>
        /// The unboxing cast throws for null or for an object of another type, and the catch turns
        /// that into false.
        /// </summary>
        public override bool Equals(object obj)
        {
            try
            {
                return Equals((PelrifenEdgeLabelMapping) obj);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Each field is compared with ==, so two mappings are equal only when all four fields
        /// compare equal under that operator.
        /// </summary>
        public bool Equals(PelrifenEdgeLabelMapping other)
        {
            return pelrifenEdgeLabel == other.pelrifenEdgeLabel &&
                   sendLabel == other.sendLabel &&
                   syncLabel == other.syncLabel &&
                   receiveLabel == other.receiveLabel;
        }

        public EdgeLabel SendLabel { get { return sendLabel; } }
        public EdgeLabel SyncLabel { get { return syncLabel; } }
        public EdgeLabel ReceiveLabel { get { return receiveLabel; } }
    }
}
