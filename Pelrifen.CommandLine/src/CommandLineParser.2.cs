/*
 * Binds command-line arguments to properties of parameter objects by reading ParameterAttribute
 * annotations through TypeDescriptor, and prints matching usage text. The constructor walks every
 * property of the given types in PropertyComparer order. Each index-0 attribute becomes a
 * Parameter, and each higher index adds a SubParameter to the parameter of the same name. A
 * property with no parameter string becomes the "@default" entry that takes bare values. Parse
 * runs a small state machine over the arguments, with subIndex tracking which value slot comes
 * next, and writes converted values into the instance whose type declared the property.
 * BuildUsageInformation reads the same tables to lay out aligned, word-wrapped help through
 * AddLongString and WordWrap.
 */
using Pelrifen.Modularity;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using IComponent = Pelrifen.Modularity.IComponent;

namespace Pelrifen.CommandLine
{
    /// <summary>
    /// Provides a simple mechanism for parsing comman-line arguments.
    /// </summary>
    public sealed class CommandLineParser
    {
        /// <summary>
        /// Kept only so Parse can require exactly one instance per declared type.
        /// </summary>
        private readonly ICollection<Type> parameterObjectTypes;
        private readonly IDictionary<string, Tuple<Type, Parameter>> parameters = new Dictionary<string, Tuple<Type, Parameter>>();
        private readonly string description;
        private readonly List<Parameter> sortedParameters;

        /// <summary>
        /// Creates a new instance of the <see cref="CommandLineParser"/> class
        /// for the specified types that contains <see cref="ParameterAttribute"/>-annotated
        /// properties.
        /// </summary>
        /// <param name="parameterObjectTypes">The types to instanciate.</param>
        public CommandLineParser(params Type[] parameterObjectTypes)
        {
            if (parameterObjectTypes == null)
            {
                throw new ArgumentNullException("parameterObjectTypes");
            }

            this.parameterObjectTypes = parameterObjectTypes;

            sortedParameters = new List<Parameter>();

            // Flattens the properties of all types into (declaring type, property) pairs and sorts
            // them by category, parameter string and index, so that within one category index 0 of
            // a parameter comes before its higher indices; the else branch below depends on this
            // order.
            foreach (Tuple<Type, PropertyDescriptor> tp in parameterObjectTypes
                .Select(t => TypeDescriptor.GetProperties(t).Cast<PropertyDescriptor>()
                    .Select(p => Tuple.Create(t, p)))
                .Aggregate((a, b) => a.Concat(b))
                .OrderBy(tp => tp.Item2, new PropertyComparer()))
            {
                Type type = tp.Item1;
                PropertyDescriptor prop = tp.Item2;

                ParameterAttribute param = null;
                // Finds the first ParameterAttribute: the assignment runs after each empty body
                // pass, so attribute i is examined before i advances, and the condition stops as
                // soon as one is found.
                for (int i = 0; param == null && i < prop.Attributes.Count; param = (prop.Attributes[i] as ParameterAttribute), i++)
                {
                }

                // If it's not a parameter, we don't care about it.
                if (param != null)
                {
                    // A null parameter string marks the rootless value that bare arguments fill;
                    // it is stored under the reserved key "@default".
                    string paramName = param.ParameterString ?? "@default";

                    // Index 0 defines the parameter itself and its first value slot; higher
                    // indices add further slots to it.
                    if (param.Index == 0)
                    {
                        bool isRoot = param.ParameterString == null;

                        // For the root entry the property description moves to its value slot,
                        // because the usage line lists each default placeholder with its own
                        // description, while named parameters show theirs next to the option.
                        Parameter p = new Parameter()
                        {
                            Name = paramName,
                            Shortcut = param.Shortcut,
                            Description = isRoot ? string.Empty : prop.Description,
                            Category = prop.Category,
                            AllowMultipleValues = param.AllowMultipleValues
                        };

                        p.SubParameters.Add(new SubParameter()
                        {
                            Placeholder = param.Placeholder,
                            Property = prop,
                            Description = isRoot ? prop.Description : null
                        });

                        // A toolchain attribute marks the parameter so that Parse fills a Guid
                        // property by looking up a component by name, and the usage text lists the
                        // accepted component names.
                        for (int j = 0; j < prop.Attributes.Count; j++)
                        {
                            if (prop.Attributes[j] is InputToolchainAttribute)
                            {
                                p.SpecialType = typeof(IInputToolchain);
                                break;
                            }
                            else if (prop.Attributes[j] is OutputToolchainAttribute)
                            {
                                p.SpecialType = typeof(IOutputToolchain);
                                break;
                            }
                        }

                        // Two index-0 properties with the same parameter string are rejected, even
                        // when they sit on different types.
                        if (parameters.ContainsKey(paramName))
                        {
                            throw new ArgumentException("duplicate: " + paramName);
                        }

                        parameters.Add(paramName, Tuple.Create(type, p));

                        // Only the root type contributes the parser description; named parameters
                        // go to the usage list instead.
                        if (isRoot)
                        {
                            DescriptionAttribute attr = TypeDescriptor.GetAttributes(type)[typeof(DescriptionAttribute)] as DescriptionAttribute;

                            if (attr != null)
                            {
                                description = attr.Description;
                            }
                        }
                        else
                        {
                            this.sortedParameters.Add(p);
                        }
                    }
                    else
                    {
                        // An extra slot must arrive in exact index order and carry a placeholder:
                        // with two slots already present, the next property must have Index 2. The
                        // index-0 property must already be registered under the same name, which
                        // the sort arranges.
                        if (parameters[paramName].Item2.SubParameters.Count != param.Index || String.IsNullOrEmpty(param.Placeholder))
                        {
                            throw new ArgumentException();
                        }
                        parameters[paramName].Item2.SubParameters.Add(new SubParameter()
                        {
                            Placeholder = param.Placeholder,
                            Property = prop,
                            Description = prop.Description,
                            IsOptional = param.IsOptional
                        });
                    }
                }
            }
        }

