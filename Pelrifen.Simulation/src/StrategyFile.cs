/*
 * Merges per-property scheduler traces into one text strategy file and gathers analysis results.
 * WriteStrategiesToFile opens the file for appending and, for each compiled property, writes a
 * property header. It then hands SortAndMergeSchedulerTraces a callback that prints each state
 * with its chosen action. Entry pairs a state with that action and compares by state alone,
 * optionally through an observable projection. Buffer holds a window of entries read from a range
 * of a binary reader and orders buffers by their front entry.
 */
using System.Buffers;
using System.Diagnostics;
using System.Runtime.CompilerServices;

using Pelrifen.Exploration;
using Pelrifen.Exploration.Compiled;
using Pelrifen.Modularity;
using Pelrifen.Schedulers;

namespace Pelrifen.Simulation;

static partial class StrategyFile<T> where T : struct, IState<T>
{
    /// <summary>
    /// Returns null if any property's merge returns null or an IOException occurs. The trace
    /// folders are deleted after each merge whatever its result, and operationState is marked
    /// completed on every path.
    /// </summary>
    public static AnalysisDataSet WriteStrategiesToFile(FileInfo schedulerFile, Network<T> network, CompiledPropertyConfiguration[] propertyConfigs, string experimentString, int? observableProjection, bool collectDiagnostics, OperationState operationState, LocationErrorHandler leh)
    {
        operationState.Status = "Writing scheduler file...";
        try
        {
            bool success = true;
            var stopwatch = Stopwatch.StartNew();
            var dataSet = new AnalysisDataSet("Strategy file");
            using (var fs = schedulerFile.Open(FileMode.Append, FileAccess.Write, FileShare.Read))
            using (var sw = new StreamWriter(fs))
            {
                // Local callback passed to each merge. It captures the writer and prints each
                // entry as a two-line State/Choice block under the current property header.
                void EntryHandler(ref Entry entry)
                {
                    sw.Write("  + State: ");
                    // The filter string is "observable" when a projection is given and empty
                    // otherwise.
                    sw.WriteLine(RuntimeLibrary.StateToStringFiltered(ref entry.State, network.StateVariables, null, null, null, observableProjection is not null ? "observable" : string.Empty, null));
                    sw.Write("    Choice: ");
                    sw.WriteLine(entry.Action);
                }

                // One child operation state per property, indexed like propertyConfigs.
                var opss = operationState.Bind(propertyConfigs.Length);
                for (int i = 0; i < propertyConfigs.Length; i++)
                {
                    var pc = propertyConfigs[i];
                    var ops = opss[i];
                    ops.Status = $"Writing scheduler file (\"{pc!.Name}\"){(experimentString is null ? string.Empty : " for " + experimentString)}...";
                    sw.WriteLine("+ Property: " + pc.Name);
                    var propertyDataSet = SortAndMergeSchedulerTraces(pc.SchedulerTracingFolder, EntryHandler, experimentString, pc.Name, observableProjection, collectDiagnostics, opss[i], leh);
                    // Deleting before checking the result means a failed merge still removes its
                    // folder; an IOException here is caught below and turns the whole call into
                    // null.
                    Directory.Delete(pc.SchedulerTracingFolder, true);
                    if (propertyDataSet is null) success = false;
                    else dataSet.AddDataSet(propertyDataSet);
                }
            }
            stopwatch.Stop();
            // The Time result covers all properties and is only added when every merge succeeded.
            if (success)
            {
                dataSet.AddResult(new AnalysisResult("Time", stopwatch.Elapsed.TotalSeconds, "s"));
                operationState.Progress = 1;
                return dataSet;
            }
            else return null;
        }
        catch (IOException)
        {
            return null;
        }
        finally
        {
            operationState.MarkCompleted();
        }
    }

    private delegate void EntryHandler(ref Entry entry);

    private struct Entry : IComparable<Entry>
    {
        public T State;
        public string? Action;

        /// <summary>
        /// Ordering uses only the states, so two entries with equal states and different actions
        /// compare as 0.
        /// </summary>
        public int CompareTo(ref Entry other)
        {
            return State.CompareTo(ref other.State);
        }
        public int CompareTo(ref Entry other, int projection)
        {
            return State.CompareTo(ref other.State, projection);
        }
        public int CompareTo(Entry other)
        {
            return State.CompareTo(ref other.State);
        }
        public override readonly string ToString()
        {
            return (Action ?? "NULL") + " in " + State.ToString();
        }
    }
    private partial class Buffer : IComparable<Buffer>
    {
        private readonly BinaryReader r;
        private long filePosition;
        private readonly long fileEndPosition;
        private readonly int? observableProjection;

        private readonly Entry[] entries;
        /// <summary>
        /// Stays at -1 until Load sets the window; IsEmpty is true while startIndex &gt;= endIndex.
        /// </summary>
        private int startIndex = -1;
        private int endIndex;

        private Entry lastEntry;

        public Buffer(BinaryReader r, long fileStartPosition, long fileEndPosition, long bufferSize, int? observableProjection)
        {
            this.r = r;
            this.filePosition = fileStartPosition;
            this.fileEndPosition = fileEndPosition;
            this.observableProjection = observableProjection;
            entries = new Entry[bufferSize];
            Load();
        }

        public ref Entry Peek() => ref entries[startIndex];
        public ref Entry Dequeue()
        {
            // Stays in the array while at least one more entry follows the returned one.
            if (startIndex < endIndex - 1) return ref entries[startIndex++];
            else
            {
                // The last buffered entry is copied out before Load runs, so the returned
                // reference points at lastEntry rather than at an array slot Load may overwrite.
                lastEntry = entries[startIndex];
                Load();
                return ref lastEntry;
            }
        }

        public bool IsEmpty => startIndex >= endIndex;

        /// <summary>
        /// A null other counts as greater, an empty buffer counts as less than a non-empty one, and
        /// two empty buffers are equal. With a projection, only the projected part of the front
        /// states is compared.
        /// </summary>
        public int CompareTo(Buffer? other)
        {
            if (other is null)
                return -1;
            else if (!IsEmpty && !other.IsEmpty)
                return observableProjection is null ? Peek().CompareTo(ref other.Peek()) : Peek().CompareTo(ref other.Peek(), observableProjection.Value);
            else if (IsEmpty && other.IsEmpty)
                return 0;
            else if (!IsEmpty)
                return 1;
            else
                return -1;
        }
    }
}
