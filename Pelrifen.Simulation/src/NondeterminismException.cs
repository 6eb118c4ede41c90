/*
 * Exceptions reporting that a choice between transitions was not determined, split into temporal
 * and structural kinds. Each transition is given as an array of per-component synchronisation
 * labels, or null for a delay transition. ToString builds one sentence from the message and the
 * labels that ToLabels derives from these arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Pelrifen.Modularity;

namespace Pelrifen.Simulation {
	internal abstract class NondeterminismException : Exception {
		private readonly string[][] synchronisations;

		protected NondeterminismException(string[][] synchronisations, string? message) : base(message) {
			if (synchronisations == null) {
				throw new ArgumentNullException(nameof(synchronisations));
			}

			// At least one transition must be a non-delay entry; an empty array or all-null
			// entries are rejected.
			if (synchronisations.Length == 0 || synchronisations.All(sync => sync == null)) {
				throw new ArgumentException();
			}

			this.synchronisations = synchronisations;
		}

		public abstract string Identifier { get; }
		public string[][] Synchronisations => this.synchronisations;
		public virtual Severity Severity => default;

		public override string ToString() {
			StringBuilder builder;
			if (string.IsNullOrEmpty(this.Message)) {
				builder = new StringBuilder("Encountered nondeterminism");
			} else {
				builder = new StringBuilder(this.Message);
				// Drops a trailing period so the appended label list and final period do not
				// produce two periods.
				if (this.Message[^1] == '.') {
					builder.Remove(builder.Length - 1, 1);
				}
			}

			var labels = this.ToLabels().ToList();
			// Joins labels as "a", "a and b" or "a, b and c", with "for" before a single label and
			// "between" before several.
			for (int i = 0; i < labels.Count; i++) {
				string label = labels[i];
				if (i == 0) {
					builder.Append(labels.Count == 1 ? " for " : " between ");
				}

				builder.Append(label ?? "delay");
				if (i < labels.Count - 2) {
					builder.Append(", ");
				} else if (i == labels.Count - 2) {
					builder.Append(" and ");
				}
			}

			return builder.Append('.').ToString();
		}

		public IEnumerable<string> ToLabels() {
			for (int transition = 0; transition < this.synchronisations.Length; transition++) {
				string[] multiwaySync = this.synchronisations[transition];
				// Null entries are delay transitions; for a non-null array, null entries are
				// components that take no part.
				if (multiwaySync == null) { //delay transition, not multiway
					yield return "delay";
				} else { //internal or multiway
					int oldUndoable = 0;
					string? lastLabel = null;
					var label = string.Empty;
					for (int j = 0; j < multiwaySync.Length; j++) {
						// Skips nulls and repeats of the previous label only; nulls do not reset
						// the previous label, so ["a", null, "a"] gives "a" while ["a", "b", "a"]
						// gives "a/b/a". The empty label is shown as τ.
						if (multiwaySync[j] != null && multiwaySync[j] != lastLabel) {
							lastLabel = multiwaySync[j];
							label += (multiwaySync[j] == string.Empty ? "τ" : multiwaySync[j]) + '/';
							oldUndoable++;
						}
					}

					// Removes the trailing '/' if any label was added; with none the label stays
					// empty.
					if (oldUndoable != 0) {
						label = label.Substring(0, label.Length - 1);
					}

					yield return label;
				}
			}
		}
	}

	internal sealed class TemporalNondeterminismException : NondeterminismException {
		private readonly DoubleIntervalSet timeConstraint;

		public TemporalNondeterminismException(string[][] synchronisations, DoubleIntervalSet timeConstraint)
			: base(synchronisations, "Encountered temporal nondeterminism.") {
			this.timeConstraint = timeConstraint;
		}

		public DoubleIntervalSet TimeConstraint => this.timeConstraint;
		public override string Identifier => string.Empty;
	}

	internal sealed class StructuralNondeterminismException : NondeterminismException {
		private readonly string? reason;

		public StructuralNondeterminismException(string[][] synchronisations, string? reason = null)
			: base(synchronisations, $"Encountered structural nondeterminism{(string.IsNullOrEmpty(reason) ? string.Empty : $" ({reason})")}.") {
			this.reason = reason;
		}

		public override string Identifier => string.Empty;
	}
}