        /// <summary>
        /// One option as seen on the command line: its long name, optional shortcut, help text and
        /// category, and the ordered value slots that follow it.
        /// </summary>
        private class Parameter
        {
            public string Name
            {
                get;
                set;
            }
            public string Shortcut
            {
                get;
                set;
            }

            public string Description
            {
                get;
                set;
            }
            public string Category
            {
                get;
                set;
            }
            public bool AllowMultipleValues
            {
                get;
                set;
            }
            /// <summary>
            /// Set to IInputToolchain or IOutputToolchain when the defining property carries a
            /// toolchain attribute; null otherwise.
            /// </summary>
            public Type SpecialType
            {
                get;
                set;
            }

            /// <summary>
            /// Slot 0 is the defining property; for a bool flag it is set by the option itself
            /// rather than by a following argument.
            /// </summary>
            public IList<SubParameter> SubParameters
            {
                get
                {
                    return subParameters;
                }
            }

            private readonly IList<SubParameter> subParameters = new List<SubParameter>();
        }

        /// <summary>
        /// One value slot of a parameter, bound to the property that receives the converted
        /// argument.
        /// </summary>
        private class SubParameter
        {
            public string Placeholder
            {
                get;
                set;
            }
            public string Description
            {
                get;
                set;
            }
            /// <summary>
            /// An optional slot may be skipped by giving the next option, or by ending the command
            /// line, instead of a value.
            /// </summary>
            public bool IsOptional
            {
                get;
                set;
            }

            public PropertyDescriptor Property
            {
                get;
                set;
            }
        }

        /// <summary>
        /// Orders properties by category, then by parameter string with null treated as empty, so
        /// the root sorts first within its category, then by index.
        /// </summary>
        private class PropertyComparer : IComparer<PropertyDescriptor>
        {
            public int Compare(PropertyDescriptor pdx, PropertyDescriptor pdy)
            {
                if (ReferenceEquals(pdx, pdy))
                {
                    return 0;
                }
                // Nulls sort before any descriptor.
                if (pdx == null)
                {
                    return -1;
                }
                if (pdy == null)
                {
                    return 1;
                }

                int cmp = string.Compare(pdx.Category, pdy.Category);
                if (cmp != 0)
                {
                    return cmp;
                }

                ParameterAttribute pax = pdx.Attributes[typeof(ParameterAttribute)] as ParameterAttribute;
                ParameterAttribute pay = pdy.Attributes[typeof(ParameterAttribute)] as ParameterAttribute;
                // Properties without a ParameterAttribute compare equal once their categories
                // match; the constructor ignores them anyway.
                if (pax == null || pay == null)
                {
                    return 0;
                }

                cmp = string.Compare(pax.ParameterString ?? string.Empty, pay.ParameterString ?? string.Empty);
                if (cmp != 0)
                {
                    return cmp;
                }

                // Index decides among the parts of one parameter, putting 0 before 1 before 2.
                return pax.Index.CompareTo(pay.Index);
            }
        }

        /// <summary>
        /// Parses the specified command line argument list and assignes their respective values
        /// to the properties of the objects.
        /// </summary>
        /// <param name="obj">The single object that contains the properties that matches the command-line argument.</param>
        /// <param name="args">The array of command-line arguments to parse.</param>
        public void Parse(IParameterObject obj, string[] args)
        {
            // Wraps the single object in an array, so the parser must have been built for exactly
            // one type.
            Parse(args, new IParameterObject[] { obj });
        }

