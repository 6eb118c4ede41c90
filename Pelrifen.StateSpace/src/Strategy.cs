/*
 * Writes strategy files in two text formats: a plain listing headed "Schedulers" that describes
 * each state variable, and JSON objects for dtControl. Each experiment gets a header and then
 * metadata; in JSON, a footer closes the object. The FileInfo overloads create the file for the
 * first experiment, append for later ones, and report any failure as false. The TextWriter
 * overloads do the actual writing. When the model is partially observable, only observable
 * variables are written.
 */
using Pelrifen.Exploration;
using Pelrifen.Exploration.Compiled;
using Pelrifen.Serialization;

namespace Pelrifen.StateSpace
{
    public static class Strategy
    {
        public static bool WriteExperimentHeader(FileInfo file, string experimentString, bool isFirst, bool isLast)
        {
            try
            {
                // CreateNew throws if the file already exists for the first experiment. That, like
                // any other I/O error, ends in the catch and a false result.
                using (FileStream fs = file.Open(isFirst ? FileMode.CreateNew : FileMode.Append, FileAccess.Write,
                           FileShare.Read))
                using (StreamWriter w = new StreamWriter(fs))
                {
                    WriteExperimentHeader(w, experimentString, isFirst, isLast);
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        public static void WriteExperimentHeader(TextWriter w, string experimentString, bool isFirst, bool isLast)
        {
            // Experiments after the first are separated by a blank line.
            if (!isFirst)
            {
                w.WriteLine();
            }

            w.Write("Schedulers");

            // The experiment name is added only when there is more than one experiment (not both
            // first and last) and the name is non-empty.
            if (!isFirst || !isLast)
            {
                if (!string.IsNullOrEmpty(experimentString))
                {
                    w.Write(" for " + experimentString);
                }
            }

            w.WriteLine();
        }
        
        
        public static void WriteStateVariableInformation(StateVariableInfo[] stateVariables, TextWriter w, bool? isPartiallyObservable = null)
        {
            // Unless the caller decides, having any observable variable makes the model count as
            // partially observable; non-observable variables are then skipped.
            bool isObfuscated = isPartiallyObservable ?? stateVariables.Any(sv => sv.IsObservable);
            
            w.WriteLine("+ State variables");
            foreach (StateVariableInfo? sv in stateVariables)
            {
                if (!isObfuscated || sv.IsObservable)
                {
                    w.Write("  + Name: ");
                    w.WriteLine(RuntimeLibrary.QuoteName(sv.Name, ","));
                    w.Write("    Type: ");
                    if (sv.Type is null)
                    {
                        w.WriteLine("(complex type)");
                    }
                    else if (sv.IsLocationVariable)
                    {
                        w.WriteLine("location");
                    }
                    else
                    {
                        w.WriteLine(sv.Type.ToString());
                    }

                    w.Write("    Bits: ");
                    // For a complex type only a lower bound is known: the pointer width in bits,
                    // e.g. ≥ 64 in a 64-bit process, with a narrow no-break space after the sign.
                    w.WriteLine(sv.Type == null ? "≥\u202F" + (IntPtr.Size * 8) : sv.Type.Bits.ToString());
                    // Only location and boolean variables get a value list.
                    if (sv.IsLocationVariable)
                    {
                        w.Write("    Values: ");
                        w.WriteLine(sv.LocationNames!.Implode(", ", "[", "]"));
                    }
                    else if (sv.Type is BooleanStateVariableType)
                    {
                        w.WriteLine("    Values: [False, True]");
                    }
                }
            }
        }

        public static bool WriteDtControlExperimentHeader(FileInfo file, string experimentString, bool isFirst, bool isLast)
        {
            try
            {
                // Uses the same file handling as WriteExperimentHeader. An exception thrown while
                // the writer is disposed on leaving the using block is also caught and gives
                // false.
                using (FileStream fs = file.Open(isFirst ? FileMode.CreateNew : FileMode.Append, FileAccess.Write,
                           FileShare.Read))
                using (StreamWriter w = new StreamWriter(fs))
                {
                    WriteDtControlExperimentHeader(w, experimentString, isFirst, isLast);
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        public static void WriteDtControlExperimentHeader(TextWriter w, string experimentString, bool isFirst,
            bool isLast)
        {
            // The comma separates this object from the previous experiment's object. The object
            // opened here stays open until WriteDtControlExperimentFooter.
            if (!isFirst)
            {
                w.WriteLine(',');
            }

            w.WriteLine('{');
            if (!isFirst || !isLast)
            {
                if (!string.IsNullOrEmpty(experimentString))
                {
                    // The instance member ends in a comma because further members follow in the
                    // same object.
                    w.WriteLine("\t\"instance\": " + Json.EscapeString(experimentString, true) + ",");
                }
            }
        }

        public static void WriteDtControlMetadata(StateVariableInfo[] stateVariables, TextWriter w, bool? isPartiallyObservable = null)
        {
            bool isObfuscated = isPartiallyObservable ?? stateVariables.Any(sv => sv.IsObservable);
            
            w.WriteLine("\t\"x_column_types\": {");
            w.Write("\t\t\"numeric\": [");

            bool anyAdded = false;
            {
                // index counts only written variables, so the numbers match positions in
                // x_column_names below. E.g. with filtering, observable int a, observable location
                // l and hidden bool b give numeric [ 0 ] and categorical [ 1 ].
                int index = 0;
                foreach (StateVariableInfo sv in stateVariables)
                {
                    if (!isObfuscated || sv.IsObservable)
                    {
                        if (!sv.IsLocationVariable && sv.Type is not BooleanStateVariableType)
                        {
                            w.Write(anyAdded ? ", " : " ");
                            anyAdded = true;
                            w.Write(index);
                        }

                        ++index;
                    }
                }
            }

            // The space before the closing bracket is added only for a non-empty list, giving "[
            // 0, 2 ]" or "[]".
            if (anyAdded)
            {
                w.Write(' ');
            }

            w.WriteLine("],");

            w.Write("\t\t\"categorical\": [");
            anyAdded = false;
            {
                int index = 0;
                foreach (StateVariableInfo sv in stateVariables)
                {
                    if (!isObfuscated || sv.IsObservable)
                    {
                        // Location and boolean variables are categorical; every other written
                        // variable went to the numeric list, so each lands in exactly one list.
                        if (sv.IsLocationVariable || sv.Type is BooleanStateVariableType)
                        {
                            w.Write(anyAdded ? ", " : " ");
                            anyAdded = true;
                            w.Write(index);
                        }

                        ++index;
                    }
                }
            }

            if (anyAdded)
            {
                w.Write(' ');
            }

            w.WriteLine("]");
            w.WriteLine("\t},");
            w.WriteLine("\t\"x_column_names\": [");

            anyAdded = false;
            foreach (StateVariableInfo sv in stateVariables)
            {
                if (!isObfuscated || sv.IsObservable)
                {
                    // A comma is written before each name after the first, so the last name has
                    // none; its line is ended after the loop.
                    if (anyAdded)
                    {
                        w.WriteLine(',');
                    }

                    anyAdded = true;
                    w.Write("\t\t");
                    w.Write(Json.EscapeString(sv.Name, true));
                }
            }

            w.WriteLine();
            w.WriteLine("\t],");
            w.WriteLine("\t\"x_category_names\": {");

            anyAdded = false;
            foreach (StateVariableInfo sv in stateVariables)
            {
                if (!isObfuscated || sv.IsObservable)
                {
                    // Each categorical variable maps its name to its category labels: the location
                    // names, or "False" and "True" for booleans, in the same order as in the plain
                    // listing.
                    if (sv.IsLocationVariable)
                    {
                        if (anyAdded)
                        {
                            w.WriteLine(',');
                        }

                        anyAdded = true;
                        w.Write("\t\t");
                        w.Write(Json.EscapeString(sv.Name, true));
                        w.Write(
                            sv.LocationNames!.Select(name => Json.EscapeString(name, true))
                                .Implode("," + Environment.NewLine + "\t\t\t", ": [" + Environment.NewLine + "\t\t\t",
                                    Environment.NewLine + "\t\t]"));
                    }
                    else if (sv.Type is BooleanStateVariableType)
                    {
                        if (anyAdded)
                        {
                            w.WriteLine(',');
                        }

                        anyAdded = true;
                        w.Write("\t\t");
                        w.Write(Json.EscapeString(sv.Name, true));
                        w.Write(
                            $": [{Environment.NewLine}\t\t\t\"False\",{Environment.NewLine}\t\t\t\"True\"{Environment.NewLine}\t\t]");
                    }
                }
            }
            
            w.WriteLine();
            // This closing brace has no comma; the enclosing object is closed by the footer.
            w.WriteLine("\t}");
        }
        

        public static bool WriteDtControlExperimentFooter(FileInfo file, bool isFirst, bool isLast)
        {
            try
            {
                // The footer always appends, because the header has already created the file.
                using (FileStream fs = file.Open(FileMode.Append, FileAccess.Write, FileShare.Read))
                using (StreamWriter w = new StreamWriter(fs))
                {
                    WriteDtControlExperimentFooter(w, isFirst, isLast);
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        public static void WriteDtControlExperimentFooter(TextWriter w, bool isFirst, bool isLast)
        {
            // Closes the JSON object opened by WriteDtControlExperimentHeader.
            w.Write('}');
        }
    }
}
