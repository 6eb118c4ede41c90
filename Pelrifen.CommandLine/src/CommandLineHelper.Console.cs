using System;
using System.IO;
using Pelrifen.Modularity;
using Pelrifen.Serialization;
using Pelrifen.QComp;
using System.Collections.Generic;
using System.Linq;

namespace Pelrifen.CommandLine
{
    /// <summary>
    /// Provides static helper methods for command line tools.
    /// </summary>
    public static partial class CommandLineHelper
    {
        /// <summary>
        /// Gets the name of the current executable.
        /// </summary>
        public static string ExecutableName => System.Reflection.Assembly.GetEntryAssembly().GetName().Name;

        /// <summary>
        /// Binds the given output state to the console, i.e. its messages will be shown in the console.
        /// </summary>
        /// <param name="state">The output state to bind.</param>
        /// <returns>An <see cref="IDisposable"/> object that can be disposed to unbind the given output state from the console.</returns>
        public static IDisposable BindToConsole(this OperationState state)
            => ConsoleOutputHandler.Instance.BindToConsole(state);

        /// <summary>
        /// Tests whether a file at a given path can be opened for reading.
        /// </summary>
        /// <param name="path">The full path of the file to check.</param>
        /// <returns><c>true</c> if the file can be opened for reading; otherwise <c>false</c>.</returns>
        public static bool CanReadFile(string path)
            => Utilities.CanReadFile(path);

        /// <summary>
        /// Tests whether a file at a given path can be opened for writing.
        /// </summary>
        /// <param name="path">The full path of the file to check.</param>
        /// <returns><c>true</c> if the file can be opened for writing; otherwise <c>false</c>.</returns>
        public static bool CanWriteFile(string path)
            => Utilities.CanWriteFile(path);