        /// <summary>
        /// Parses the specified command line argument list and assignes their respective values
        /// to the properties of the specified instanciated objects that matches the types
        /// passed to the constructor of this <see cref="CommandLineParser"/> instance.
        /// </summary>
        /// <param name="args">The array of command-line arguments to parse.</param>
        /// <param name="objs">The objects to to assign the command-line argument values to.</param>
        public void Parse(string[] args, params IParameterObject[] objs)
        {
            if (objs == null)
            {
                throw new ArgumentNullException("objs");
            }
            // One object per constructor type is needed. Instances are matched by exact runtime
            // type, so a derived instance does not satisfy its base type, and two objects of the
            // same type make Dictionary.Add throw.
            if (objs.Length != parameterObjectTypes.Count)
            {
                throw new ArgumentException();
            }

            Dictionary<Type, IParameterObject> instanceMap = new Dictionary<Type, IParameterObject>(objs.Length);

            foreach (IParameterObject obj in objs)
            {
                instanceMap.Add(obj.GetType(), obj);
            }

            if (parameterObjectTypes.Any(t => !instanceMap.ContainsKey(t)))
            {
                throw new ArgumentException();
            }

            // State carried across arguments: used holds the parameters already given, subIndex is
            // -1 while an option name is expected and otherwise the index of curParam's next value
            // slot, and curObj is the instance that curParam's properties are set on.
            HashSet<Parameter> used = new HashSet<Parameter>();
            int subIndex = -1;
            Parameter curParam = null;
            IParameterObject curObj = null;

            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                // Two dashes plus at least one character make a long name; a lone "--" does not
                // and is looked up as the shortcut "-". A lone "-" is neither and is handled as a
                // value.
                bool isFullParam = arg.Length > 2 && arg[0] == '-' && arg[1] == '-';
                bool isShortcutParam = !isFullParam && arg.Length > 1 && arg[0] == '-';
                SubParameter subParam = null;
                bool isValue = false;

                // Runs at most twice: once to switch to the default parameter or leave an optional
                // slot, then again to handle the same argument under the new state.
                while (true)
                {
                    if (subIndex == -1)
                    {
                        if (isFullParam)
                        {
                            if (parameters.ContainsKey(arg.Substring(2)))
                            {
                                curObj = instanceMap[parameters[arg.Substring(2)].Item1];
                                curParam = parameters[arg.Substring(2)].Item2;
                            }
                            else
                            {
                                throw new ParsingException("Unknown parameter \"" + arg.Substring(2) + "\".");
                            }
                        }
                        else if (isShortcutParam)
                        {
                            // Shortcuts are not indexed, so every entry is scanned; a default
                            // KeyValuePair with a null Key means none matched.
                            KeyValuePair<string, Tuple<Type, Parameter>> shortcutEntry = parameters.FirstOrDefault(kvp => kvp.Value.Item2.Shortcut == arg.Substring(1));

                            if (shortcutEntry.Key != null)
                            {
                                curObj = instanceMap[shortcutEntry.Value.Item1];
                                curParam = shortcutEntry.Value.Item2;
                            }
                            else
                            {
                                throw new ParsingException("Unknown parameter \"" + arg.Substring(1) + "\".");
                            }
                        }
                        else if (parameters.ContainsKey("@default") && (!used.Contains(curParam = parameters["@default"].Item2) || curParam.AllowMultipleValues))
                        {
                            // A bare argument while no option is active starts the default
                            // parameter. subIndex becomes 0, and continue re-examines this same
                            // argument as the value for slot 0. The default can be filled once
                            // unless it allows multiple values.
                            used.Add(curParam);
                            curObj = instanceMap[parameters["@default"].Item1];
                            subIndex = 0;
                            continue;
                        }
                        else
                        {
                            throw new ParsingException("Unexpected value \"" + arg + "\".");
                        }

                        // Repeating an option is allowed only when AllowMultipleValues is set.
                        if (used.Contains(curParam) && !curParam.AllowMultipleValues)
                        {
                            throw new ParsingException("Parameter \"" + (isFullParam ? arg.Substring(2) : arg.Substring(1)) + "\" is specified more than once.");
                        }
                        used.Add(curParam);

                        SubParameter firstSubParam = curParam.SubParameters[0];

                        // A bool first slot is a flag: giving the option sets it to true. subIndex
                        // 0 plus the increment below sends the next argument to slot 1. For
                        // "--verbose" with a single bool slot, subIndex ends at 1, equals the slot
                        // count and resets to -1.
                        if (firstSubParam.Property.PropertyType == typeof(bool))
                        {
                            subIndex = 0;
                            firstSubParam.Property.SetValue(curObj, true);
                        }
                        else if (curParam.AllowMultipleValues && firstSubParam.Property.PropertyType == typeof(bool[]))
                        {
                            subIndex = 0;
                            // Repeatable flags append one true per occurrence, starting from an
                            // empty array when the property is still null, so giving the option
                            // three times yields three trues.
                            firstSubParam.Property.SetValue(curObj, (((bool[])firstSubParam.Property.GetValue(curObj)) ?? new bool[0]).Concat(new bool[] { true }).ToArray());
                        }
                        else
                        {
                            // A non-flag option consumes the following argument: the increment
                            // after this loop turns -1 into 0, the first slot.
                            subIndex = -1;
                        }
                        break;
                    }
                    else
                    {
                        subParam = curParam.SubParameters[subIndex];

                        // An argument that looks like an option ends an optional slot: subIndex
                        // drops to -1 and the loop re-reads the argument as an option name. For a
                        // required slot the argument is taken as the value.
                        if (arg.Length > 1 && arg[0] == '-' && subParam.IsOptional)
                        {
                            subIndex = -1;
                        }
                        else
                        {
                            isValue = true;
                            break;
                        }
                    }
                }

                if (isValue)
                {
                    // A single-use string[] slot takes every following argument up to the next one
                    // that starts with a dash, and i is stepped back so the outer loop reads that
                    // option next. "--files a b -x" sets files to {"a","b"}, then handles "-x".
                    if (!curParam.AllowMultipleValues && subParam.Property.PropertyType.IsArray && typeof(string).Equals(subParam.Property.PropertyType.GetElementType()))
                    {
                        LinkedList<string> strings = new LinkedList<string>();

                        while (true)
                        {
                            if (arg.Length > 1 && arg[0] == '-')
                            {
                                i--;
                                break;
                            }

                            strings.AddLast(arg);

                            // Stops at the last argument so args is never read past its end.
                            if (i >= args.Length - 1)
                            {
                                break;
                            }
                            else
                            {
                                i++;
                                arg = args[i];
                            }
                        }

                        subParam.Property.SetValue(curObj, strings.ToArray());
                    }
                    else
                    {
                        try
                        {
                            if (curParam.AllowMultipleValues)
                            {
                                // Repeatable options grow the array by one per occurrence: a
                                // property holding {1, 2} and the value "3" becomes {1, 2, 3}. A
                                // null property starts as an empty array of the element type.
                                Array srcArray = (Array)(subParam.Property.GetValue(curObj)) ?? Array.CreateInstance(subParam.Property.PropertyType.GetElementType(), 0);
                                Array dstArray = Array.CreateInstance(subParam.Property.PropertyType.GetElementType(), srcArray.Length + 1);
                                Array.Copy(srcArray, dstArray, srcArray.Length);
                                dstArray.SetValue(ParseString(subParam.Property.PropertyType.GetElementType(), arg, curParam.Name), srcArray.Length);
                                subParam.Property.SetValue(curObj, dstArray);
                            }
                            else if (curParam.SpecialType != null && typeof(Guid).Equals(subParam.Property.PropertyType) && typeof(IComponent).IsAssignableFrom(curParam.SpecialType))
                            {
                                // Among available components whose type fits the toolchain
                                // interface, ordered by name, the first whose lower-cased name
                                // without spaces equals the lower-cased argument is chosen, so
                                // "Foo Bar" is selected by "foobar" or "FooBar". Its Id goes into
                                // the Guid property.
                                IComponent component = Components.Instance.AvailableComponents
                                    .Where(c => curParam.SpecialType.IsAssignableFrom(c.GetType()))
                                    .OrderBy(c => c.Name).FirstOrDefault(c => c.Name.ToLowerInvariant().Replace(" ", String.Empty) == arg.ToLowerInvariant());

                                if (curParam.SpecialType.IsAssignableFrom(component.GetType()))
                                {
                                    subParam.Property.SetValue(curObj, component.Id);
                                }
                            }
                            else
                            {
                                subParam.Property.SetValue(curObj, ParseString(subParam.Property.PropertyType, arg, curParam.Name));
                            }
                        }
                        catch
                        {
                            // Any exception from conversion, lookup or property setting is
                            // reported with a message built from the parameter and the slot
                            // placeholder.
                            ThrowParsingException(curParam, arg, subParam);
                        }
                    }
                }

                // Advances to the next slot; once it reaches the slot count, or no parameter is
                // active, the parser expects an option name again.
                subIndex++;

                if (curParam == null || subIndex == curParam.SubParameters.Count)
                {
                    subIndex = -1;
                }
            }

