using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Pelrifen.Automaton;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Exploration.Compiled
{
    /// <summary>
    /// Represents a compiled state.
    /// </summary>
    public sealed partial class CompiledState
    {
        private static readonly VariableSymbol RegionVariable = new VariableSymbol("clockRegion", RealType.Instance, false, null);

        private static int typeCount = 0;

        /// <summary>
        /// Expects the value being assigned on top of the evaluation stack. It is duplicated and
        /// the copy becomes the first argument of RuntimeLibrary.CheckBounds. Bounds hold the lower
        /// bound, the upper bound and the array level, and a missing bound leaves that side open.
        /// Nothing is emitted unless safe code is enabled and the field has recorded bounds.
        /// </summary>
        private void GenerateBoundsCheck(ILGenerator ilgen, FieldInfo fieldInfo, int arrayLevel, string errorObjectRef, Expression rhs = null)
        {
            if (this.config.GenerateSafeCode && this.boundedFields.TryGetValue(fieldInfo, out var bounds))
            {
                // Check whether bounds are relevant
                if (bounds.Item3 != arrayLevel)
                {
                    return;
                }

                if (rhs != null)
                {
                    // Check whether rhs is within bounds
                    if (rhs is NumericValue numericRHS)
                    {
                        // A constant right-hand side that is already inside both bounds needs no
                        // runtime check.
                        if ((!bounds.Item1.HasValue || numericRHS.Value >= bounds.Item1.Value)
                            && (!bounds.Item2.HasValue || numericRHS.Value <= bounds.Item2.Value))
                        {
                            // RHS is within bounds, no need for check
                            return;
                        }

                    }
                    // The minimum and maximum are queried only for sides that have a bound.
                    // NumericValue.Zero fills in for the other side so the null test below still
                    // passes. If either result is not a NumericValue, the check is emitted.
                    // Example: bounds [0, 10] and an rhs range of [2, 5] skip the check.
                    NumericValue minimumRHS = (bounds.Item1.HasValue ? rhs.GetMinimumValue() : NumericValue.Zero) as NumericValue;
                    NumericValue maximumRHS = (bounds.Item2.HasValue ? rhs.GetMaximumValue() : NumericValue.Zero) as NumericValue;

                    if (minimumRHS != null && maximumRHS != null
                        && (!bounds.Item1.HasValue || minimumRHS.Value >= bounds.Item1.Value)
                        && (!bounds.Item2.HasValue || maximumRHS.Value <= bounds.Item2.Value))
                    {
                        // Entire range of rhs is within bounds, not need for check
                        return;
                    }
                }
                // Generate check

                ilgen.Emit(OpCodes.Dup);
                // The 32-bit overload is used only for int32 stack types whose bounds both fit in
                // int. Example: an int field bounded by 3000000000 takes the 64-bit path, and the
                // value is widened first.
                if (ExpressionCompiler.IsInt32StackType(fieldInfo.FieldType)
                    && (!bounds.Item1.HasValue || (bounds.Item1.Value >= int.MinValue && bounds.Item1.Value <= int.MaxValue))
                    && (!bounds.Item2.HasValue || (bounds.Item2.Value >= int.MinValue && bounds.Item2.Value <= int.MaxValue)))
                {
                    // A missing bound becomes the extreme of the type, so that side never fails.
                    if (bounds.Item1.HasValue)
                        ilgen.Emit(OpCodes.Ldc_I4, (int)bounds.Item1.Value);
                    else
                        ilgen.Emit(OpCodes.Ldc_I4, int.MinValue);
                    if (bounds.Item2.HasValue)
                        ilgen.Emit(OpCodes.Ldc_I4, (int)bounds.Item2.Value);
                    else
                        ilgen.Emit(OpCodes.Ldc_I4, int.MaxValue);
                    ilgen.Emit(OpCodes.Ldstr, errorObjectRef);
                    // Without a right-hand side there is no source location, so null is passed as
                    // the ILocation.
                    if (rhs == null)
                    {
                        ilgen.Emit(OpCodes.Ldnull);
                    }
                    else
                    {
                        // A location object cannot be embedded in IL, so its string form is loaded
                        // and a CompiledLocation is built from it at runtime.
                        ilgen.Emit(OpCodes.Ldstr, rhs.Location.ToString());
                        ilgen.Emit(OpCodes.Newobj, typeof(CompiledLocation).GetConstructor(new Type[] { typeof(string) }));
                    }
                    ilgen.Emit(OpCodes.Call, typeof(RuntimeLibrary).GetMethod(nameof(RuntimeLibrary.CheckBounds), new Type[] {
                    typeof(int), typeof(int), typeof(int), typeof(string), typeof(ILocation) }));
                }
                else
                {
                    // Widens any non-long value so the stack matches the long overload.
                    if (!typeof(long).Equals(fieldInfo.FieldType))
                    {
                        ilgen.Emit(OpCodes.Conv_I8);
                    }

                    if (bounds.Item1.HasValue)
                        ilgen.Emit(OpCodes.Ldc_I8, bounds.Item1.Value);
                    else
                        ilgen.Emit(OpCodes.Ldc_I8, long.MinValue);
                    if (bounds.Item2.HasValue)
                        ilgen.Emit(OpCodes.Ldc_I8, bounds.Item2.Value);
                    else
                        ilgen.Emit(OpCodes.Ldc_I8, long.MaxValue);
                    ilgen.Emit(OpCodes.Ldstr, errorObjectRef);
                    if (rhs == null)
                    {
                        ilgen.Emit(OpCodes.Ldnull);
                    }
                    else
                    {
                        ilgen.Emit(OpCodes.Ldstr, rhs.Location.ToString());
                        ilgen.Emit(OpCodes.Newobj, typeof(CompiledLocation).GetConstructor(new Type[] { typeof(string) }));
                    }
                    ilgen.Emit(OpCodes.Call, typeof(RuntimeLibrary).GetMethod(nameof(RuntimeLibrary.CheckBounds), new Type[] {
                    typeof(long), typeof(long), typeof(long), typeof(string), typeof(ILocation) }));
                }
            }
        }

        /// <summary>
        /// Generates code to store a computation result to a variable.
        /// The stack must contain a reference to the CompiledState object (this) and the value to be stored.
        /// </summary>
        /// <param name="sym">The variable</param>
        /// <param name="ilgen">The IL code generator</param>
        /// <param name="scope">The scope the variable refers to</param>
        [Obsolete]
        internal void GenerateStore(VariableSymbol sym, ILGenerator ilgen, Automaton.Automaton scope)
        {
            // Location of variable is stored in field corresponding to the variable
            ilgen.Emit(OpCodes.Stfld, GetFieldInfo(scope, sym));
        }

        /// <summary>
        /// Gets the exploration configuration.
        /// </summary>
        public ExplorationConfiguration Configuration => this.config;

        /// <summary>
        /// Gets the number of variables in the state.
        /// </summary>
        public int StateVariableCount => this.stateFieldInfos.Count;

        /// <summary>
        /// Gets a dictionary of the constants. The key is the constant symbol and the value is the index of the constant.
        /// </summary>
        public Dictionary<ConstantSymbol, int> Constants => this.constantIndices;

        /// <summary>
        /// Gets a dictionary of the clock variables.
        /// The key is the clock symbol and the value is the index of the clock.
        /// </summary>
        public Dictionary<VariableSymbol, int> ClockVariables => this.clockVariableIndices;

        /// <summary>
        /// Gets a dictionary of the continuous variables.
        /// The key is the variable symbol and the value is the index of the variable.
        /// </summary>
        public Dictionary<VariableSymbol, int> ContinuousVariables => this.continuousVariableIndices;

        /// <summary>
        /// Gets the compiled state type.
        /// </summary>
        public Type CompiledStateType
        {
            get
            {
                // Reading this before compilation throws InvalidOperationException. The same rule
                // applies to the other compiled members below.
                if (!this.isCompiled)
                {
                    throw new InvalidOperationException();
                }
                return this.compiledStateType;
            }
        }

        public Type CompiledTransientType
        {
            get
            {
                if (!this.isCompiled)
                {
                    throw new InvalidOperationException();
                }
                return this.compiledTransientType;
            }
        }

        /// <summary>
        /// Gets the field info corresponding to the maximum clock values.
        /// </summary>
        public FieldInfo MaximumClockValuesField
        {
            get
            {
                if (!this.isCompiled)
                {
                    throw new InvalidOperationException();
                }
                return this.maximumClockValuesField;
            }
        }

        /// <summary>
        /// Gets the field info corresponding to the clock region value.
        /// </summary>
        public FieldInfo RegionField
        {
            get
            {
                if (!this.isCompiled)
                {
                    throw new InvalidOperationException();
                }
                return this.regionField;
            }
        }

        internal CompiledAutomata CompiledAutomata => this.compiledAutomata;

        public int MinAssignmentIndex => minAssignmentIndex;

        public int MaxAssignmentIndex => maxAssignmentIndex;

        /// <summary>
        /// Leaves a new LocationTypeInfo on the stack, built from the automaton's location names in
        /// their array order. Each call declares a new local in the generator.
        /// </summary>
        internal static void EmitLocationTypeInfo(ILGenerator ilg, Automaton.Automaton automaton)
        {
            string[] locationValues = Array.ConvertAll(automaton.Locations, l => l.Name);
            LocalBuilder arrayLocalBuilder = ilg.DeclareLocal(typeof(string[]));
            ilg.Emit(OpCodes.Ldc_I4, locationValues.Length);
            ilg.Emit(OpCodes.Newarr, typeof(string));
            ilg.Emit(OpCodes.Stloc, arrayLocalBuilder);
            for (int i = 0; i < locationValues.Length; i++)
            {
                ilg.Emit(OpCodes.Ldloc, arrayLocalBuilder);
                ilg.Emit(OpCodes.Ldc_I4, i);
                ilg.Emit(OpCodes.Ldstr, locationValues[i]);
                ilg.Emit(OpCodes.Stelem, typeof(string));
            }
            ilg.Emit(OpCodes.Ldloc, arrayLocalBuilder);
            ilg.Emit(OpCodes.Newobj, typeof(LocationTypeInfo).GetConstructor(new Type[] { typeof(string[]) }));
        }

        /// <summary>
        /// Collates the hash code methods of each SHA and automaton, and also normal and projection hash code methods.
        /// This makes it easier to generate the code.
        /// </summary>
        private sealed class HashCodeMethods
        {
            public static readonly HashCodeMethods Empty = new HashCodeMethods();

            private MultiScopedTextStream allTexts;
            private Func<int> getNextUniqueNumber;

            /// <summary>
            /// The counter is created lazily, so numbers start at 1.
            /// </summary>
            public int GetUniqueNumber()
            {
                if (getNextUniqueNumber == null)
                {
                    int nextUniqueNumber = 0;
                    getNextUniqueNumber = () => { return ++nextUniqueNumber; };
                }
                return getNextUniqueNumber();
            }

            /// <summary>
            /// A clone shares the counter only if it existed before cloning, so both copies then
            /// draw from one sequence. The combined text stream is not copied and is rebuilt on
            /// first access.
            /// </summary>
            public HashCodeMethods Clone()
            {
                return new HashCodeMethods()
                {
                    getNextUniqueNumber = this.getNextUniqueNumber,
                    NormalImpl = this.NormalImpl,
                    NormalText = this.NormalText,
                    AlternativeImpl = this.AlternativeImpl,
                    AlternativeText = this.AlternativeText,
                    ProjectionImpl = this.ProjectionImpl,
                    ProjectionText = this.ProjectionText,
                    AlternativeProjectionImpl = this.AlternativeProjectionImpl,
                    AlternativeProjectionText = this.AlternativeProjectionText
                };
            }

            /// <summary>
            /// Returns a multi scoped text stream that includes each other text stream.
            /// </summary>
            public MultiScopedTextStream AllTexts
            {
                get
                {
                    // Only NormalText decides whether texts exist. Without it, null is returned
                    // even if other streams are set. The combination is cached, so streams
                    // assigned after the first access are left out.
                    if (HasTexts)
                    {
                        if (allTexts == null)
                        {
                            List<ScopedTextStream> texts = new List<ScopedTextStream>();
                            if (NormalText != null) texts.Add(NormalText);
                            if (AlternativeText != null) texts.Add(AlternativeText);
                            if (ProjectionText != null) texts.Add(ProjectionText);
                            if (AlternativeProjectionText != null) texts.Add(AlternativeProjectionText);
                            allTexts = new MultiScopedTextStream(texts.ToArray());
                        }
                        return allTexts;
                    }
                    return null;
                }
            }

            public ILGenerator NormalImpl;
            public ScopedTextStream NormalText;
            public ILGenerator AlternativeImpl;
            public ScopedTextStream AlternativeText;
            public ILGenerator ProjectionImpl;
            public ScopedTextStream ProjectionText;
            public ILGenerator AlternativeProjectionImpl;
            public ScopedTextStream AlternativeProjectionText;

            public bool HasTexts => NormalText != null;
            
            public bool HasProjectionTexts => ProjectionText != null;
        }

        /// <summary>
        /// The initial value is required. The automaton is optional and may be null.
        /// </summary>
        private sealed class TransientVariableInfo
        {
            public Expression InitialValue { get; set; }
            public Automaton.Automaton AutomatonWithLocationValues { get; set; }
            public FieldInfo InitialValueField { get; set; }

            public TransientVariableInfo(Expression initialValue, Automaton.Automaton automatonWithLocationValues = null)
            {
                ArgumentNullException.ThrowIfNull(initialValue, nameof(initialValue));

                InitialValue = initialValue;
                AutomatonWithLocationValues = automatonWithLocationValues;
            }
        }
    }
}