        /// <summary>
        /// Uses multiple <see cref="FileStream"/> objects to write to files indicated by the given paths.
        /// </summary>
        /// <param name="outputFiles">The paths of the output files.</param>
        /// <param name="overwrite"><see langword="true"/> if existing files shall be overwritten; <see langword="false"/> if new files should be created and existing files must not be overwritten.</param>
        /// <param name="action">An action that takes multiple <see cref="Stream"/> objects used for writing to files at the given file paths.</param>
        public static void UsingOutputStreams(string[] outputFiles, bool overwrite, Action<Stream[]> action)
        {
            Stream[] outputStreams = new Stream[outputFiles.Length];

            try
            {
                for (int i = 0; i < outputFiles.Length; i++)
                {
                    outputStreams[i] = OpenOutputStream(outputFiles[i], overwrite);

                    if (outputStreams[i] == null)
                    {
                        // Returning leaves the earlier streams in the array, so the finally block
                        // closes them. The action never runs unless every file opened.
                        return;
                    }
                }

                action(outputStreams);
            }
            finally
            {
                // This loop runs on every path, including exceptions thrown by the action, so
                // every stream that was opened is disposed exactly once here. Slots that were
                // never filled are null and are skipped.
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
        /// Opens a <see cref="FileStream"/> for writing to a file indicated by a given path.
        /// </summary>
        /// <param name="outputFile">The file path of the output file.</param>
        /// <param name="overwrite"><see langword="true"/> if the existing file shall be overwritten; <see langword="false"/> if a new file should be created and an existing file must not be overwritten.</param>
        /// <returns>A <see cref="Stream"/> object used for writing to the file at the given file path if it could be opened; otherwise null.</returns>
        public static Stream OpenOutputStream(string outputFile, bool overwrite)
        {
            if (outputFile == null)
            {
                throw new ArgumentNullException(nameof(outputFile));
            }

            // With overwrite set to false, CreateNew makes File.Open fail if the file already
            // exists. That failure is reported as an ordinary open error.
            FileMode fileMode = overwrite ? FileMode.Create : FileMode.CreateNew;

            try
            {
                // FileShare.None stops other processes from reading or writing the file while it
                // is being produced.
                return File.Open(outputFile, fileMode, FileAccess.Write, FileShare.None);
            }
            catch (Exception)
            {
                ConsoleOutputHandler.Instance.WriteMessage("Error: Could not open file \"{0}\".", outputFile);
                return null;
            }
        }

        /// <summary>
        /// Uses multiple <see cref="FileStream"/> objects to load benchmarks from benchmark sets or read files indicated by the given paths.
        /// </summary>
        /// <param name="inputFiles">The paths of the input files.</param>
        /// <param name="parsedExperiments">The parsed experiment values if any experiment parameters with values are given; otherwise <c>null</c>.</param>
        /// <param name="action">An action that takes multiple <see cref="Stream"/> objects used for reading benchmarks from benchmark sets or reading from files at the given file paths.</param>
        public static void UsingInputStreams(string[] inputFiles, Dictionary<string, string>[] parsedExperiments, Action<Stream[], string[]> action)
        {
            Stream[] inputStreams = new Stream[inputFiles.Length];

            try
            {
                string[] fileNames = new string[inputFiles.Length];

                // A benchmark-set reference is only recognised when it is the sole input; with two
                // or more inputs, even a benchmark reference is opened as a plain file path.
                if (inputFiles.Length == 1 && BenchmarkSet.IsBenchmarkSetUrl(inputFiles[0]))
                {
                    try
                    {
                        // Both calls block on async work, so this method stays synchronous for the
                        // caller. Any failure other than a SerializationException falls into the
                        // generic catch below and reports a load error.
                        BenchmarkSet qcomp = BenchmarkSet.Load().GetAwaiter().GetResult();
                        Benchmark benchmark = qcomp.GetBenchmark(inputFiles[0]).GetAwaiter().GetResult();

                        // No experiment parameters count as one experiment without values.
                        parsedExperiments ??= new Dictionary<string, string>[1] { new Dictionary<string, string>() };

                        // The experiment values for the "file" parameters must be the same across
                        // all experiments, because a single file serves them all. A non-null
                        // result is the error text explaining the mismatch.
                        string error = benchmark.AreFileParameterValuesEqual(parsedExperiments);

                        if (error != null)
                        {
                            ConsoleOutputHandler.Instance.WriteErrorMessage(string.Empty, error);
                            return;
                        }

                        // Taking the first experiment is enough here, since the check above
                        // ensured every experiment agrees on the "file" parameter values.
                        Benchmark.File file = benchmark.GetFile(parsedExperiments[0]);

                        if (file is null)
                        {
                            ConsoleOutputHandler.Instance.WriteMessage("Error: Found no file for the given benchmark in the quantitative verification benchmark set that matches the values specified in the experiments for the \"file\" parameters.");
                            return;
                        }

                        // The "file" parameter values are removed only after a matching file was
                        // found, so on an early return the experiments are left untouched.
                        benchmark.RemoveFileParameterValues(parsedExperiments);
                        inputStreams[0] = file.Get();
                        fileNames[0] = file.FileName;
                    }
                    catch (SerializationException ex)
                    {
                        // This assumes inputFiles[0] has at least eight characters, because
                        // Substring(8) throws otherwise. The fallback text is used only when the
                        // exception carries no message.
                        ConsoleOutputHandler.Instance.WriteErrorMessage(string.Empty, ex.Message ?? "Error parsing data for benchmark \"" + inputFiles[0].Substring(8) + "\" from the quantitative verification benchmark set.", Severity.Error, ex.Location?.ToString());
                        return;
                    }
                    catch (Exception)
                    {
                        ConsoleOutputHandler.Instance.WriteMessage("Error: Could not load benchmark from the quantitative verification benchmark set.");
                        return;
                    }
                }
                else
                {
                    // This replaces the array created before the try. The finally block disposes
                    // whatever this variable refers to when it runs.
                    inputStreams = new Stream[inputFiles.Length];

                    for (int i = 0; i < inputFiles.Length; i++)
                    {
                        inputStreams[i] = OpenInputStream(inputFiles[i]);

                        if (inputStreams[i] == null)
                        {
                            // Streams opened earlier in this loop are still in the array, so the
                            // finally block disposes them. The action is not invoked.
                            return;
                        }

                        // Only the file name is passed on, not the directory, so the action sees
                        // the same kind of name as for a benchmark file.
                        fileNames[i] = Path.GetFileName(inputFiles[i]);
                    }
                }

                action(inputStreams, fileNames);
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

        /// <summary>
        /// Opens a <see cref="FileStream"/> for reading from a given file.
        /// </summary>
        /// <param name="inputFile">The file path of the input file.</param>
        /// <returns>A <see cref="Stream"/> object used for reading from the file at the given file path if it could be opened; otherwise null.</returns>
        public static Stream OpenInputStream(string inputFile)
        {
            if (inputFile == null)
            {
                throw new ArgumentNullException(nameof(inputFile));
            }

            try
            {
                // FileShare.Read still lets other readers open the same file at the same time,
                // which allows the same path to appear more than once in an input list.
                return File.Open(inputFile, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            catch (Exception)
            {
                ConsoleOutputHandler.Instance.WriteMessage("Error: Could not open file \"{0}\".", inputFile);
                return null;
            }
        }

        /// <summary>
        /// Selects an input toolchain that might be able to parse a model in the given file.
        /// </summary>
        /// <param name="fileNames">The names of the files to parse; or <c>null</c> if it should be parsed from a stream or string.</param>
        /// <returns>The selected input toolchain; or <c>null</c> if no suitable input toolchain was found</returns>
        public static IInputToolchain SelectInputToolchain(string[] fileNames)
        {
            // A null or empty list returns null without printing a message, unlike the case below
            // where no toolchain matches.
            if (fileNames == null || fileNames.Length == 0)
            {
                return null;
            }

            if (fileNames.Length == 1 && BenchmarkSet.IsBenchmarkSetUrl(fileNames[0]))
            {
                // A benchmark-set reference bypasses the extension matching and resolves a fixed
                // component by its GUID. GetRequired is expected to fail if that component is
                // absent.
                return (IInputToolchain)Components.Instance.GetRequired(new Guid("324BD7BC-D521-4683-97A6-F322A880558C"));
            }

            foreach (var t in Components.Instance.AvailableComponents.OfType<IInputToolchain>())
            {
                // A formalism takes part only if it declares exactly as many file types as there
                // are files given. The order of the file types must match the order of fileNames.
                if (Components.Instance[t.InputFormalism] is IInputFormalism formalism && formalism.FileTypes.Count() == fileNames.Length)
                {
                    // The enumerator is moved to the first file type before the loop starts, then
                    // advanced once per file, so position i is compared with fileNames[i].
                    var iter = formalism.FileTypes.GetEnumerator();
                    iter.MoveNext();
                    var matches = true;

                    for (var i = 0; i < fileNames.Length; i++)
                    {
                        var extension = default(string);

                        try
                        {
                            // Path.GetExtension includes the leading dot, for example ".jani",
                            // which is why a dot is added in front of each declared extension in
                            // the comparison. The comparison ignores case, so "Model.JANI" matches
                            // "jani".
                            extension = Path.GetExtension(fileNames[i]).ToLowerInvariant();
                        }
                        catch
                        {
                            matches = false;
                            break;
                        }

                        if (!iter.Current.Any(ft => "." + ft.Extension.ToLowerInvariant() == extension))
                        {
                            matches = false;
                            break;
                        }

                        iter.MoveNext();
                    }

                    if (matches)
                    {
                        // The first toolchain whose formalism matches wins. The order of
                        // AvailableComponents therefore decides between toolchains that accept the
                        // same extensions.
                        return t;
                    }
                }
            }

            ConsoleOutputHandler.Instance.WriteMessage("Error: No suitable input formalism found for the given file names.");
            return null;
        }

        /// <summary>
        /// Selects an output toolchain that might be able to translate to a model in the given file.
        /// </summary>
        /// <param name="fileNames">The names of the files to output to; or <c>null</c> if it should be output to a stream.</param>
        /// <returns>The selected output toolchain; or <c>null</c> if no suitable output toolchain was found</returns>
        public static IOutputToolchain SelectOutputToolchain(string[] fileNames)
        {
            if (fileNames == null || fileNames.Length == 0)
            {
                return null;
            }

            foreach (var t in Components.Instance.AvailableComponents.OfType<IOutputToolchain>())
            {
                // Only modelling formalisms linked to an input formalism can be matched, because
                // the output file extensions are taken from that input formalism's file types.
                if (Components.Instance[t.ModellingFormalism] is IModellingFormalism modFormalism && modFormalism.InputFormalism != Guid.Empty
                    && Components.Instance[modFormalism.InputFormalism] is IInputFormalism formalism && formalism.FileTypes.Count() == fileNames.Length)
                {
                    var iter = formalism.FileTypes.GetEnumerator();
                    iter.MoveNext();
                    var matches = true;

                    for (var i = 0; i < fileNames.Length; i++)
                    {
                        var extension = default(string);

                        try
                        {
                            extension = Path.GetExtension(fileNames[i]).ToLowerInvariant();
                        }
                        catch
                        {
                            matches = false;
                            break;
                        }

                        if (!iter.Current.Any(ft => "." + ft.Extension.ToLowerInvariant() == extension))
                        {
                            matches = false;
                            break;
                        }

                        iter.MoveNext();
                    }

                    if (matches)
                    {
                        return t;
                    }
                }
            }

            ConsoleOutputHandler.Instance.WriteMessage("Error: No suitable output formalism found for the given file names.");
            return null;
        }
    }
}