            // A parameter may still be waiting for values when the arguments run out. Trailing
            // optional slots are skipped, and an unfilled required slot is an error. With slots
            // <src> and [<dst>], "--copy a" ends at subIndex 1, skips the optional slot, reaches
            // the count 2 and passes.
            if (subIndex != -1)
            {
                for (; subIndex < curParam.SubParameters.Count && curParam.SubParameters[subIndex].IsOptional; subIndex++)
                {
                }

                if (subIndex != -1 && subIndex != curParam.SubParameters.Count)
                {
                    throw new ParsingException("Error parsing arguments for \"" + curParam.Name + "\": unexpected end of command line.");
                }
            }
        }

        /// <summary>
        /// FileInfo and DirectoryInfo are built from the path text, and constructor failures become
        /// a ParsingException naming the parameter. Every other type goes through its
        /// TypeDescriptor converter with invariant culture, so "1.5" reads as a double whatever the
        /// system locale.
        /// </summary>
        private static object ParseString(Type type, string value, string parameterName)
        {
            if (typeof(System.IO.FileInfo).Equals(type))
            {
                try
                {
                    return new System.IO.FileInfo(value);
                }
                catch (Exception ex)
                {
                    throw new ParsingException("Invalid file name for parameter \"" + parameterName + "\": " + ex.Message);
                }
            }
            else if (typeof(System.IO.DirectoryInfo).Equals(type))
            {
                try
                {
                    return new System.IO.DirectoryInfo(value);
                }
                catch (Exception ex)
                {
                    throw new ParsingException("Invalid path specified for parameter \"" + parameterName + "\": " + ex.Message);
                }
            }
            else
            {
                return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(value);
            }
        }

