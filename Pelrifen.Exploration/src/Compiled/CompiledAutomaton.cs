/*
 * Turns one automaton into a .NET type generated at runtime. Compile defines a public sealed
 * subclass of AutomatonBase, closed over the state and transient types of the CompiledState, and
 * emits IL for each member that exploration queries. Most emitted methods first read the
 * automaton's current location from the state passed by reference as argument 1. They then
 * dispatch through nested jump tables on location, transition, target and, in Jump, assignment
 * index, and each leaf bakes in constants or compiled expressions for that exact case. The
 * configured time type decides which variants get real bodies; the rest throw
 * NotSupportedException when called.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using Pelrifen.Automaton;
using Pelrifen.Exploration.Formulas;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Exploration.Compiled
{
	/// <summary>
	/// A class that represents a .NET type that was constructed based on an automaton.
	/// Cannot be inherited.
	/// </summary>
	internal sealed class CompiledAutomaton
	{
        /// <summary>
        /// Shared by every instance and incremented atomically in Compile, so each generated type
        /// gets its own numeric suffix even when automata are compiled on several threads at once.
        /// The first type compiled is numbered 1.
        /// </summary>
        private static int automatonTypeCount = 0;

		/// <summary>
		/// The automaton whose locations, edges, destinations, variables and initial values are
		/// read by every Create method while IL is emitted.
		/// </summary>
		private readonly Automaton.Automaton automaton;
        /// <summary>
        /// Supplies the generated state and transient types, the module builder, the configuration,
        /// the variable index maps and the IL helpers used by all Create methods. Compile sets it
        /// to null once the type exists, so the Create methods can only run before that point.
        /// </summary>
        private CompiledState compiledState;
		/// <summary>
		/// Becomes true only at the end of a successful Compile. It rejects a second compilation
		/// and gates the CompiledType and Constructor properties.
		/// </summary>
		private bool isCompiled;
		private Type compiledType;
		/// <summary>
		/// Holds the constructor builder obtained while defining the type. The Constructor property
		/// hands out this same object.
		/// </summary>
		private ConstructorInfo constructor;

		/// <summary>
		/// Initializes a new instance of the <see cref="CompiledAutomaton"/> class.
		/// </summary>
		/// <param name="automaton">The underlying automaton.</param>
		/// <param name="compiledState">The compiled state.</param>
		public CompiledAutomaton(Automaton.Automaton automaton, CompiledState compiledState)
		{
			// Both arguments are required. A null one throws before anything is stored, so every
			// instance starts with an automaton and a compiled state.
			if(automaton == null)
			{
				throw new ArgumentNullException("automaton");
			}

            if (compiledState == null)
            {
                throw new ArgumentNullException("compiledState");
            }

			this.automaton = automaton;
            this.compiledState = compiledState;
		}

		/// <summary>
		/// Compiles this automaton.
		/// </summary>
		/// <param name="edgeLabelMapping">The mapping from edge labels to integer.</param>
		public void Compile(Dictionary<EdgeLabel, int> edgeLabelMapping)
		{
			// A second call throws, because the type has already been created and the compiled
			// state has already been released.
			if(isCompiled)
			{
				throw new InvalidOperationException();
			}

            // If two automata were compiled before, this call yields 3 and the type is named
            // CompiledAutomata.Automaton3. The invariant culture keeps the digits independent of
            // the current thread's locale.
            var automatonTypeIndex = Interlocked.Increment(ref automatonTypeCount);
            var typeName = "CompiledAutomata.Automaton" + automatonTypeIndex.ToString(CultureInfo.InvariantCulture);
            // The base class is closed over the generated state and transient types. Every emitted
            // override takes these by reference, so it reads and writes the caller's structure
            // directly.
            var baseType = typeof(AutomatonBase<,>).MakeGenericType(compiledState.CompiledStateType, compiledState.CompiledTransientType);
            // The type is public and sealed and is defined in the module builder reached through
            // the compiled state, next to the state types it refers to.
            var tb = compiledState.CompiledAutomata.ModuleBuilder.DefineType(typeName, TypeAttributes.Public | TypeAttributes.Sealed, baseType);

		    // Every Create call adds members to the same type builder and reads compiledState, so
		    // all of them must run before the field is cleared below.
		    constructor = CreateConstructor(tb, baseType);
		    CreateNameProperty(tb);
		    CreateLocationVariableProperty(tb);
		    CreateLocationCountProperty(tb);
		    CreateGetLocation(tb);
            CreateGetLocationName(tb);
            CreateGetTransitionCount(tb);
            CreateGetTransitionLabel(tb, edgeLabelMapping);
            CreateGetInvariant(tb);
            CreateGetGuard(tb);
            CreateGetRate(tb);
            CreateGetTargetCount(tb);
            CreateGetProbability(tb);
		    CreateSetInitialStateAndTransients(tb);
            CreateGetSymbolicInitialStates(tb);
		    CreateGetSymbolicUpdates(tb);
		    CreateJump(tb);

		    // CreateType finalizes the emitted IL; members can no longer be added after this call.
		    // Clearing compiledState and then setting isCompiled leaves the instance usable only
		    // through its read-only properties.
		    this.compiledType = tb.CreateType();
            this.compiledState = null;
            isCompiled = true;
		}

		private void CreateNameProperty(TypeBuilder tb)
        {
            var pb = tb.DefineProperty("Name", PropertyAttributes.None, typeof(string), null);
            // FamANDAssem combined with Family gives FamORAssem, that is protected internal
            // access. Final and Virtual without NewSlot make the getter a sealed override of the
            // base member with the same name and signature. Every method emitted in this class
            // uses this attribute set.
            var mb = tb.DefineMethod("get_Name", MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual | MethodAttributes.HideBySig | MethodAttributes.SpecialName, typeof(string), Type.EmptyTypes);
            var ilgen = mb.GetILGenerator();

            // The automaton's name is fixed as a string literal when the type is built, so the
            // getter returns it without touching any instance state.
            ilgen.Emit(OpCodes.Ldstr, this.automaton.Name);
            ilgen.Emit(OpCodes.Ret);

            pb.SetGetMethod(mb);
        }

        private void CreateLocationVariableProperty(TypeBuilder tb)
        {
            var pb = tb.DefineProperty("LocationVariable", PropertyAttributes.None, typeof(int), null);
            var mb = tb.DefineMethod("get_LocationVariable", MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual | MethodAttributes.HideBySig | MethodAttributes.SpecialName, typeof(int), Type.EmptyTypes);
            var ilgen = mb.GetILGenerator();

            // Asks the compiled state for the slot index it reports for this automaton with a
            // default variable symbol, and bakes that number in as a constant. The generated
            // getter returns the same value on every call.
            ilgen.Emit(OpCodes.Ldc_I4, this.compiledState.GetStateVariableIndex(this.automaton, default(VariableSymbol)));
            ilgen.Emit(OpCodes.Ret);

            pb.SetGetMethod(mb);
        }

        private void CreateLocationCountProperty(TypeBuilder tb)
        {
            var pb = tb.DefineProperty("LocationCount", PropertyAttributes.None, typeof(int), null);
            var mb = tb.DefineMethod("get_LocationCount", MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual | MethodAttributes.HideBySig | MethodAttributes.SpecialName, typeof(int), Type.EmptyTypes);
            var ilgen = mb.GetILGenerator();

            // The number of locations at compile time becomes a constant. The same number sets how
            // many cases every location jump table in this type has.
            ilgen.Emit(OpCodes.Ldc_I4, this.automaton.Locations.Length);
            ilgen.Emit(OpCodes.Ret);

            pb.SetGetMethod(mb);
        }

        private static ConstructorInfo CreateConstructor(TypeBuilder tb, Type baseType)
        {
            // DefineDefaultConstructor emits a public parameterless constructor that only calls
            // the base class's parameterless constructor. The baseType argument is not used.
            return tb.DefineDefaultConstructor(MethodAttributes.Public);
        }

        private void CreateGetLocation(TypeBuilder tb)
        {
            // Argument 1 of the emitted method is the compiled state passed by reference.
            var parameterTypes = new[] { this.compiledState.CompiledStateType.MakeByRefType() };
            var mb = tb.DefineMethod("GetLocation", MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual, typeof(int), parameterTypes);
            var ilgen = mb.GetILGenerator();
    
            // Pushes this automaton's location value from the state in argument 1, and the method
            // returns it unchanged. SetInitialState and Jump store indices into
            // automaton.Locations in that slot, so the value is the index that all other jump
            // tables dispatch on.
            this.compiledState.GenerateStateOrTransientVariableLoad(null, ilgen, this.automaton, ilg =>
            {
                ilg.Emit(OpCodes.Ldarg_1);
            }, true, false, false);

            ilgen.Emit(OpCodes.Ret);
        }

        private void CreateGetLocationName(TypeBuilder tb)
        {
            // Unlike the other lookups, this method takes the location index itself as argument 1
            // rather than a state.
            var mb = tb.DefineMethod("GetLocationName", MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual, typeof(string), new[] { typeof(int) });
            var ilgen = mb.GetILGenerator();

            ilgen.Emit(OpCodes.Ldarg_1);
            // The jump table consumes the index on the stack and emits one case per location. Each
            // case returns that location's name as a literal; for example, index 2 returns the
            // name of Locations[2].
            CompilerHelper.CreateJumpTable(ilgen, this.automaton.Locations.Length, locationIndex =>
                {
                    ilgen.Emit(OpCodes.Ldstr, this.automaton.Locations[locationIndex].Name);
                    ilgen.Emit(OpCodes.Ret);
                });
        }

        private void CreateGetTransitionCount(TypeBuilder tb)
        {
            var parameterTypes = new[] { this.compiledState.CompiledStateType.MakeByRefType() };
            var mb = tb.DefineMethod("GetTransitionCount", MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual, typeof(int), parameterTypes);
            var ilgen = mb.GetILGenerator();

            // Same prologue as GetLocation: the current location index stays on the stack for the
            // jump table that follows. Every method below that takes a state starts this way.
            this.compiledState.GenerateStateOrTransientVariableLoad(null, ilgen, this.automaton, ilg =>
            {
                ilg.Emit(OpCodes.Ldarg_1);
            }, true, false, false);

            CompilerHelper.CreateJumpTable(ilgen, this.automaton.Locations.Length, locationIndex =>
                {
                    // The location's edge count is a constant, so a location without edges returns
                    // 0. Transition indices used by the other methods range from 0 up to this
                    // count minus one.
                    ilgen.Emit(OpCodes.Ldc_I4, this.automaton.Locations[locationIndex].Edges.Length);
				    ilgen.Emit(OpCodes.Ret);
                });
		}

        /// <summary>
        /// Emits a two-level dispatch: the location comes from the state, then the transition index
        /// comes from argument 2.
        /// </summary>
        private void CreateGetTransitionLabel(TypeBuilder tb, Dictionary<EdgeLabel, int> edgeLabelMapping)
        {
            var parameterTypes = new[] { this.compiledState.CompiledStateType.MakeByRefType(), typeof(int) };
            var mb = tb.DefineMethod("GetTransitionLabel", MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual, typeof(int), parameterTypes);
            var ilgen = mb.GetILGenerator();

            this.compiledState.GenerateStateOrTransientVariableLoad(null, ilgen, this.automaton, ilg =>
            {
                ilg.Emit(OpCodes.Ldarg_1);
            }, true, false, false);

            CompilerHelper.CreateJumpTable(ilgen, this.automaton.Locations.Length, locationIndex =>
                {
                    var location = this.automaton.Locations[locationIndex];

                    // Argument 2 is the transition index within the current location. It selects
                    // the case of the inner table.
                    ilgen.Emit(OpCodes.Ldarg_2);
                    CompilerHelper.CreateJumpTable(ilgen, location.Edges.Length, edgeIndex =>
                        {
                            var edgeLabel = location.Edges[edgeIndex].Label;

                            // Edges without a label map to 0. Every other label is looked up while
                            // the IL is emitted, so a label missing from edgeLabelMapping makes
                            // Compile fail with KeyNotFoundException rather than the generated
                            // method.
                            ilgen.Emit(OpCodes.Ldc_I4, (edgeLabel == null) ? 0 : edgeLabelMapping[edgeLabel]);
                            ilgen.Emit(OpCodes.Ret);
                        });
				});
		}

        /// <summary>
        /// Same two-level dispatch as GetTransitionLabel; each leaf reports how many destinations
        /// the chosen edge has.
        /// </summary>
        private void CreateGetTargetCount(TypeBuilder tb)
        {
            var parameterTypes = new[] { this.compiledState.CompiledStateType.MakeByRefType(), typeof(int) };
            var mb = tb.DefineMethod("GetTargetCount", MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual, typeof(int), parameterTypes);
            var ilgen = mb.GetILGenerator();

            this.compiledState.GenerateStateOrTransientVariableLoad(null, ilgen, this.automaton, ilg =>
            {
                ilg.Emit(OpCodes.Ldarg_1);
            }, true, false, false);

            CompilerHelper.CreateJumpTable(ilgen, this.automaton.Locations.Length, locationIndex =>
                {
                    var location = this.automaton.Locations[locationIndex];

                    ilgen.Emit(OpCodes.Ldarg_2);
                    CompilerHelper.CreateJumpTable(ilgen, location.Edges.Length, edgeIndex =>
                        {
                            // Returns the destination count of the chosen edge as a constant. This
                            // count is the range of the target index used by the probability
                            // methods, GetSymbolicUpdates and Jump.
                            ilgen.Emit(OpCodes.Ldc_I4, location.Edges[edgeIndex].Destinations.Length);
                            ilgen.Emit(OpCodes.Ret);
                        });
				});
		}

        /// <summary>
        /// Emits five invariant variants: a Boolean one, a symbolic one, and overloads writing into
        /// a double interval set, an integer interval set or a difference bound matrix. Each has a
        /// body only under the time types it checks for.
        /// </summary>
        private void CreateGetInvariant(TypeBuilder tb)
        {
            //
            // GetInvariant
            //

            var mb = tb.DefineMethod("GetInvariant", MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual, typeof(bool), new[] { this.compiledState.CompiledStateType.MakeByRefType() });
            var ilgen = mb.GetILGenerator();

            // The Boolean invariant is generated only for the discrete, real and regions time
            // types. Under any other time type the body does nothing but throw
            // NotSupportedException.
            if (this.compiledState.Configuration.TimeType == ExplorationTimeType.Discrete || this.compiledState.Configuration.TimeType == ExplorationTimeType.Real || this.compiledState.Configuration.TimeType == ExplorationTimeType.Regions)
            {
                this.compiledState.GenerateStateOrTransientVariableLoad(null, ilgen, this.automaton, ilg =>
                {
                    ilg.Emit(OpCodes.Ldarg_1);
                }, true, false, false);

                CompilerHelper.CreateJumpTable(ilgen, this.automaton.Locations.Length, locationIndex =>
                {
                    var location = this.automaton.Locations[locationIndex];

                    // Expressions compiled with this state read variables through argument 1, the
                    // state reference. The remaining loaders are left null, and the last flag is
                    // false.
                    var cState = new CompilationState(ilgen, this.automaton, location, ilg =>
                    {
                        ilg.Emit(OpCodes.Ldarg_1);
                    }, null, null, null, null, false);

                    // Only the first component of the result of extracting differential equations
                    // with class None is compiled. The resulting Boolean is returned directly.
                    this.compiledState.CompileExpression(location.TimeProgress.Expression.ExtractDifferentialEquations(DifferentialEquationClass.None).Item1, cState);
                    ilgen.Emit(OpCodes.Ret);
                });
            }
            else
            {
                // ThrowException emits IL that constructs and throws the exception. Compile
                // therefore succeeds, and the failure only surfaces if the generated method is
                // invoked.
                ilgen.ThrowException(typeof(NotSupportedException));
            }

            //
            // GetSymbolicInvariant
            //

            mb = tb.DefineMethod("GetSymbolicInvariant", MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual, typeof(Formula), new[] { this.compiledState.CompiledStateType.MakeByRefType() });
            ilgen = mb.GetILGenerator();

            // The symbolic invariant returns a Formula and has a body only under the symbolic time
            // type.
            if (this.compiledState.Configuration.TimeType == ExplorationTimeType.Symbolic)
            {
                this.compiledState.GenerateStateOrTransientVariableLoad(null, ilgen, this.automaton, ilg =>
                {
                    ilg.Emit(OpCodes.Ldarg_1);
                }, true, false, false);

    			CompilerHelper.CreateJumpTable(ilgen, this.automaton.Locations.Length, locationIndex =>
    				{
				        var location = this.automaton.Locations[locationIndex];

    				    var cState = new CompilationState(ilgen, this.automaton, location, ilg =>
    				        {
    				            ilg.Emit(OpCodes.Ldarg_1);
    				        }, null, null, null, null, false);

    					// Here the whole time progress expression is compiled, without extracting
    					// differential equations, into code that builds and returns a Formula for
    					// the location.
    					this.compiledState.CompileSymbolicExpression(location.TimeProgress.Expression, cState);
    					ilgen.Emit(OpCodes.Ret);
    				});
    		}
            else
            {
                ilgen.ThrowException(typeof(NotSupportedException));
            }
            
            //
            // GetContinuousInvariant
            //

            mb = tb.DefineMethod("GetInvariant", MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual, typeof(void), new[] { this.compiledState.CompiledStateType.MakeByRefType(), typeof(DoubleIntervalSet).MakeByRefType() });
            ilgen = mb.GetILGenerator();

            // This overload takes a DoubleIntervalSet by reference as argument 2 and returns
            // nothing, so the result is written through that argument. It has a body only under
            // real time.
            if (this.compiledState.Configuration.TimeType == ExplorationTimeType.Real)
            {
                this.compiledState.GenerateStateOrTransientVariableLoad(null, ilgen, this.automaton, ilg =>
                {
                    ilg.Emit(OpCodes.Ldarg_1);
                }, true, false, false);

                CompilerHelper.CreateJumpTable(ilgen, this.automaton.Locations.Length, locationIndex =>
                {
                    var location = this.automaton.Locations[locationIndex];
                    // The first loader pushes the state and the second pushes the interval set in
                    // argument 2. Only the first component of the clock differential-equation
                    // extraction of the time progress is compiled.
                    this.compiledState.CompileTimeConstraint(location.TimeProgress.Expression.ExtractDifferentialEquations(DifferentialEquationClass.Clock).Item1, ilgen, this.automaton, location, ilg =>
                    {
                        ilg.Emit(OpCodes.Ldarg_1);
                    }, ilg =>
                    {
                        ilg.Emit(OpCodes.Ldarg_2);
                    });

                    ilgen.Emit(OpCodes.Ret);
                });
            }
            else
            {
                ilgen.ThrowException(typeof(NotSupportedException));
            }
            
            //
            // GetDiscreteInvariant
            //

            mb = tb.DefineMethod("GetInvariant", MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual, typeof(void), new[] { this.compiledState.CompiledStateType.MakeByRefType(), typeof(Int32IntervalSet).MakeByRefType() });
            ilgen = mb.GetILGenerator();

            // The Int32IntervalSet overload is the regions counterpart. It passes the unmodified
            // time progress expression to the scaled time-constraint compiler, with the set in
            // argument 2.
            if (this.compiledState.Configuration.TimeType == ExplorationTimeType.Regions)
            {
                this.compiledState.GenerateStateOrTransientVariableLoad(null, ilgen, this.automaton, ilg =>
                {
                    ilg.Emit(OpCodes.Ldarg_1);
                }, true, false, false);

                CompilerHelper.CreateJumpTable(ilgen, this.automaton.Locations.Length, locationIndex =>
                {
                    var location = this.automaton.Locations[locationIndex];
                    this.compiledState.CompileScaledTimeConstraint(location.TimeProgress.Expression, ilgen, this.automaton, location, ilg =>
                    {
                        ilg.Emit(OpCodes.Ldarg_1);
                    }, ilg =>
                    {
                        ilg.Emit(OpCodes.Ldarg_2);
                    });

                    ilgen.Emit(OpCodes.Ret);
                });
            }
            else
            {
                ilgen.ThrowException(typeof(NotSupportedException));
            }

            // The DifferenceBoundMatrix overload is generated for the zones time type. It compiles
            // the full time progress expression against the matrix passed as argument 2.
            mb = tb.DefineMethod("GetInvariant", MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual, typeof(void), new[] { this.compiledState.CompiledStateType.MakeByRefType(), typeof(DifferenceBoundMatrix).MakeByRefType() });
            ilgen = mb.GetILGenerator();

            if(this.compiledState.Configuration.TimeType == ExplorationTimeType.Zones)
            {
                this.compiledState.GenerateStateOrTransientVariableLoad(null, ilgen, this.automaton, ilg =>
                {
                    ilg.Emit(OpCodes.Ldarg_1);
                }, true, false, false);

                CompilerHelper.CreateJumpTable(ilgen, this.automaton.Locations.Length, locationIndex =>
                {
                    var location = this.automaton.Locations[locationIndex];
                    this.compiledState.CompileTimeConstraint(location.TimeProgress.Expression, ilgen, this.automaton, location, ilg =>
                    {
                        ilg.Emit(OpCodes.Ldarg_1);
                    }, ilg =>
                    {
                        ilg.Emit(OpCodes.Ldarg_2);
                    });

                    ilgen.Emit(OpCodes.Ret);
                });
            }
            else
            {
                ilgen.ThrowException(typeof(NotSupportedException));
            }
        }

        /// <summary>
        /// Emits six guard variants with the same location-then-transition dispatch: Boolean,
        /// symbolic, discrete, and overloads writing into a double interval set, an integer
        /// interval set or a difference bound matrix.
        /// </summary>
        private void CreateGetGuard(TypeBuilder tb)
        {
            //
            // GetGuard
            //

            var parameterTypes = new[] { this.compiledState.CompiledStateType.MakeByRefType(), typeof(int) };
            var mb = tb.DefineMethod("GetGuard", MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual, typeof(bool), parameterTypes);
            var ilgen = mb.GetILGenerator();

            // Boolean guards exist for the discrete, real and regions time types, the same set as
            // for the Boolean invariant.
            if (this.compiledState.Configuration.TimeType == ExplorationTimeType.Discrete || this.compiledState.Configuration.TimeType == ExplorationTimeType.Real || this.compiledState.Configuration.TimeType == ExplorationTimeType.Regions)
            {
                this.compiledState.GenerateStateOrTransientVariableLoad(null, ilgen, this.automaton, ilg =>
                {
                    ilg.Emit(OpCodes.Ldarg_1);
                }, true, false, false);

                CompilerHelper.CreateJumpTable(ilgen, this.automaton.Locations.Length, locationIndex =>
                    {
                        var location = this.automaton.Locations[locationIndex];

                        // The compilation state is built once per location and reused for every
                        // edge of that location in the inner table.
                        var cState = new CompilationState(ilgen, this.automaton, location, ilg =>
                            {
                                ilg.Emit(OpCodes.Ldarg_1);
                            }, null, null, null, null, false);

                        // Argument 2 is the transition index. It selects the edge whose guard is
                        // compiled and returned as a Boolean.
                        ilgen.Emit(OpCodes.Ldarg_2);
                        CompilerHelper.CreateJumpTable(ilgen, location.Edges.Length, edgeIndex =>
                            {
                                var edge = location.Edges[edgeIndex];

                                this.compiledState.CompileExpression(edge.Guard.Expression, cState);
                                ilgen.Emit(OpCodes.Ret);
                            });
                    });
            }
            else
            {
                ilgen.ThrowException(typeof(NotSupportedException));
            }

            //
            // GetSymbolicGuard
            //

            parameterTypes = new[] { this.compiledState.CompiledStateType.MakeByRefType(), typeof(int) };
            mb = tb.DefineMethod("GetSymbolicGuard", MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual, typeof(Formula), parameterTypes);
            ilgen = mb.GetILGenerator();

            // Same dispatch as the Boolean guard, but each leaf builds a Formula from the guard.
            // It has a body only under the symbolic time type.
            if(this.compiledState.Configuration.TimeType == ExplorationTimeType.Symbolic)
            {
                this.compiledState.GenerateStateOrTransientVariableLoad(null, ilgen, this.automaton, ilg =>
                {
                    ilg.Emit(OpCodes.Ldarg_1);
                }, true, false, false);

                CompilerHelper.CreateJumpTable(ilgen, this.automaton.Locations.Length, locationIndex =>
                    {
                        var location = this.automaton.Locations[locationIndex];

                        var cState = new CompilationState(ilgen, this.automaton, location, ilg =>
                            {
                                ilg.Emit(OpCodes.Ldarg_1);
                            }, null, null, null, null, false);

                        ilgen.Emit(OpCodes.Ldarg_2);
                        CompilerHelper.CreateJumpTable(ilgen, location.Edges.Length, edgeIndex =>
                            {
                                var edge = location.Edges[edgeIndex];

                                this.compiledState.CompileSymbolicExpression(edge.Guard.Expression, cState);
                                ilgen.Emit(OpCodes.Ret);
                            });
                    });
            }
            else
            {
                ilgen.ThrowException(typeof(NotSupportedException));
            }

            //
            // GetDiscreteGuard
            //

            parameterTypes = new[] { this.compiledState.CompiledStateType.MakeByRefType(), typeof(int) };
            mb = tb.DefineMethod("GetDiscreteGuard", MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual, typeof(bool), parameterTypes);
            ilgen = mb.GetILGenerator();

            // Unlike the other guard variants, GetDiscreteGuard is emitted with a body for every
            // time type, because no time-type check surrounds it.
            this.compiledState.GenerateStateOrTransientVariableLoad(null, ilgen, this.automaton, ilg =>
            {
                ilg.Emit(OpCodes.Ldarg_1);
            }, true, false, false);

            CompilerHelper.CreateJumpTable(ilgen, this.automaton.Locations.Length, locationIndex =>
                {
                    var location = this.automaton.Locations[locationIndex];

                    var cState = new CompilationState(ilgen, this.automaton, location, ilg =>
                        {
                            ilg.Emit(OpCodes.Ldarg_1);
                        }, null, null, null, null, false);

                    ilgen.Emit(OpCodes.Ldarg_2);
                    CompilerHelper.CreateJumpTable(ilgen, location.Edges.Length, edgeIndex =>
                        {
                            var edge = location.Edges[edgeIndex];

                            // Real-valued variables may appear in the guard
                            // although the automaton originally is discrete,
                            // e.g. real variables that are never being changed
                            // after they are initialized.
                            // Treat the guard as continuous in such a situtation.
                            var guard = edge.Guard.Expression;
                            // A variable counts as real-valued here when RealType accepts its type
                            // and IntegerType does not. Integer variables therefore never trigger
                            // the filtering.
                            if (guard.Variables.Any(v => RealType.Instance.IsAssignableFrom(v.Type) && !IntegerType.Instance.IsAssignableFrom(v.Type)))
                            {
                                // The guard is split into CNF clauses, every clause mentioning
                                // such a variable is dropped, and the rest are joined again at the
                                // guard's source location. For a guard x > 3 && r < 2.5 with real
                                // r, the clauses x > 3 and r < 2.5 are formed and only x > 3 is
                                // compiled. Dropping conjuncts can only make the guard weaker.
                                guard = NormalForms.ImplodeCNF(NormalForms.ToCNFClauses(edge.Guard.Expression, ExpressionClasses.None).Where(clause => !clause.Variables.Any(v => RealType.Instance.IsAssignableFrom(v.Type) && !IntegerType.Instance.IsAssignableFrom(v.Type))), edge.Guard.SourceLocation);
                            }

                            // Guards without real-valued variables reach this call unchanged and
                            // compile exactly like the Boolean GetGuard.
                            this.compiledState.CompileExpression(guard, cState);
                            ilgen.Emit(OpCodes.Ret);
                        });
                });

            //
            // GetContinuousGuard
            //

            parameterTypes = new[] { this.compiledState.CompiledStateType.MakeByRefType(), typeof(int), typeof(DoubleIntervalSet).MakeByRefType() };
            // This overload adds a DoubleIntervalSet by reference as argument 3, returns nothing,
            // and has a body only under real time.
            mb = tb.DefineMethod("GetGuard", MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual, typeof(void), parameterTypes);
            ilgen = mb.GetILGenerator();

            if (this.compiledState.Configuration.TimeType == ExplorationTimeType.Real)
            {
                this.compiledState.GenerateStateOrTransientVariableLoad(null, ilgen, this.automaton, ilg =>
                {
                    ilg.Emit(OpCodes.Ldarg_1);
                }, true, false, false);

                CompilerHelper.CreateJumpTable(ilgen, this.automaton.Locations.Length, locationIndex =>
                {
                    var location = this.automaton.Locations[locationIndex];

                    ilgen.Emit(OpCodes.Ldarg_2);
                    CompilerHelper.CreateJumpTable(ilgen, location.Edges.Length, edgeIndex =>
                    {
                        var edge = location.Edges[edgeIndex];
                        // Argument 2 already holds the transition index. That is why the set
                        // loader pushes argument 3 here, while the invariant overloads push
                        // argument 2.
                        this.compiledState.CompileTimeConstraint(edge.Guard.Expression, ilgen, this.automaton, location, ilg =>
                        {
                            ilg.Emit(OpCodes.Ldarg_1);
                        }, ilg =>
                        {
                            // Important: arg_3
                            ilg.Emit(OpCodes.Ldarg_3);
                        });

                        ilgen.Emit(OpCodes.Ret);
                    });
                });
            }
            else
            {
                ilgen.ThrowException(typeof(NotSupportedException));
            }
            
            //
            // GetDiscreteGuard
            //

            parameterTypes = new[] { this.compiledState.CompiledStateType.MakeByRefType(), typeof(int), typeof(Int32IntervalSet).MakeByRefType() };
            // Regions counterpart with an Int32IntervalSet in argument 3. The guard goes through
            // the scaled time-constraint compiler.
            mb = tb.DefineMethod("GetGuard", MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual, typeof(void), parameterTypes);
            ilgen = mb.GetILGenerator();

            if (this.compiledState.Configuration.TimeType == ExplorationTimeType.Regions)
            {
                this.compiledState.GenerateStateOrTransientVariableLoad(null, ilgen, this.automaton, ilg =>
                {
                    ilg.Emit(OpCodes.Ldarg_1);
                }, true, false, false);

                CompilerHelper.CreateJumpTable(ilgen, this.automaton.Locations.Length, locationIndex =>
                {
                    var location = this.automaton.Locations[locationIndex];

                    ilgen.Emit(OpCodes.Ldarg_2);
                    CompilerHelper.CreateJumpTable(ilgen, location.Edges.Length, edgeIndex =>
                    {
                        var edge = location.Edges[edgeIndex];
                        this.compiledState.CompileScaledTimeConstraint(edge.Guard.Expression, ilgen, this.automaton, location, ilg =>
                        {
                            ilg.Emit(OpCodes.Ldarg_1);
                        }, ilg =>
                        {
                            // Important: arg_3
                            ilg.Emit(OpCodes.Ldarg_3);
                        });

                        ilgen.Emit(OpCodes.Ret);
                    });
                });
            }
            else
            {
                ilgen.ThrowException(typeof(NotSupportedException));
            }

            //
            // GetGuard
            //

            parameterTypes = new[] { this.compiledState.CompiledStateType.MakeByRefType(), typeof(int), typeof(DifferenceBoundMatrix).MakeByRefType() };
            // Zones counterpart that compiles each guard against the DifferenceBoundMatrix passed
            // by reference as argument 3.
            mb = tb.DefineMethod("GetGuard", MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual, typeof(void), parameterTypes);
            ilgen = mb.GetILGenerator();

            if (this.compiledState.Configuration.TimeType == ExplorationTimeType.Zones)
            {
                this.compiledState.GenerateStateOrTransientVariableLoad(null, ilgen, this.automaton, ilg =>
                {
                    ilg.Emit(OpCodes.Ldarg_1); // compiledState
                }, true, false, false);

                CompilerHelper.CreateJumpTable(ilgen, this.automaton.Locations.Length, locationIndex =>
                {
                    var location = this.automaton.Locations[locationIndex];
                    ilgen.Emit(OpCodes.Ldarg_2);
                    CompilerHelper.CreateJumpTable(ilgen, location.Edges.Length, edgeIndex =>
						{
                            var edge = location.Edges[edgeIndex];

							this.compiledState.CompileTimeConstraint(edge.Guard.Expression, ilgen, this.automaton, location, ilg =>
								{
								    ilg.Emit(OpCodes.Ldarg_1); // compiledState
								}, ilg =>
								    {
								        // Important: arg_3
								        ilg.Emit(OpCodes.Ldarg_3);
								    });
							ilgen.Emit(OpCodes.Ret);
						});
				});
				return;
			}
            else
            {
                ilgen.ThrowException(typeof(NotSupportedException));
            }
		}

		/// <summary>
		/// Emits GetRate, which returns each edge's rate as a double and returns NaN wherever an
		/// edge has no rate.
		/// </summary>
		private void CreateGetRate(TypeBuilder tb)
		{
			var parameterTypes = new[] { this.compiledState.CompiledStateType.MakeByRefType(), typeof(int) };
			var mb = tb.DefineMethod("GetRate", MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual, typeof(double), parameterTypes);
			var ilgen = mb.GetILGenerator();

		    // If no edge in any location has a rate, the whole method is one constant NaN. No
		    // location is read from the state and no jump table is built.
		    if (this.automaton.Locations.All(loc => loc.Edges.All(e => e.Rate == null)))
		    {
		        ilgen.Emit(OpCodes.Ldc_R8, double.NaN);
		        ilgen.Emit(OpCodes.Ret);
		        return;
		    }

		    this.compiledState.GenerateStateOrTransientVariableLoad(null, ilgen, this.automaton, ilg =>
            {
                ilg.Emit(OpCodes.Ldarg_1);
            }, true, false, false);

			CompilerHelper.CreateJumpTable(ilgen, this.automaton.Locations.Length, locationIndex =>
				{
					var location = this.automaton.Locations[locationIndex];

                    // The same shortcut applies per location: a location whose edges all lack
                    // rates returns NaN without reading argument 2.
                    if (location.Edges.All(e => e.Rate == null))
                    {
                        ilgen.Emit(OpCodes.Ldc_R8, double.NaN);
                        ilgen.Emit(OpCodes.Ret);
                        return;
                    }

                    var cState = new CompilationState(ilgen, this.automaton, location, ilg =>
                        {
                            ilg.Emit(OpCodes.Ldarg_1);
                        }, null, null, null, null, false);

					ilgen.Emit(OpCodes.Ldarg_2);
					CompilerHelper.CreateJumpTable(ilgen, location.Edges.Length, edgeIndex =>
						{
							var edge = location.Edges[edgeIndex];

                            // In a location where some edges have rates, each edge without one
                            // still gets its own NaN case.
                            if (edge.Rate == null)
                            {
                                ilgen.Emit(OpCodes.Ldc_R8, double.NaN);
							    ilgen.Emit(OpCodes.Ret);
                                return;
                            }

							// The rate expression is compiled with double requested as its result
							// type, matching the method's return type.
							this.compiledState.CompileExpression(edge.Rate.Expression, cState, typeof(double));
							ilgen.Emit(OpCodes.Ret);
						});
				});
		}

		/// <summary>
		/// Emits three probability variants (double, Rational and symbolic), each dispatching
		/// through location, transition and destination.
		/// </summary>
		private void CreateGetProbability(TypeBuilder tb)
		{
			//
			// GetProbability
			//
			
			var parameterTypes = new[] { this.compiledState.CompiledStateType.MakeByRefType(), typeof(int), typeof(int) };
			var mb = tb.DefineMethod("GetProbability", MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual, typeof(double), parameterTypes);
			var ilgen = mb.GetILGenerator();

            // Double probabilities get a body under every time type except symbolic, which is
            // served by GetSymbolicProbability instead.
            if (this.compiledState.Configuration.TimeType != ExplorationTimeType.Symbolic)
            {
                this.compiledState.GenerateStateOrTransientVariableLoad(null, ilgen, this.automaton, ilg =>
                {
                    ilg.Emit(OpCodes.Ldarg_1);
                }, true, false, false);

                CompilerHelper.CreateJumpTable(ilgen, this.automaton.Locations.Length, locationIndex =>
                {
                    var location = this.automaton.Locations[locationIndex];
                    var cState = new CompilationState(ilgen, this.automaton, location, ilg =>
                    {
                        ilg.Emit(OpCodes.Ldarg_1);
                    }, null, null, null, null, false);

                    // Three nested tables: the location from the state, the transition from
                    // argument 2 and the destination from argument 3. For location 0, transition 1
                    // and target 2, the leaf returns the probability of
                    // Locations[0].Edges[1].Destinations[2].
                    ilgen.Emit(OpCodes.Ldarg_2);
                    CompilerHelper.CreateJumpTable(ilgen, location.Edges.Length, edgeIndex =>
                    {
                        var edge = location.Edges[edgeIndex];

                        ilgen.Emit(OpCodes.Ldarg_3);
                        CompilerHelper.CreateJumpTable(ilgen, edge.Destinations.Length, targetIndex =>
                            {
                                var destination = edge.Destinations[targetIndex];

                                // The probability expression is compiled with double requested as
                                // its result type.
                                this.compiledState.CompileExpression(destination.Probability.Expression, cState, typeof(double));
                                ilgen.Emit(OpCodes.Ret);
                            });
                    });
                });
            }
            else
            {
                ilgen.ThrowException(typeof(NotSupportedException));
            }

            //
            // GetRationalProbability
            //

            parameterTypes = new[] { this.compiledState.CompiledStateType.MakeByRefType(), typeof(int), typeof(int) };
            mb = tb.DefineMethod("GetRationalProbability", MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual, typeof(Rational), parameterTypes);
            ilgen = mb.GetILGenerator();

            // The Rational variant has the same time-type condition and the same dispatch as the
            // double variant.
            if (this.compiledState.Configuration.TimeType != ExplorationTimeType.Symbolic)
            {
                this.compiledState.GenerateStateOrTransientVariableLoad(null, ilgen, this.automaton, ilg =>
                {
                    ilg.Emit(OpCodes.Ldarg_1);
                }, true, false, false);

                CompilerHelper.CreateJumpTable(ilgen, this.automaton.Locations.Length, locationIndex =>
                {
                    var location = this.automaton.Locations[locationIndex];
                    // The last CompilationState argument is true here, where the double variant
                    // passes false. Together with the Rational result type requested below, this
                    // is the only difference between the two.
                    var cState = new CompilationState(ilgen, this.automaton, location, ilg =>
                    {
                        ilg.Emit(OpCodes.Ldarg_1);
                    }, null, null, null, null, true);

                    ilgen.Emit(OpCodes.Ldarg_2);
                    CompilerHelper.CreateJumpTable(ilgen, location.Edges.Length, edgeIndex =>
                    {
                        var edge = location.Edges[edgeIndex];
                        ilgen.Emit(OpCodes.Ldarg_3);
                        CompilerHelper.CreateJumpTable(ilgen, edge.Destinations.Length, targetIndex =>
                        {
                            var destination = edge.Destinations[targetIndex];

                            this.compiledState.CompileExpression(destination.Probability.Expression, cState, typeof(Rational));
                            ilgen.Emit(OpCodes.Ret);
                        });
                    });
                });
            }
            else
            {
                ilgen.ThrowException(typeof(NotSupportedException));
            }

            //
            // GetSymbolicProbability
            //

            parameterTypes = new[] { this.compiledState.CompiledStateType.MakeByRefType(), typeof(int), typeof(int) };
            mb = tb.DefineMethod("GetSymbolicProbability", MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual, typeof(Formula), parameterTypes);
            ilgen = mb.GetILGenerator();

            // The symbolic probability returns a Formula and has a body only under the symbolic
            // time type, the complement of the two numeric variants.
            if(this.compiledState.Configuration.TimeType == ExplorationTimeType.Symbolic)
            {
                this.compiledState.GenerateStateOrTransientVariableLoad(null, ilgen, this.automaton, ilg =>
                {
                    ilg.Emit(OpCodes.Ldarg_1);
                }, true, false, false);

                CompilerHelper.CreateJumpTable(ilgen, this.automaton.Locations.Length, locationIndex =>
                    {
                        var location = this.automaton.Locations[locationIndex];
                        var cState = new CompilationState(ilgen, this.automaton, location, ilg =>
                            {
                                ilg.Emit(OpCodes.Ldarg_1);
                            }, null, null, null, null, false);

                        ilgen.Emit(OpCodes.Ldarg_2);
                        CompilerHelper.CreateJumpTable(ilgen, location.Edges.Length, edgeIndex =>
                            {
                                var edge = location.Edges[edgeIndex];

                                ilgen.Emit(OpCodes.Ldarg_3);
                                CompilerHelper.CreateJumpTable(ilgen, edge.Destinations.Length, targetIndex =>
                                    {
                                        var destination = edge.Destinations[targetIndex];

                                        this.compiledState.CompileSymbolicExpression(destination.Probability.Expression, cState);
                                        ilgen.Emit(OpCodes.Ret);
                                    });
                            });
                    });
            }
            else
            {
                ilgen.ThrowException(typeof(NotSupportedException));
            }
		}

		/// <summary>
		/// Builds SetInitialState and SetInitialTransients side by side, sending each variable's
		/// initial assignment to one of them according to whether the variable is transient.
		/// </summary>
		private void CreateSetInitialStateAndTransients(TypeBuilder tb)
		{
			var methodBuilder1 = tb.DefineMethod("SetInitialState", MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual, typeof(void), new[] { this.compiledState.CompiledStateType.MakeByRefType(), typeof(Random) });
			var ilgen1 = methodBuilder1.GetILGenerator();
			
            var methodBuilder2 = tb.DefineMethod("SetInitialTransients", MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual, typeof(void), new[] { this.compiledState.CompiledTransientType.MakeByRefType(), typeof(Random) });
			var ilgen2 = methodBuilder2.GetILGenerator();

			// Exactly one initial location is required. Any other count, zero included, stops
			// Compile with an ErrorException at the automaton's source location.
			if (this.automaton.InitialLocations.Length != 1)
			{
				throw new ErrorException(String.Empty, "Automata with more than one initial location are not supported.", this.automaton.SourceLocation);
			}

			// The position of that location in Locations is the value that GetLocation and all the
			// jump tables dispatch on later.
			var initialLocationIndex = this.automaton.Locations.IndexOf(this.automaton.InitialLocations[0]);
			// Pushes the state reference and the initial location index, then lets GenerateStore
			// write that index into this automaton's location slot.
			ilgen1.Emit(OpCodes.Ldarg_1);
			ilgen1.Emit(OpCodes.Ldc_I4, initialLocationIndex);
			this.compiledState.GenerateStore(null, ilgen1, this.automaton);

			CommentedExpression errorExpression;
			// A non-null error expression aborts compilation with an ErrorException pointing at
			// that expression's source location.
			var initialValues = this.automaton.GetInitialValues(out errorExpression);
			if (errorExpression != null)
			{
				throw new ErrorException(String.Empty, "Complex initial states specifications are not supported.", errorExpression.SourceLocation);
			}

			for (var variableIndex = 0; variableIndex < this.automaton.Variables.Length; variableIndex++)
			{
                // Under regions, zones and symbolic time, clock and continuous variables get no
                // initial assignment here. In the symbolic case, GetSymbolicInitialStates turns
                // their initial values into constraints instead.
                if(this.compiledState.Configuration.TimeType == ExplorationTimeType.Regions && (ClockType.Instance.Equals(this.automaton.Variables[variableIndex].Type) || ContinuousType.Instance.Equals(this.automaton.Variables[variableIndex].Type)))
                {
                    continue;
                }
                if (this.compiledState.Configuration.TimeType == ExplorationTimeType.Zones && (ClockType.Instance.Equals(this.automaton.Variables[variableIndex].Type) || ContinuousType.Instance.Equals(this.automaton.Variables[variableIndex].Type)))
                {
                    continue;
                }
                else if (this.compiledState.Configuration.TimeType == ExplorationTimeType.Symbolic && (ClockType.Instance.Equals(this.automaton.Variables[variableIndex].Type) || ContinuousType.Instance.Equals(this.automaton.Variables[variableIndex].Type)))
                {
                    continue;
                }

				var initialValue = initialValues[this.automaton.Variables[variableIndex]];
                // Transient variables are written through SetInitialTransients' generator, and all
                // other variables through SetInitialState's. In both, argument 1 is the structure
                // written to and argument 2 is the Random, placed in the loader slot that Jump
                // fills with its Random parameter.
                if (this.automaton.Variables[variableIndex].IsTransient)
                {
                    // The source-state and source-transient loaders throw while the IL is being
                    // emitted. An initial value that needs to read any variable therefore makes
                    // Compile fail instead of producing code.
                    this.compiledState.CompileAssignment(new VariableReference(this.automaton.Variables[variableIndex], initialValue.Location), initialValue, ilgen2, this.automaton, null, ilg =>
						{
							throw new ErrorException(String.Empty, "Initial values for variables cannot reference other variables.", initialValue.Location);
						}, ilg =>
						{
							throw new ErrorException(String.Empty, "Initial values for variables cannot reference other variables.", initialValue.Location);
						}, null, ilg =>
							{
							    ilg.Emit(OpCodes.Ldarg_1);
							}, ilg =>
							{
							    ilg.Emit(OpCodes.Ldarg_2);
							}, null);
				}
				else
                {
                    this.compiledState.CompileAssignment(new VariableReference(this.automaton.Variables[variableIndex], initialValue.Location), initialValue, ilgen1, this.automaton, null, ilg =>
						{
							throw new ErrorException(String.Empty, "Initial values for variables cannot reference other variables.", initialValue.Location);
						}, ilg =>
						{
							throw new ErrorException(String.Empty, "Initial values for variables cannot reference other variables.", initialValue.Location);
						}, ilg =>
							{
							    ilg.Emit(OpCodes.Ldarg_1);
							}, null, ilg =>
							{
							    ilg.Emit(OpCodes.Ldarg_2);
							}, null);
				}
			}

			// Both methods are closed only after the loop, because each variable may add code to
			// either one.
			ilgen1.Emit(OpCodes.Ret);
			ilgen2.Emit(OpCodes.Ret);
		}

		/// <summary>
		/// Emits GetSymbolicInitialStates, a parameterless method returning the initial constraint
		/// on clocks and continuous variables as a Formula.
		/// </summary>
		private void CreateGetSymbolicInitialStates(TypeBuilder tb)
		{
			var methodBuilder = tb.DefineMethod("GetSymbolicInitialStates", MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual, typeof(Formula), Type.EmptyTypes);
			var ilgen = methodBuilder.GetILGenerator();

			// Has a body only under symbolic time. Variables that are neither clocks nor
			// continuous add nothing to the formula.
			if (this.compiledState.Configuration.TimeType == ExplorationTimeType.Symbolic)
			{
				Expression initialValueExpression;
			    var initialValueExpressions = new List<Expression>();

				CommentedExpression errorExpression;
				var initialValues = this.automaton.GetInitialValues(out errorExpression);

				if (errorExpression != null)
				{
					throw new ErrorException(String.Empty, "Complex initial states specifications are not yet supported.", errorExpression.SourceLocation);
				}

				for (var variableIndex = 0; variableIndex < this.automaton.Variables.Length; variableIndex++)
				{
					var variable = this.automaton.Variables[variableIndex];
					var initialValue = initialValues[variable];
					if(ClockType.Instance.Equals(variable.Type) || ContinuousType.Instance.Equals(variable.Type))
					{
						// A nondeterministic initial value must describe an interval, otherwise
						// Compile fails. Each present bound becomes one comparison, strict or not
						// according to its inclusiveness; for example, 0 inclusive to 5 exclusive
						// yields 0 <= x and x < 5, and a missing bound adds nothing.
						var nondeterministic = initialValue as Nondeterministic;
						if (nondeterministic != null)
						{
							ExpressionInterval interval;
                            if (!nondeterministic.IsInterval(out interval))
                            {
								throw new ErrorException(String.Empty, "Unsupported nondeterministic initial value.", nondeterministic.Constraint.Location);
                            }

						    if(interval.Lower != null)
						    {
								if(interval.IsLowerInclusive)
								{
									initialValueExpressions.Add(new LessThanOrEqual(interval.Lower, new VariableReference(variable, nondeterministic.Location), nondeterministic.Location));
								}
								else
								{
									initialValueExpressions.Add(new LessThan(interval.Lower, new VariableReference(variable, nondeterministic.Location), nondeterministic.Location));
								}
						    }
						    if(interval.Upper != null)
						    {
								if(interval.IsUpperInclusive)
								{
									initialValueExpressions.Add(new LessThanOrEqual(new VariableReference(variable, nondeterministic.Location), interval.Upper, nondeterministic.Location));
								}
								else
								{
									initialValueExpressions.Add(new LessThan(new VariableReference(variable, nondeterministic.Location), interval.Upper, nondeterministic.Location));
								}
						    }
						}
						else
						{
							// A fixed initial value becomes the equality between the variable and
							// that value.
							initialValueExpressions.Add(new Equal(new VariableReference(variable, initialValue.Location), initialValue, initialValue.Location));
						}
					}
				}

				// The collected comparisons are joined as a CNF conjunction at the automaton's
				// source location. The state and transient loaders passed below throw if the
				// compiler asks for them, so any part that would need a runtime state fails
				// Compile.
				initialValueExpression = NormalForms.ImplodeCNF(initialValueExpressions, this.automaton.SourceLocation);
				this.compiledState.CompileSymbolicExpression(initialValueExpression, new CompilationState(ilgen, this.automaton, null, ilg =>
					{
						throw new ErrorException(String.Empty, "Initial values for variables cannot reference other variables.", initialValueExpression.Location);
					}, ilg =>
					{
						throw new ErrorException(String.Empty, "Initial values for variables cannot reference other variables.", initialValueExpression.Location);
					}, null, null, null, false));
				ilgen.Emit(OpCodes.Ret);
			}
			else
			{
				ilgen.ThrowException(typeof(NotSupportedException));
			}
		}

        /// <summary>
        /// Emits GetSymbolicUpdates, which returns for one destination an array of Update objects
        /// describing its clock and continuous assignments.
        /// </summary>
        private void CreateGetSymbolicUpdates(TypeBuilder tb)
        {
            var parameterTypes = new[] { this.compiledState.CompiledStateType.MakeByRefType(), typeof(int), typeof(int) };
            var mb = tb.DefineMethod("GetSymbolicUpdates", MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual, typeof(Update[]), parameterTypes);
            var ilgen = mb.GetILGenerator();

            // Has a body only under symbolic time, and uses the same location, transition and
            // target dispatch as the probability methods.
            if (this.compiledState.Configuration.TimeType == ExplorationTimeType.Symbolic)
            {
                this.compiledState.GenerateStateOrTransientVariableLoad(null, ilgen, this.automaton, ilg =>
                {
                    ilg.Emit(OpCodes.Ldarg_1);
                }, true, false, false);

                CompilerHelper.CreateJumpTable(ilgen, this.automaton.Locations.Length, locationIndex =>
                    {
                        var location = this.automaton.Locations[locationIndex];

                        ilgen.Emit(OpCodes.Ldarg_2);
                        CompilerHelper.CreateJumpTable(ilgen, location.Edges.Length, edgeIndex =>
                            {
                                var edge = location.Edges[edgeIndex];

                                ilgen.Emit(OpCodes.Ldarg_3);
                                CompilerHelper.CreateJumpTable(ilgen, edge.Destinations.Length, targetIndex =>
                                    {
                                        var destination = edge.Destinations[targetIndex];

                                        var fo = new List<Assignment>();
                                        foreach (var assignment in destination.Assignments)
                                        {
                                            // Only assignments whose left side involves a clock or
                                            // continuous variable are kept, and each of those must
                                            // assign a plain variable. Any other assignment is
                                            // left out here, but it fails Compile if its right
                                            // side reads a clock or continuous variable.
                                            if((assignment.Left.ExpressionClass & (ExpressionClasses.ContainsClockVariable | ExpressionClasses.ContainsContinuousVariable)) != 0)
                                            {
                                                if(!(assignment.Left is VariableReference))
                                                {
                                                    throw new ErrorException(String.Empty, "Unsupported assignment involving clocks or continuous variables.", assignment.Location);
                                                }

                                                fo.Add(assignment);
                                            }
                                            else if((assignment.Right.ExpressionClass & (ExpressionClasses.ContainsClockVariable | ExpressionClasses.ContainsContinuousVariable)) != 0)
                                            {
                                                throw new ErrorException(String.Empty, "Clocks and continuous variables cannot appear on the right-hand side of an assignment except in assignments to clocks and continuous variables.", assignment.Location);
                                            }
                                        }

                                        var cState = new CompilationState(ilgen, this.automaton, location, ilg =>
                                            {
                                                ilg.Emit(OpCodes.Ldarg_1);
                                            }, null, null, null, null, false);

                                        // The Update constructor is taken with parameters int,
                                        // Formula and int. The pushes below follow that order: the
                                        // variable's symbolic index, the right-hand formula, and
                                        // the assignment index.
                                        var constructor = typeof(Update).GetConstructor(new[] { typeof(int), typeof(Formula), typeof(int) });

                                        // A fresh local holds the array for this destination. With
                                        // two kept assignments the array has length 2; a
                                        // destination with none returns an empty array.
                                        var variable = ilgen.DeclareLocal(typeof(Update[]));
                                        ilgen.Emit(OpCodes.Ldc_I4, fo.Count);
                                        ilgen.Emit(OpCodes.Newarr, typeof(Update));
                                        ilgen.Emit(OpCodes.Stloc, variable);
                                        for (var foIndex = 0; foIndex < fo.Count; foIndex++)
                                        {
                                            // The kept left sides were checked above to be
                                            // variable references, so this cast holds for every
                                            // element of fo.
                                            var v = ((VariableReference)fo[foIndex].Left).Variable;

                                            ilgen.Emit(OpCodes.Ldloc, variable);
                                            ilgen.Emit(OpCodes.Ldc_I4, foIndex);
                                            // The index comes from ClockVariables when the type is
                                            // the clock type instance itself, and from
                                            // ContinuousVariables otherwise.
                                            ilgen.Emit(OpCodes.Ldc_I4, (v.Type == ClockType.Instance) ? this.compiledState.ClockVariables[v] : this.compiledState.ContinuousVariables[v]);
                                            this.compiledState.CompileSymbolicExpression(fo[foIndex].Right, cState);
                                            ilgen.Emit(OpCodes.Ldc_I4, fo[foIndex].Index);
                                            // Newobj consumes the three constructor arguments and
                                            // leaves the array, the element index and the new
                                            // Update on the stack for Stelem_Ref.
                                            ilgen.Emit(OpCodes.Newobj, constructor);
                                            ilgen.Emit(OpCodes.Stelem_Ref);
                                        }

                                        ilgen.Emit(OpCodes.Ldloc, variable);
                                        ilgen.Emit(OpCodes.Ret);
                                    });
                            });
                    });
            }
            else
            {
                ilgen.ThrowException(typeof(NotSupportedException));
            }
        }

        /// <summary>
        /// Emits Jump, which performs one assignment stage of one destination by dispatching on
        /// location, transition, target and assignment index, and writes into the target state and
        /// transients.
        /// </summary>
        private void CreateJump(TypeBuilder tb)
		{
			// The parameters are, in order: the source state and transients, the transition,
			// target and assignment indices, a Random, a zone, the target state and transients,
			// and a bool array indexed by state slot. The IL below refers to them as arguments 1
			// to 10.
			var parameterTypes = new[] { this.compiledState.CompiledStateType.MakeByRefType(), this.compiledState.CompiledTransientType.MakeByRefType(), typeof(int), typeof(int), typeof(int), typeof(Random), typeof(DifferenceBoundMatrix).MakeByRefType(), this.compiledState.CompiledStateType.MakeByRefType(), this.compiledState.CompiledTransientType.MakeByRefType(), typeof(bool[]) };
			var mb = tb.DefineMethod("Jump", MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual, typeof(void), parameterTypes);
			// Names the parameters of the emitted method; they have no effect on the IL.
			mb.DefineParameter(1, ParameterAttributes.None, "state");
			mb.DefineParameter(2, ParameterAttributes.None, "transients");
			mb.DefineParameter(3, ParameterAttributes.None, "transition");
			mb.DefineParameter(4, ParameterAttributes.None, "target");
			mb.DefineParameter(5, ParameterAttributes.None, "assignmentIndex");
			mb.DefineParameter(6, ParameterAttributes.None, "see");
            mb.DefineParameter(7, ParameterAttributes.None, "zone");
            mb.DefineParameter(8, ParameterAttributes.None, "targetState");
            mb.DefineParameter(9, ParameterAttributes.None, "targetTransients");
            mb.DefineParameter(10, ParameterAttributes.None, "affectedVariables");

			var ilgen1 = mb.GetILGenerator();
			this.compiledState.GenerateStateOrTransientVariableLoad(null, ilgen1, this.automaton, ilg =>
			{
				ilg.Emit(OpCodes.Ldarg_1);
			}, true, false, false);

			CompilerHelper.CreateJumpTable(ilgen1, this.automaton.Locations.Length, locationIndex =>
                {
					var location = this.automaton.Locations[locationIndex];
					ilgen1.Emit(OpCodes.Ldarg_3);
					CompilerHelper.CreateJumpTable(ilgen1, location.Edges.Length, edgeIndex =>
						{
							var edge = location.Edges[edgeIndex];
							// From argument 4 on, Ldarg_S is needed, because only arguments 0 to 3
							// have dedicated short opcodes.
							ilgen1.Emit(OpCodes.Ldarg_S, (byte) 4);
							CompilerHelper.CreateJumpTable(ilgen1, edge.Destinations.Length, targetIndex =>
								{
									var destination = edge.Destinations[targetIndex];
									ilgen1.Emit(OpCodes.Ldarg_S, (byte) 5);
									// Assignment indices are shifted so the table starts at 0.
									// With MinAssignmentIndex 1 and MaxAssignmentIndex 3, index 2
									// becomes case 1 of a three-case table. Sub_Ovf throws
									// OverflowException if the subtraction overflows.
									if(this.compiledState.MinAssignmentIndex != 0)
									{
										ilgen1.Emit(OpCodes.Ldc_I4, this.compiledState.MinAssignmentIndex);
										ilgen1.Emit(OpCodes.Sub_Ovf);
									}

									// Every destination gets a case for each index between the
									// compiled state's minimum and maximum, even when it has no
									// assignment at that index.
									CompilerHelper.CreateJumpTable(ilgen1, this.compiledState.MaxAssignmentIndex - this.compiledState.MinAssignmentIndex + 1, assignmentIndex =>
                                        {
                                            // All of this destination's assignments with the
                                            // current index are emitted into one case, in the
                                            // order Assignments lists them. An index without
                                            // assignments produces a case that only returns, or
                                            // only stores the location if it is the last one.
                                            foreach (var assgn in destination.Assignments.Where(a => a.Index - this.compiledState.MinAssignmentIndex == assignmentIndex))
                                            {
                                                // Under symbolic time, assignments to clocks and
                                                // continuous variables are not executed here;
                                                // GetSymbolicUpdates exposes them instead.
                                                if(this.compiledState.Configuration.TimeType == ExplorationTimeType.Symbolic && (assgn.Left.RootVariable.Type == ClockType.Instance || assgn.Left.RootVariable.Type == ContinuousType.Instance))
                                                {
                                                    continue;
                                                }

                                                // With safe code enabled, the consistency check
                                                // applies only to non-transient plain variables
                                                // whose type is atomic or bounded over an atomic
                                                // base. Every other target falls through to the
                                                // unchecked assignment at the end.
                                                if (this.compiledState.Configuration.GenerateSafeCode)
                                                {
                                                    // Range checks in case of bounded types and variables
                                                    if (assgn.Left is VariableReference)
                                                    {
                                                        var variableReference = (VariableReference)assgn.Left;
                                                        if (!variableReference.Variable.IsTransient && (variableReference.Variable.Type is AtomicType || (variableReference.Variable.Type is BoundedType && ((BoundedType)variableReference.Variable.Type).BaseType is AtomicType)))
                                                        {
                                                            // Clocks and continuous variables skip the check
                                                            // only under regions and zones. Under other time
                                                            // types they are checked like any other state
                                                            // variable.
                                                            if(this.compiledState.Configuration.TimeType != ExplorationTimeType.Regions && this.compiledState.Configuration.TimeType != ExplorationTimeType.Zones || (variableReference.Variable.Type != ClockType.Instance && variableReference.Variable.Type != ContinuousType.Instance))
                                                            {
                                                                // The variable's state slot index doubles as its
                                                                // position in the affectedVariables array in
                                                                // argument 10.
                                                                var idx = this.compiledState.GetStateVariableIndex(this.automaton, variableReference.Variable);

                                                                var falseLabel = ilgen1.DefineLabel();
                                                                var endLabel = ilgen1.DefineLabel();

                                                                // Check whether the variable has previously been assigned
                                                                ilgen1.Emit(OpCodes.Ldarg_S, (byte)10);
                                                                ilgen1.Emit(OpCodes.Ldc_I4, idx);
                                                                ilgen1.Emit(OpCodes.Ldelem, typeof(bool));
                                                                ilgen1.Emit(OpCodes.Brfalse, falseLabel);

                                                                // Check whether the assignment is consistent with an old one
                                                                // i.e. whether the values are the same
                                                                this.compiledState.CompileExpression(assgn.Left, new CompilationState(ilgen1, this.automaton, location, ilg =>
                                                                    {
                                                                        ilg.Emit(OpCodes.Ldarg_S, (byte)8);
                                                                    }, ilg =>
                                                                    {
                                                                        ilg.Emit(OpCodes.Ldarg_S, (byte)9);
                                                                    }, null, null, null, false));

                                                                this.compiledState.CompileAssignment(assgn.Left, assgn.Right, ilgen1, this.automaton, location, ilg =>
                                                                    {
                                                                        ilg.Emit(OpCodes.Ldarg_1);
                                                                    }, ilg =>
                                                                    {
                                                                        ilg.Emit(OpCodes.Ldarg_2);
                                                                    }, ilg =>
                                                                    {
                                                                        ilg.Emit(OpCodes.Ldarg_S, (byte)8);
                                                                    }, ilg =>
                                                                    {
                                                                        ilg.Emit(OpCodes.Ldarg_S, (byte)9);
                                                                    }, ilg =>
                                                                    {
                                                                        ilg.Emit(OpCodes.Ldarg_S, (byte)6);
                                                                    }, ilg =>
                                                                    {
                                                                        ilg.Emit(OpCodes.Ldarg_S, (byte)7);
                                                                    });

                                                                this.compiledState.CompileExpression(assgn.Left, new CompilationState(ilgen1, this.automaton, location, ilg =>
                                                                    {
                                                                        ilg.Emit(OpCodes.Ldarg_S, (byte)8);
                                                                    }, ilg =>
                                                                    {
                                                                        ilg.Emit(OpCodes.Ldarg_S, (byte)9);
                                                                    }, null, null, null, false));

                                                                ilgen1.Emit(OpCodes.Beq, endLabel);
                                                                ilgen1.Emit(OpCodes.Ldstr, "Inconsistent assignments to state variable \"" + variableReference.Variable.Name + "\".");
                                                                ilgen1.Emit(OpCodes.Ldstr, assgn.Location.ToString());
                                                                // The assignment's location text, fixed when the IL
                                                                // is emitted, is wrapped in a CompiledLocation so
                                                                // the exception can carry an ILocation.
                                                                ilgen1.Emit(OpCodes.Newobj, typeof(CompiledLocation).GetConstructor(new[] { typeof(string) }));
                                                                ilgen1.Emit(OpCodes.Newobj, typeof(ExplorationException).GetConstructor(new[] { typeof(string), typeof(ILocation) }));
                                                                ilgen1.Emit(OpCodes.Throw);
                                                                // On the first-assignment path, the flag is set
                                                                // before the value is written. A later checked
                                                                // assignment to the same slot with the same flag
                                                                // array then takes the comparison path.
                                                                ilgen1.MarkLabel(falseLabel);

                                                                // Mark variable as assigned
                                                                ilgen1.Emit(OpCodes.Ldarg_S, (byte) 10);
                                                                ilgen1.Emit(OpCodes.Ldc_I4, idx);
                                                                ilgen1.Emit(OpCodes.Ldc_I4_1);
                                                                ilgen1.Emit(OpCodes.Stelem, typeof(bool));

                                                                this.compiledState.CompileAssignment(assgn.Left, assgn.Right, ilgen1, this.automaton, location, ilg =>
                                                                    {
                                                                        ilg.Emit(OpCodes.Ldarg_1);
                                                                    }, ilg =>
                                                                    {
                                                                        ilg.Emit(OpCodes.Ldarg_2);
                                                                    }, ilg =>
                                                                    {
                                                                        ilg.Emit(OpCodes.Ldarg_S, (byte) 8);
                                                                    }, ilg =>
                                                                    {
                                                                        ilg.Emit(OpCodes.Ldarg_S, (byte) 9);
                                                                    }, ilg =>
                                                                    {
                                                                        ilg.Emit(OpCodes.Ldarg_S, (byte) 6);
                                                                    }, ilg =>
                                                                    {
                                                                        ilg.Emit(OpCodes.Ldarg_S, (byte) 7);
                                                                    });

                                                                ilgen1.MarkLabel(endLabel);
                                                                // Both checked paths have already written the value,
                                                                // so continue skips the unchecked assignment below.
                                                                continue;
                                                            }
                                                        }
                                                    }
                                                }

                                                // The six loaders pass, in this order, state,
                                                // transients, targetState, targetTransients, see and
                                                // zone. Every assignment call in Jump uses the same
                                                // mapping.
                                                this.compiledState.CompileAssignment(assgn.Left, assgn.Right, ilgen1, this.automaton, location, ilg =>
                                                    {
                                                        ilg.Emit(OpCodes.Ldarg_1);
                                                    }, ilg =>
                                                    {
                                                        ilg.Emit(OpCodes.Ldarg_2);
                                                    }, ilg =>
                                                    {
                                                        ilg.Emit(OpCodes.Ldarg_S, (byte)8);
                                                    }, ilg =>
                                                    {
                                                        ilg.Emit(OpCodes.Ldarg_S, (byte)9);
                                                    }, ilg =>
                                                    {
                                                        ilg.Emit(OpCodes.Ldarg_S, (byte)6);
                                                    }, ilg =>
                                                    {
                                                        ilg.Emit(OpCodes.Ldarg_S, (byte)7);
                                                    });
                                            }

                                            // Only the case for the highest assignment index
                                            // writes the destination's location index into the
                                            // target state. With indices 0 to 2, case 2 runs its
                                            // own assignments and then stores the target location,
                                            // so the location changes only once that final stage
                                            // is called.
                                            if(assignmentIndex == this.compiledState.MaxAssignmentIndex - this.compiledState.MinAssignmentIndex)
                                            {
                                                ilgen1.Emit(OpCodes.Ldarg_S, (byte)8);
                                                ilgen1.Emit(OpCodes.Ldc_I4, this.automaton.Locations.IndexOf(destination.TargetNode));
                                                this.compiledState.GenerateStore(null, ilgen1, this.automaton);
                                            }
											// Each case returns, so one call to Jump runs exactly
											// one assignment stage of one destination.
											ilgen1.Emit(OpCodes.Ret);
									    },
                                        tb.Name + ".Jump:state.Location(" + locationIndex.ToString(CultureInfo.InvariantCulture) + ").transition(" + edgeIndex.ToString(CultureInfo.InvariantCulture) + ").target(" + targetIndex.ToString(CultureInfo.InvariantCulture) + ").assignmentIndex");
								}, tb.Name + ".Jump:state.Location(" + locationIndex.ToString(CultureInfo.InvariantCulture) + ").transition(" + edgeIndex.ToString(CultureInfo.InvariantCulture) + ").target");
						}, tb.Name + ".Jump:state.Location(" + locationIndex.ToString(CultureInfo.InvariantCulture) + ").transition");
				}, tb.Name + ".Jump:state.Location");
		}

		/// <summary>
		/// Automaton for which the compiled type was constructed.
		/// </summary>
		public Automaton.Automaton Automaton
		{
			get { return this.automaton; }
		}

		/// <summary>
		/// Generated compiled type.
		/// </summary>
		public Type CompiledType
		{
			get
			{
				// Reading before Compile has finished throws InvalidOperationException, as does
				// reading after a Compile that threw.
				if(!this.isCompiled)
				{
					throw new InvalidOperationException();
				}
				
				return this.compiledType;
			}
		}

		/// <summary>
		/// Constructor of the generated compiled type.
		/// </summary>
		public ConstructorInfo Constructor
		{
			get
			{
				// Same guard as CompiledType. The value returned is the constructor builder stored
				// during Compile.
				if(!this.isCompiled)
				{
					throw new InvalidOperationException();
				}

				return this.constructor;
			}
		}
	}
}
