/*
 * Provides the command-line front end's helpers for opening output and input files and for picking
 * toolchains from file names. The two Using methods open every stream first, call the supplied
 * action only when all opened, and dispose whatever was opened in a finally block. A lone
 * benchmark-set URL is handled separately: the benchmark is loaded, the experiments' file
 * parameters are checked, and one matching file is streamed. Toolchain selection matches each file
 * extension, in order, against the file-type groups of a formalism.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Pelrifen.CommandLine
{
    public static partial class CommandLineHelper
    {
        /// <summary>
        /// Lets callers write state.BindToOutput(handler) in a using block; the returned object
        /// comes straight from the handler.
        /// </summary>
        public static IDisposable BindToOutput(this Modularity.OperationState state, Modularity.Tools.IOutputHandler outputHandler)
        {
            return outputHandler.BindToOutput(state);
        }

        /// <summary>
        /// Files are opened in order, and the first failure returns without calling action. The
        /// streams are disposed once action returns, so action must not keep them.
        /// </summary>
        public static void UsingOutputStreams(Modularity.Tools.IOutputHandler outputHandler, string[] outputFiles, bool overwrite, Action<Stream[]> action)
        {
            // Sized up front so the finally block can walk every slot, including slots still null
            // after an early return.
            var outputStreams = new Stream[outputFiles.Length];
            try
            {
                for (int i = 0; i < outputFiles.Length; i++)
                {
                    outputStreams[i] = OpenOutputStream(outputHandler, outputFiles[i], overwrite);
                    // Example: with three files where the second fails, slot 0 is open, slot 1 is
                    // null and slot 2 is never tried; only slot 0 gets disposed.
                    if (outputStreams[i] == null)
                    {
                        return;
                    }
                }

                action(outputStreams);
            }
            finally
            {
                // Runs after action, after an early return, and when action throws.
                for (int i = 0; i < outputStreams.Length; i++)
                {
                    if (outputStreams[i] != null)
                    {
                        outputStreams[i].Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// A null name throws. Any other open failure is reported through the handler and yields
        /// null.
        /// </summary>
        public static Stream OpenOutputStream(Modularity.Tools.IOutputHandler outputHandler, string outputFile, bool overwrite)
        {
            if (outputFile == null)
            {
                throw new ArgumentNullException(nameof(outputFile));
            }

            // CreateNew fails on an existing file, so with overwrite off an existing file produces
            // the "Could not open" message and null.
            FileMode fm = overwrite ? FileMode.Create : FileMode.CreateNew;
            try
            {
                // FileShare.None keeps other handles off the file while it is being written.
                return File.Open(outputFile, fm, FileAccess.Write, FileShare.None);
            }
            catch (Exception)
            {
                outputHandler.WriteMessage("Error: Could not open file \"{0}\".", outputFile);
                return null;
            }
        }

        /// <summary>
        /// parsedExperiments is read only on the benchmark path, where its first element is used,
        /// so it must be non-empty there. Base names are passed to action alongside the streams, in
        /// the same order.
        /// </summary>
        public static void UsingInputStreams(Modularity.Tools.IOutputHandler outputHandler, string[] inputFiles, Dictionary<string, string>[] parsedExperiments, Action<Stream[], string[]> action)
        {
            var inputStreams = new Stream[inputFiles.Length];
            QComp.BenchmarkSet set = null;
            try
            {
                var baseNames = new string[inputFiles.Length];

                if (inputFiles.Length == 1 && QComp.BenchmarkSet.IsBenchmarkSetUrl(inputFiles[0]))
                {
                    QComp.Benchmark benchmark;
                    try
                    {
                        if (set == null)
                        {
                            // GetAwaiter().GetResult() blocks until loading finishes and rethrows
                            // the task's exception directly, so the catch clauses below see it
                            // unwrapped.
                            set = QComp.BenchmarkSet.Load(null, true, null, false).GetAwaiter().GetResult();
                        }

                        benchmark = set.GetBenchmark(inputFiles[0]).GetAwaiter().GetResult();
                        var error = benchmark.AreFileParameterValuesEqual(parsedExperiments);
                        // A non-null string means the experiments disagree on file parameter
                        // values; it is reported and action is not called.
                        if (error != null)
                        {
                            outputHandler.WriteErrorMessage(string.Empty, error, Modularity.Severity.Error, null);
                            return;
                        }

                        // The previous check established that the file parameters agree, so the
                        // first experiment is enough to choose the file.
                        QComp.Benchmark.File file = benchmark.GetFile(parsedExperiments[0]);
                        if (file == null)
                        {
                            outputHandler.WriteMessage("Error: Found no file for the given benchmark in the quantitative verification benchmark set that matches the values specified in the experiments for the \"file\" parameters.");
                            return;
                        }

                        // Remove file parameters such that they don't appear in the messages about incompatible experiment values.
                        benchmark.RemoveFileParameterValues(parsedExperiments);

                        // The benchmark stream is disposed in the finally block like a local file.
                        // Its base name is the benchmark file's name rather than the URL.
                        inputStreams[0] = file.Get();
                        baseNames[0] = file.FileName;
                    }
                    catch (Serialization.SerializationException ex)
                    {
                        // Falls back to a message built from the input name only when the
                        // exception has no message. The location is passed on when present.
                        outputHandler.WriteErrorMessage(string.Empty, (ex.Message ?? ("Error parsing data for benchmark \"" + inputFiles[0].Substring(8, inputFiles[0].Length - 8) + "\" from the quantitative verification benchmark set.")), Modularity.Severity.Error, ex.Location?.ToString());
                        return;
                    }
                    catch (Exception)
                    {
                        // Any other exception gets a generic message, and action is not called.
                        outputHandler.WriteMessage("Error: Could not load benchmark from the quantitative verification benchmark set.");
                        return;
                    }
                }
                else
                {
                    inputStreams = new Stream[inputFiles.Length];
                    for (int i = 0; i < inputFiles.Length; i++)
                    {
                        inputStreams[i] = OpenInputStream(outputHandler, inputFiles[i]);
                        if (inputStreams[i] == null)
                        {
                            return;
                        }

                        // Strips directories, e.g. "models/a.txt" becomes "a.txt".
                        baseNames[i] = Path.GetFileName(inputFiles[i]);
                    }
                }

                action(inputStreams, baseNames);
            }
            finally
            {
                if (inputStreams != null)
                {
                    for (int i = 0; i < inputStreams.Length; i++)
                    {
                        if (inputStreams[i] != null)
                        {
                            inputStreams[i].Dispose();
                        }
                    }
                }
            }
        }

        public static Stream OpenInputStream(Modularity.Tools.IOutputHandler outputHandler, string inputFile)
        {
            if (inputFile == null)
            {
                throw new ArgumentNullException(nameof(inputFile));
            }

            try
            {
                // FileShare.Read lets other readers open the file but not writers.
                return File.Open(inputFile, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            catch (Exception)
            {
                outputHandler.WriteMessage("Error: Could not open file \"{0}\".", inputFile);
                return null;
            }
        }

        /// <summary>
        /// Null or empty input returns null without a message. A benchmark URL maps to one fixed
        /// component. Otherwise the first available toolchain whose formalism matches wins, so
        /// component order decides ties.
        /// </summary>
        public static Modularity.IInputToolchain SelectInputToolchain(Modularity.Tools.IOutputHandler outputHandler, string[] fileNames)
        {
            if (fileNames == null || fileNames.Length == 0)
            {
                return null;
            }

            if (fileNames.Length == 1 && QComp.BenchmarkSet.IsBenchmarkSetUrl(fileNames[0]))
            {
                return Modularity.Components.GetRequired<Modularity.IInputToolchain>(new Guid("324bd7bc-d521-4683-97a6-f322a880558c"));
            }

            foreach (Modularity.IInputToolchain toolchain in Modularity.Components.AvailableComponents.OfType<Modularity.IInputToolchain>())
            {
                // Toolchains whose formalism is not found or is not an input formalism are
                // skipped.
                var inputFormalism = Modularity.Components.Get(toolchain.InputFormalism) as Modularity.IInputFormalism;
                if (inputFormalism != null && inputFormalism.FileTypes.Count() == fileNames.Length)
                {
                    // FileTypes is a sequence of groups, and this enumerator advances in step with
                    // the names, so name i must match group i. Example: with groups [a] and [b,
                    // c], the names "x.A" and "y.c" match, but "y.c" and "x.a" do not.
                    var e = inputFormalism.FileTypes.GetEnumerator();
                    e.MoveNext();
                    bool matches = true;
                    for (int i = 0; i < fileNames.Length; i++)
                    {
                        string ext;
                        try
                        {
                            // GetExtension includes the dot, hence the "." prefix below. Any
                            // exception here counts as a mismatch rather than an error.
                            ext = Path.GetExtension(fileNames[i]).ToLowerInvariant();
                        }
                        catch
                        {
                            matches = false;
                            break;
                        }

                        // Both sides are lower-cased, so the comparison ignores case.
                        if (!e.Current.Any(ft => "." + ft.Extension.ToLowerInvariant() == ext))
                        {
                            matches = false;
                            break;
                        }

                        e.MoveNext();
                    }

                    if (matches)
                    {
                        return toolchain;
                    }
                }
            }

            // Reached only after every toolchain was tried; empty input has already returned
            // without this message.
            outputHandler.WriteMessage("Error: No suitable input formalism found for the given file names.");
            return null;
        }

        /// <summary>
        /// Same positional matching as input selection, but reached through each modelling
        /// formalism's linked input formalism. There is no benchmark-URL shortcut here.
        /// </summary>
        public static Modularity.IOutputToolchain SelectOutputToolchain(Modularity.Tools.IOutputHandler outputHandler, string[] fileNames)
        {
            if (fileNames == null || fileNames.Length == 0)
            {
                return null;
            }

            foreach (Modularity.IOutputToolchain toolchain in Modularity.Components.AvailableComponents.OfType<Modularity.IOutputToolchain>())
            {
                var outputFormalism = Modularity.Components.Get(toolchain.ModellingFormalism) as Modularity.IModellingFormalism;
                // Guid.Empty marks a modelling formalism with no linked input formalism, so it
                // cannot be matched by file names.
                if (outputFormalism != null && outputFormalism.InputFormalism != Guid.Empty)
                {
                    var inputFormalism = Modularity.Components.Get(outputFormalism.InputFormalism) as Modularity.IInputFormalism;
                    if (inputFormalism != null && inputFormalism.FileTypes.Count() == fileNames.Length)
                    {
                        var e = inputFormalism.FileTypes.GetEnumerator();
                        e.MoveNext();
                        bool matches = true;
                        for (int i = 0; i < fileNames.Length; i++)
                        {
                            string ext;
                            try
                            {
                                ext = Path.GetExtension(fileNames[i]).ToLowerInvariant();
                            }
                            catch
                            {
                                matches = false;
                                break;
                            }

                            if (!e.Current.Any(ft => "." + ft.Extension.ToLowerInvariant() == ext))
                            {
                                matches = false;
                                break;
                            }

                            e.MoveNext();
                        }

                        if (matches)
                        {
                            return toolchain;
                        }
                    }
                }
            }

            // Reached only when no output toolchain's file types fit the names.
            outputHandler.WriteMessage("Error: No suitable output formalism found for the given file names.");
            return null;
        }
    }
}