        /// <summary>
        /// In the format, {0} is the argument, {1} the parameter name and {2} the slot placeholder.
        /// The placeholder is shown only when the parameter has more than one slot.
        /// </summary>
        private static void ThrowParsingException(Parameter parameter, string arg, SubParameter subParameter)
        {
            string message = "Error parsing \"{0}\" as argument for parameter \"{1}\".";
            if (parameter.Name == null)
            {
                message = "Error parsing \"{0}\" as \"{2}\".";
            }
            else if (parameter.SubParameters.Count > 1)
            {
                message = "Error parsing \"{0}\" as argument \"{2}\" for parameter \"{1}\".";
            }
            throw new ParsingException(string.Format(message, arg, parameter.Name, subParameter.Placeholder));
        }

        /// <summary>
        /// Prints usage information for the parameters of the types passed to the constructor
        /// of this <see cref="CommandLineParser"/> instance.
        /// </summary>
        /// <param name="extraToolCommandName">The command name for an extra tool that is a part of the Pelrifen Toolset, e.g. "pelrifen-qcomp".</param>
        /// <param name="extraToolFriendlyName">The friendly name for an extra tool that is a part of the Pelrifen Toolset, e.g. "Pelrifen Qcomp".</param>
        public void PrintUsageInformation(string extraToolCommandName = "", string extraToolFriendlyName = "")
        {
            // Sends every text fragment through ConsoleTextStream.CleanString before writing it to
            // the console.
            BuildUsageInformation(
                s => Console.Write(ConsoleTextStream.CleanString(s)),
                extraToolCommandName,
                extraToolFriendlyName);
        }

        private int FormattedLength(Parameter param)
        {
            return param.Name.Length + 2 +
                (string.IsNullOrEmpty(param.Shortcut) ? 0 : param.Shortcut.Length + 3) +
                param.SubParameters
                    .Where(sp => !string.IsNullOrEmpty(sp.Placeholder))
                    .Sum(sp => sp.Placeholder.Length + 3 + (sp.IsOptional ? 2 : 0));
        }

        /// <summary>
        /// Spaces and tabs are the only places where WordWrap may break a line.
        /// </summary>
        private static char[] WordBoundaries = new char[] { ' ', '\t' };

        private void BuildUsageInformation(Action<string> addString, string extraToolCommandName, string extraToolFriendlyName)
        {
            // The toolset banner with its version is printed only when no extra tool command name
            // is given.
            if (String.IsNullOrEmpty(extraToolCommandName))
            {
                // Reads the informational version of the entry assembly; the value "unofficial" is
                // shown as "unofficial build", any other value as "version <value>".
                string version = ((AssemblyInformationalVersionAttribute)Assembly.GetEntryAssembly().GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)[0]).InformationalVersion;
                if (version == "unofficial")
                {
                    version += " build";
                }
                else
                {
                    version = "version " + version;
                }
                addString.Invoke(CommandLineHelper.ExecutableName + " is part of the Pelrifen Toolset, " + version + "." + Environment.NewLine);
            }

