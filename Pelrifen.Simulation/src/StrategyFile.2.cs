/*
 * Merges per-property scheduler traces into one human-readable strategy file. Entries pair a model
 * state with the chosen action and are ordered only by their state, optionally projected to its
 * observable part. Buffer reads a slice of a binary trace file in blocks and exposes the next
 * entry, and buffers compare by their head entries for merging. WriteStrategiesToFile appends one
 * section per property, passes a writer callback into the sort-and-merge step, and returns timing
 * statistics or null.
 */
using Pelrifen.Collections;
using Pelrifen.Exploration;
using Pelrifen.Exploration.Compiled;
using Pelrifen.Expressions.Parsing;
using Pelrifen.Modularity;
using Pelrifen.Serialization;
using Pelrifen.Serialization.Buffer;
using Pelrifen.Serialization.Threading;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;

namespace Pelrifen.Simulation
{
    internal static partial class StrategyFile<T> where T : struct, IState<T>
    {
        /// <summary>
        /// The action plays no part in ordering, so two entries with equal states compare as 0
        /// whatever their actions.
        /// </summary>
        private struct Entry : IComparable<Entry>
        {
            public T State;
            public string Action;

            public int CompareTo(ref Entry other)
            {
                return State.CompareTo(ref other.State);
            }
            /// <summary>
            /// projection is passed to the state's comparison; Buffer uses it to compare only the
            /// observable part.
            /// </summary>
            public int CompareTo(ref Entry other, int projection)
            {
                return State.CompareTo(ref other.State, projection);
            }

            /// <summary>
            /// Non-ref overload required by IComparable. It compares its own copy of other.
            /// </summary>
            public int CompareTo(Entry other)
            {
                return State.CompareTo(ref other.State);
            }

            public override readonly string ToString()
            {
                return (Action ?? "NULL") + " in " + State.ToString();
            }
        }

        /// <summary>
        /// Takes entries by ref, so large state structs are handed over without copying.
        /// </summary>
        private delegate void EntryHandler(ref Entry entry);

        private partial class Buffer : IComparable<Buffer>
        {
            private readonly BinaryReader r;
            private long filePosition;
            private readonly long fileEndPosition;
            private readonly int? observableProjection;

            /// <summary>
            /// Holds -1 until Load sets the window. The valid entries are those from startIndex up
            /// to but not including endIndex.
            /// </summary>
            private int startIndex = -1;
            private readonly Entry[] entries;
            private int endIndex;

            private Entry lastEntry;

            /// <summary>
            /// bufferSize sets the array length and so the most entries held at once. The
            /// constructor loads immediately, so Peek works at once on a non-empty range.
            /// </summary>
            public Buffer(BinaryReader r, long fileStartPosition, long fileEndPosition, long bufferSize, int? observableProjection)
            {
                this.r = r;
                this.filePosition = fileStartPosition;
                this.fileEndPosition = fileEndPosition;
                this.observableProjection = observableProjection;
                this.entries = new Entry[bufferSize];

                Load();
            }

            /// <summary>
            /// Valid only while IsEmpty is false. The returned ref points into the array and
            /// changes when it is reloaded.
            /// </summary>
            public ref Entry Peek()
            {
                return ref entries[startIndex];
            }

            /// <summary>
            /// While more than one entry remains, returns a ref into the array and advances. The
            /// last entry is first copied into lastEntry because Load may overwrite the array, so
            /// the returned ref stays valid until the next reload.
            /// </summary>
            public ref Entry Dequeue()
            {
                if (this.startIndex < endIndex - 1) return ref entries[startIndex++];

                lastEntry = entries[startIndex];
                Load();

                return ref lastEntry;
            }

            public bool IsEmpty { get { return startIndex >= endIndex; } }

            /// <summary>
            /// A null other sorts this buffer first (-1). Two non-empty buffers compare by their
            /// head entries. An empty buffer compares lower than a non-empty one, and two empty
            /// buffers are equal.
            /// </summary>
            public int CompareTo(Buffer other)
            {
                if (other == null) return -1;

                if (!this.IsEmpty && !other.IsEmpty)
                {
                    if (observableProjection != null)
                    {
                        return Peek().CompareTo(ref other.Peek(), observableProjection.Value);
                    }
                    else
                    {
                        return Peek().CompareTo(ref other.Peek());
                    }
                }
                else if (this.IsEmpty && other.IsEmpty) return 0;
                else if (!this.IsEmpty) return 1;
                else return -1;
            }
        }

        /// <summary>
        /// Returns statistics only when every property merged successfully. It returns null if any
        /// merge returned null or an IOException occurred. operationState is always marked
        /// completed.
        /// </summary>
        public static AnalysisDataSet WriteStrategiesToFile(FileInfo schedulerFile, Network<T> network, CompiledPropertyConfiguration[] propertyConfigs, string experimentString, int? observableProjection, bool collectDiagnostics, OperationState operationState, LocationErrorHandler leh)
        {
            operationState.Status = "Writing scheduler file...";

            try
            {
                bool success = true;

                var sw = Stopwatch.StartNew();

                var ads = new AnalysisDataSet("Strategy file");
                // Appends, so earlier content in the file is kept. FileShare.Read lets others read
                // while writing.
                using (var fs = schedulerFile.Open(FileMode.Append, FileAccess.Write, FileShare.Read))
                using (var sw2 = new StreamWriter(fs))
                {
                    // Each entry becomes two indented lines, "+ State:" and "Choice:". A non-null
                    // observableProjection passes the "observable" filter, so only the observable
                    // variables are printed.
                    void WriteEntry(ref Entry entry)
                    {
                        sw2.Write("  + State: ");
                        sw2.WriteLine(RuntimeLibrary.StateToStringFiltered(ref entry.State, network.StateVariables, null, null, null, observableProjection == null ? string.Empty : "observable", null));
                        sw2.Write("    Choice: ");
                        sw2.WriteLine(entry.Action);
                    }

                    EntryHandler eh = WriteEntry;

                    // Splits progress reporting into one child state per property.
                    var opStates = operationState.Bind(propertyConfigs.Length);

                    for (int i = 0; i < propertyConfigs.Length; i++)
                    {
                        var propertyConfig = propertyConfigs[i];
                        var opState = opStates[i];

                        opState.Status = $"Writing scheduler file (\"{propertyConfig.Name}\"){(experimentString == null ? string.Empty : " for " + experimentString)}...";

                        // Starts each property's section before its entries are written through
                        // eh.
                        sw2.WriteLine("+ Property: " + propertyConfig.Name);

                        var propertyStatistics = SortAndMergeSchedulerTraces(propertyConfig.SchedulerTracingFolder, eh, experimentString, propertyConfig.Name, observableProjection, collectDiagnostics, opStates[i], leh);
                        // The trace folder is deleted right after merging, even when the merge
                        // failed.
                        Directory.Delete(propertyConfig.SchedulerTracingFolder, true);

                        // A failed property does not stop later ones, but it makes the whole call
                        // return null.
                        if (propertyStatistics == null)
                            success = false;
                        else
                            ads.AddDataSet(propertyStatistics);
                    }
                }
                // The time reported covers writing all properties.
                sw.Stop();

                if (success)
                {
                    ads.AddResult(new AnalysisResult("Time", sw.Elapsed.TotalSeconds, "s", null));

                    operationState.Progress = 1.0f;

                    return ads;
                }
            }
            catch (IOException)
            {
                
            }
            finally
            {
                operationState.MarkCompleted();
            }

            // Reached after a failed property or a caught IOException.
            return null;
        }
    }
}
