/*
 * Sorts the decisions traced into a folder by state with an external merge sort and hands each
 * distinct state once to the entry handler. Phase one reads every *.bin trace, where each record
 * starts with a marker byte, and fills a reused array. It sorts each full or final array and
 * appends it as a run to a scratch file, recording the byte range of each run. Phase two wraps
 * each range in a Buffer over one shared reader and repeatedly takes the smallest head entry, so
 * equal states arrive one after another and collapse to the first. The scratch file is removed in
 * every outcome.
 */
using System.Globalization;
using System.Text;

using Pelrifen.Exploration;
using Pelrifen.Modularity;

namespace Pelrifen.Simulation;

static partial class StrategyFile<T> where T : struct, IState<T>
{
    /// <summary>
    /// Entries per sorted run: 150,000 decisions give runs of 65,536, 65,536 and 18,928 entries, so
    /// three segments.
    /// </summary>
    private const int ChunkSize = 1 << 16;
    /// <summary>
    /// Passed to each merge Buffer; Load refills at most entries.Length entries per read.
    /// </summary>
    private const int BufferSize = 1 << 10;

    /// <summary>
    /// Reads the decisions that the workers traced into the folder (one file per thread, as
    /// StrategyTraceStreamObserver writes them), sorts them by state in chunks that are written to
    /// a scratch file, and merges the chunks, handing each state once to the entry handler.
    /// Returns the statistics, or null on an error (reported through leh).
    /// </summary>
    private static AnalysisDataSet? SortAndMergeSchedulerTraces(string folder, EntryHandler entryHandler, string experimentString, string propertyName, int? observableProjection, bool collectDiagnostics, OperationState operationState, LocationErrorHandler leh)
    {
        var scratchFile = Path.Combine(folder, "merge.tmp");
        // Start and end byte positions of each run in the scratch file; the end is the writer
        // position after the run.
        var segments = new List<(long Start, long End)>();
        long decisionCount = 0;
        // Sorting and duplicate detection in phase two use this one delegate, so both agree on
        // which states are equal.
        Comparison<Entry> compare = observableProjection is null ? (a, b) => a.CompareTo(ref b) : (a, b) => a.CompareTo(ref b, observableProjection.Value);
        try
        {
            // Phase 1: sorted runs of at most ChunkSize entries
            using (var scratch = new BinaryWriter(File.Create(scratchFile), Encoding.Unicode))
            {
                var chunk = new Entry[ChunkSize];
                int n = 0;
                void Flush()
                {
                    // Skips empty runs, for example the final call after exactly 65,536 entries.
                    if (n == 0) return;
                    Array.Sort(chunk, 0, n, Comparer<Entry>.Create(compare));
                    long start = scratch.BaseStream.Position;
                    for (int i = 0; i < n; i++)
                    {
                        chunk[i].State.Serialize(scratch);
                        // A null action is stored as an empty string, so phase two never sees
                        // null.
                        scratch.Write(chunk[i].Action ?? string.Empty);
                    }
                    // Flushes the writer before the run's end position is taken.
                    scratch.Flush();
                    segments.Add((start, scratch.BaseStream.Position));
                    // The next run reuses the array from index 0.
                    n = 0;
                }
                foreach (var file in Directory.GetFiles(folder, "*.bin"))
                {
                    using var r = new BinaryReader(File.OpenRead(file), Encoding.Unicode);
                    while (r.BaseStream.Position < r.BaseStream.Length)
                    {
                        // Marker 1 precedes an entry and 2 ends the trace, ignoring anything after
                        // it; any other byte throws InvalidDataException, caught below so null is
                        // returned.
                        byte marker = r.ReadByte();
                        if (marker == 2)
                            break;
                        if (marker != 1)
                            throw new InvalidDataException("Unexpected entry marker in strategy trace \"" + file + "\".");
                        // Deserialize starts from a default state, not from an entry of an earlier
                        // run.
                        chunk[n].State = default;
                        chunk[n].State.Deserialize(r);
                        chunk[n].Action = r.ReadString();
                        decisionCount++;
                        if (++n == ChunkSize)
                            Flush();
                    }
                }
                Flush();
            }
            // Phase one counts as half of the progress.
            operationState.Progress = 0.5f;

            // Phase 2: merge the sorted runs
            long stateCount = 0, conflictCount = 0;
            using (var r = new BinaryReader(File.OpenRead(scratchFile), Encoding.Unicode))
            {
                // Each run gets one Buffer; buffers that are empty from the start are dropped.
                var buffers = segments.Select(s => new Buffer(r, s.Start, s.End, BufferSize, observableProjection)).Where(b => !b.IsEmpty).ToList();
                bool hasLast = false;
                Entry last = default;
                while (buffers.Count != 0)
                {
                    var min = buffers[0];
                    // Linear scan over the heads; with a strict comparison, equal heads go to the
                    // earliest buffer.
                    for (int i = 1; i < buffers.Count; i++)
                        if (buffers[i].CompareTo(min) < 0)
                            min = buffers[i];
                    ref var entry = ref min.Dequeue();
                    // Runs are merged in sorted order, so comparing with the last handed-out entry
                    // finds every duplicate.
                    if (hasLast && compare(last, entry) == 0)
                    {
                        // A state seen before: a lightweight scheduler decides the same in it.
                        if (last.Action != entry.Action)
                            conflictCount++;
                    }
                    else
                    {
                        // The first entry of a group in merge order is the one kept and passed on.
                        last = entry;
                        hasLast = true;
                        stateCount++;
                        entryHandler(ref entry);
                    }
                    // Exhausted buffers leave the list, so the loop ends once every run is
                    // consumed.
                    if (min.IsEmpty)
                        buffers.Remove(min);
                }
            }
            if (conflictCount != 0)
                leh(string.Empty, $"The strategy for property \"{propertyName}\"{(string.IsNullOrEmpty(experimentString) ? string.Empty : " for " + experimentString)} makes different decisions in {conflictCount.ToString(CultureInfo.InvariantCulture)} equal (observable) states; the first decision is kept.", Severity.Warning);
            var result = new AnalysisDataSet(propertyName);
            result.AddResult(new AnalysisResult("States", stateCount));
            // For 150,000 decisions on 90,000 distinct states: States 90,000, Decisions 150,000,
            // Sorted runs 3.
            if (collectDiagnostics)
            {
                result.AddResult(new AnalysisResult("Decisions", decisionCount));
                result.AddResult(new AnalysisResult("Sorted runs", segments.Count));
            }
            operationState.Progress = 1f;
            return result;
        }
        catch (Exception e) when (e is IOException or InvalidDataException or EndOfStreamException)
        {
            // Only these exception types become an error report and a null result; others
            // propagate, though finally still runs.
            leh(string.Empty, $"Error reading the strategy traces of property \"{propertyName}\": {e.Message}", Severity.Error);
            return null;
        }
        finally
        {
            if (File.Exists(scratchFile))
                File.Delete(scratchFile);
        }
    }

    private partial class Buffer
    {
        /// <summary>
        /// Refills the buffer with the next entries of its part of the file.
        /// </summary>
        private void Load()
        {
            // With both indexes at zero the buffer reads as empty once its range is exhausted.
            startIndex = 0;
            endIndex = 0;
            if (filePosition >= fileEndPosition)
                return;
            // All Buffers share one reader, so each must seek to its own position before reading.
            r.BaseStream.Position = filePosition;
            while (endIndex < entries.Length && r.BaseStream.Position < fileEndPosition)
            {
                entries[endIndex].State = default;
                entries[endIndex].State.Deserialize(r);
                entries[endIndex].Action = r.ReadString();
                endIndex++;
            }
            // Saved so the next Load resumes after the last entry read.
            filePosition = r.BaseStream.Position;
        }
    }
}