            // maxLength is the widest option text, and maxCategoryLength is the width of the
            // category banners: the longest category plus 12. A console width of 0 or 1 falls back
            // to 80.
            int maxLength = sortedParameters.Max(p => FormattedLength(p));
            int maxCategoryLength = sortedParameters.Max(p => p.Category.Length) + 2 + 10;
            int consoleWidth = (Console.WindowWidth > 1) ? Console.WindowWidth : 80;
            // If the widest option takes a third of the console or more, each option goes on its
            // own line with its description at column 6. Otherwise descriptions start two columns
            // after the widest option. With width 80, a 27-character option gives 81 ≥ 80 and
            // selects the long layout.
            bool longParamNames = maxLength * 3 >= consoleWidth;
            int descStart = longParamNames ? 6 : maxLength + 2;

            if (!String.IsNullOrEmpty(description))
            {
                if (!string.IsNullOrEmpty(extraToolFriendlyName))
                {
                    addString.Invoke(extraToolFriendlyName + ": ");
                }
                // Wrapped one column short of the console width, like every text block below.
                AddLongString(
                    description,
                    consoleWidth - 1,
                    0,
                    0,
                    true,
                    s => addString.Invoke(s));
                addString.Invoke(Environment.NewLine);
            }

            bool needsMoreDetail = false;

            addString.Invoke("Usage: ");
            addString.Invoke(CommandLineHelper.ExecutableName);
            if (!string.IsNullOrEmpty(extraToolCommandName))
            {
                addString.Invoke(" " + extraToolCommandName);
            }

            // The usage line shows each default slot as <name>, bracketed when optional, and notes
            // whether any of them has a description worth listing.
            if (parameters.ContainsKey("@default"))
            {
                foreach (SubParameter sub in parameters["@default"].Item2.SubParameters)
                {
                    addString.Invoke(" ");
                    if (sub.IsOptional)
                        addString.Invoke("[");
                    addString.Invoke("<");
                    addString.Invoke(sub.Placeholder);
                    addString.Invoke(">");
                    if (sub.IsOptional)
                        addString.Invoke("]");

                    needsMoreDetail |= !string.IsNullOrEmpty(sub.Description);
                }
            }

            addString.Invoke(" <parameters...>" + Environment.NewLine);

            if (needsMoreDetail)
            {
                addString.Invoke(Environment.NewLine);

                foreach (SubParameter sub in parameters["@default"].Item2.SubParameters)
                {
                    if (!string.IsNullOrEmpty(sub.Description))
                    {
                        addString.Invoke("  ");
                        addString.Invoke(sub.Placeholder);
                        addString.Invoke(": ");
                        // The first line already holds "  placeholder: ", so its width is
                        // shortened by the placeholder length; later lines are indented by 4.
                        AddLongString(
                            sub.Description,
                            consoleWidth - 1,
                            -sub.Placeholder.Length,
                            4,
                            false,
                            s => addString.Invoke(s));
                    }
                }
            }

            string lastCategory = null;
            foreach (Parameter p in sortedParameters)
            {
                // Parameters in the "__internal" category are parsed but never listed.
                if (p.Category == "__internal")
                {
                    continue;
                }

                // A change to an empty category prints only a blank line; a named category gets a
                // dash banner. For banner width 18 and category "Input", " Input " is left-padded
                // to (18 + 5 + 2) / 2 = 12 characters, then right-padded to 18, giving "-----
                // Input ------".
                if (p.Category != lastCategory && string.IsNullOrEmpty(p.Category))
                {
                    addString.Invoke(Environment.NewLine);
                    lastCategory = p.Category;
                }
                else if (p.Category != lastCategory)
                {
                    string centeredName = (" " + p.Category + " ").PadLeft((maxCategoryLength + p.Category.Length + 2) / 2, '-').PadRight(maxCategoryLength, '-');
                    addString.Invoke(Environment.NewLine);
                    addString.Invoke(centeredName);
                    addString.Invoke(Environment.NewLine);
                    addString.Invoke(Environment.NewLine);
                    lastCategory = p.Category;
                }

                // Add command name
                if (!longParamNames)
                {
                    // Right-aligns the option text in the short layout, so every description
                    // begins at descStart.
                    addString.Invoke(string.Empty.PadRight(maxLength - FormattedLength(p)));
                }
                if (!String.IsNullOrEmpty(p.Shortcut))
                {
                    addString.Invoke("-");
                    addString.Invoke(p.Shortcut);
                    addString.Invoke(", ");
                }
                addString.Invoke("--");
                addString.Invoke(p.Name);

                foreach (SubParameter sp in p.SubParameters)
                {
                    if (!string.IsNullOrEmpty(sp.Placeholder))
                    {
                        addString.Invoke(" ");
                        if (sp.IsOptional)
                        {
                            addString.Invoke("[");
                        }
                        addString.Invoke("<");
                        addString.Invoke(sp.Placeholder);
                        addString.Invoke(">");
                        if (sp.IsOptional)
                        {
                            addString.Invoke("]");
                        }
                    }
                }

                if (longParamNames)
                {
                    addString.Invoke(Environment.NewLine);
                }
                else
                {
                    addString.Invoke("  ");
                }

                // A single-slot parameter prints its description right after the option; a
                // multi-slot parameter prints it through slot 0 in the loop below.
                if (p.SubParameters.Count == 1)
                {
                    AddLongString(
                        p.Description,
                        consoleWidth - 1,
                        0,
                        descStart,
                        longParamNames,
                        s => addString.Invoke(s));
                }

                for (int j = 0; j < p.SubParameters.Count; j++)
                {
                    SubParameter sp = p.SubParameters[j];
                    // Slot 0 of a multi-slot parameter carries the parameter description; other
                    // slots are described only when they have both a placeholder and a
                    // description.
                    bool indentDesc = (j == 0 && p.SubParameters.Count > 1) || (!string.IsNullOrEmpty(sp.Placeholder) && !string.IsNullOrEmpty(sp.Description));

                    // Enums, nullable enums and component Guid slots get a list of accepted values
                    // under their description.
                    Type specialType = null;
                    if (sp.Property.PropertyType.IsEnum)
                    {
                        specialType = sp.Property.PropertyType;
                    }
                    else if (sp.Property.PropertyType.IsGenericType &&
                             sp.Property.PropertyType.GetGenericTypeDefinition() == typeof(Nullable<>) &&
                             sp.Property.PropertyType.GetGenericArguments()[0].IsEnum)
                    {
                        specialType = sp.Property.PropertyType.GetGenericArguments()[0];
                    }
                    else if (p.SpecialType != null && typeof(Guid).Equals(sp.Property.PropertyType) && typeof(IComponent).IsAssignableFrom(p.SpecialType))
                    {
                        specialType = p.SpecialType;
                    }

                    if (indentDesc || specialType != null)
                    {
                        int pslen = 0;

                        // Slot 0 continues the option line; later slots start at the description
                        // column on a fresh line.
                        if (j != 0)
                        {
                            addString.Invoke(string.Empty.PadLeft(descStart));
                        }

                        // Placeholder labels are printed only when more than one slot has
                        // documentation, to tell their texts apart.
                        if (p.SubParameters.Count(other => HasDocs(other)) > 1)
                        {
                            addString.Invoke(sp.Placeholder);
                            addString.Invoke(": ");
                            pslen = sp.Placeholder.Length + 2;

                            if (!indentDesc)
                            {
                                addString.Invoke(Environment.NewLine);
                            }
                        }

                        if (indentDesc)
                        {
                            AddLongString(
                                j == 0 ? p.Description : sp.Description,
                                consoleWidth - 1,
                                -pslen,
                                descStart,
                                false,
                                s => addString.Invoke(s));
                        }

                        if (specialType != null)
                        {
                            if (specialType.IsEnum)
                            {
                                FieldInfo[] fields = specialType.GetFields();

                                // Enum members are the fields whose type is the enum itself, which
                                // leaves out the instance field holding the underlying value. If
                                // every member has a DescriptionAttribute, each is listed as a
                                // bullet with its text; otherwise the names are joined on one
                                // line.
                                if (fields.Where(f => f.DeclaringType == f.FieldType).All(f => f.GetCustomAttributes(typeof(DescriptionAttribute), false).Any()))
                                {
                                    foreach (FieldInfo field in fields.Where(f => f.DeclaringType == f.FieldType))
                                    {
                                        addString.Invoke(string.Empty.PadLeft(descStart));
                                        addString.Invoke("* " + field.Name);
                                        addString.Invoke(": ");
                                        // Indented two further columns under the bullet, with the
                                        // first line shortened by the member name and ": ".
                                        AddLongString(
                                            (field.GetCustomAttributes(typeof(DescriptionAttribute), false)[0] as DescriptionAttribute).Description,
                                            consoleWidth - 1,
                                            -(field.Name.Length + 2),
                                            descStart + 2,
                                            false,
                                            s => addString.Invoke(s));
                                    }
                                }
                                else
                                {
                                    if (!indentDesc)
                                    {
                                        addString.Invoke(string.Empty.PadLeft(descStart));
                                    }

                                    string names = "Accepted values: " + fields.Where(f => f.DeclaringType == f.FieldType).Select(f => f.Name).Aggregate((a, b) => a + ", " + b);

                                    AddLongString(
                                        names,
                                        consoleWidth - 1,
                                        indentDesc ? 0 : -pslen,
                                        descStart,
                                        indentDesc,
                                        s => addString.Invoke(s));
                                }
                            }
                            else if (typeof(IComponent).IsAssignableFrom(specialType))
                            {
                                IEnumerable<IComponent> components = Components.Instance.AvailableComponents.Where(c => specialType.IsAssignableFrom(c.GetType())).OrderBy(c => c.Name);

                                if (!indentDesc)
                                {
                                    addString.Invoke(string.Empty.PadLeft(descStart));
                                }

                                // Names are shown without spaces, the form that the component
                                // lookup in Parse matches.
                                string names = "Accepted values: " + components.Select(c => c.Name.Replace(" ", String.Empty)).Aggregate((a, b) => a + ", " + b);

                                AddLongString(
                                    names,
                                    consoleWidth - 1,
                                    indentDesc ? 0 : -pslen,
                                    descStart,
                                    indentDesc,
                                    s => addString.Invoke(s));
                            }
                        }
                    }
                }
                // In the long layout a blank line separates parameters.
                if (longParamNames)
                {
                    addString.Invoke(Environment.NewLine);
                }
            }

            addString.Invoke(Environment.NewLine);
        }

        /// <summary>
        /// Tells whether a slot gets its own help block: a placeholder with a description, or an
        /// enum or nullable enum type.
        /// </summary>
        private bool HasDocs(SubParameter subParameter)
        {
            if (!string.IsNullOrEmpty(subParameter.Placeholder) && !string.IsNullOrEmpty(subParameter.Description))
            {
                return true;
            }
            else if (subParameter.Property.PropertyType.IsEnum)
            {
                return true;
            }
            else if (subParameter.Property.PropertyType.IsGenericType &&
                     subParameter.Property.PropertyType.GetGenericTypeDefinition() == typeof(Nullable<>) &&
                     subParameter.Property.PropertyType.GetGenericArguments()[0].IsEnum)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Wraps the text to the width left after the indentation, and firstLineDeviation shortens
        /// or widens the first line. Every line is padded by the indentation except the first,
        /// unless indentFirstLine is set; callers leave it unset when they have already written
        /// text on that line. Each line already ends in a newline from WordWrap.
        /// </summary>
        private void AddLongString(string longString, int maxLineLength, int firstLineDeviation, int indentation, bool indentFirstLine, Action<string> addString)
        {
            string[] lines = WordWrap(longString, maxLineLength - indentation, firstLineDeviation);

            for (int i = 0; i < lines.Length; i++)
            {
                if (indentFirstLine || i > 0)
                {
                    addString.Invoke(string.Empty.PadLeft(indentation));
                }

                addString.Invoke(lines[i]);
            }
        }

        /// <summary>
        /// Keeps explicit line breaks by splitting on Environment.NewLine first, then breaks each
        /// piece at the last space or tab that fits and drops that character. With 10 columns,
        /// "alpha beta gamma" checks "alpha beta", breaks at index 5 into "alpha", and the
        /// remaining "beta gamma" fits. Empty pieces add no line.
        /// </summary>
        private string[] WordWrap(string input, int columns, int firstLineDeviation = 0)
        {
            bool firstLine = true;

            string[] lines = input.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);

            List<string> output = new List<string>();

            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];

                while (line.Length > (firstLine ? (columns + firstLineDeviation) : columns))
                {
                    // Search for most suitable wordbreak
                    int lastwbi = WordBoundaries.Select(c => line.Substring(0, firstLine ? (columns + firstLineDeviation) : columns).LastIndexOf(c)).Max();

                    if (lastwbi < 0)
                    {
                        // No word boundary fits, so the word is cut at the column width.
                        int cut = Math.Max(1, firstLine ? (columns + firstLineDeviation) : columns);
                        // Math.Max makes the cut at least one character long, so the loop advances
                        // even when the allowed width is zero or negative.
                        output.Add(line.Substring(0, cut) + Environment.NewLine);
                        line = line.Substring(cut);
                        firstLine = false;
                        continue;
                    }

                    output.Add(line.Substring(0, lastwbi) + Environment.NewLine);

                    // Lop off where we wrapped
                    line = line.Substring(lastwbi + 1);
                    // Only the first emitted line uses the deviated width; every later line uses
                    // the plain column count.
                    firstLine = false;
                }

                if (line.Length > 0)
                {
                    output.Add(line + Environment.NewLine);
                }
            }

            return output.ToArray();
        }

        /// <summary>
        /// The exception that is thrown when an error occurs while parsing a command line.
        /// </summary>
        public class ParsingException : Exception
        {
            /// <summary>
            /// Creates a new instance of the <see cref="ParsingException"/> class.
            /// </summary>
            /// <param name="message">The error message.</param>
            public ParsingException(string message) : base(message) { }
        }
    }
}
