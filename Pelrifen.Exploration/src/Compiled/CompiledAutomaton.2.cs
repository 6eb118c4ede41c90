/*
 * Builds, at run time with Reflection.Emit, a sealed type derived from AutomatonBase<TState,
 * TTransient> whose methods hard-code the locations, edges, destinations and expressions of one
 * automaton. Compile drives the work: it defines a uniquely named type in the ModuleBuilder that
 * compiledState provides, has each Create* method add one group of method bodies, bakes the type,
 * and then drops compiledState. Almost every generated body first reads the location index from
 * the state argument, then branches through nested jump tables over location, edge, destination
 * and, in Jump, assignment index, emitting a constant or a compiled expression in each case. The
 * configured time type decides which overloads get real bodies; the others are emitted so that
 * they throw NotSupportedException when called. Compile may succeed only once per instance, and
 * CompiledType and Constructor can be read only after that.
 */
namespace Pelrifen.Exploration.Compiled
{
#region Using Directives
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading;
using Pelrifen.Modularity;
using Pelrifen.Serialization;
using Pelrifen.Automaton;
using Pelrifen.Expressions;
using Pelrifen.Exploration;
using Pelrifen.Exploration.Formulas;
#endregion

	/// <summary>
	/// Implements a compiled automaton.
	/// </summary>
	internal sealed class CompiledAutomaton
	{
		/// <summary>
		/// Shared by all instances and raised with Interlocked.Increment, so compilations on
		/// different threads still get different numbers and no two emitted types in the module
		/// share a name.
		/// </summary>
		private static int automatonTypeCount;

		/// <summary>
		/// The model whose structure and expressions are written into the IL as constants and jump
		/// tables. It is readonly and is also returned by the Automaton property.
		/// </summary>
		private readonly Automaton automaton;
		/// <summary>
		/// Supplies the state and transient types, the configuration and the expression and
		/// assignment compilers. Every Create* method dereferences it, so they can only run while
		/// Compile holds it; it is set to null at the end of Compile.
		/// </summary>
		private CompiledState compiledState;
		/// <summary>
		/// Stays false until Compile reaches its last line. A second Compile call is rejected, and
		/// CompiledType and Constructor throw until then. If any step before that throws, the flag
		/// stays false.
		/// </summary>
		private bool isCompiled;
		/// <summary>
		/// The baked runtime type from TypeBuilder.CreateType. It is assigned only by Compile.
		/// </summary>
		private Type compiledType;
		/// <summary>
		/// Set to the builder of the default constructor during Compile and returned by the
		/// Constructor property.
		/// </summary>
		private ConstructorInfo constructor;

		/// <summary>
		/// Initializes a new <see cref="CompiledAutomaton"/> instance.
		/// </summary>
		/// <param name="automaton">The encapsulated <see cref="Automaton"/>.</param>
		public CompiledAutomaton(Automaton automaton, CompiledState compiledState)
		{
			// The cast to object makes this a reference comparison, so an equality operator
			// defined on Automaton cannot take part in the null check.
			if ((object)automaton == null)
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
		/// edgeLabelMapping must hold every non-null edge label of the automaton. It is read only
		/// while GetTransitionLabel is being emitted, so a missing label makes Compile fail with
		/// KeyNotFoundException.
		/// </summary>
		public void Compile(Dictionary<EdgeLabel, int> edgeLabelMapping)
		{
			if (isCompiled)
			{
				throw new InvalidOperationException();
			}

			// The name of the type implementing the automaton is obtained by introducing a 
			// sequential number (which will let us recompile the same automaton multiple times): 
			int n = Interlocked.Increment(ref automatonTypeCount);
			// Formatting with the invariant culture keeps the name free of culture-specific
			// digits; for example n = 3 gives "CompiledAutomata.Automaton3".
			string typeName = "CompiledAutomata.Automaton" + n.ToString(CultureInfo.InvariantCulture);

			// Now we inherit from the type that already provides some functions and may be used
			// without knowing the concrete generic type parameters (and is not dependent on the
			// particular automaton):
			Type baseType = typeof(AutomatonBase<,>).MakeGenericType(compiledState.CompiledStateType, compiledState.CompiledTransientType);
			// The base type is closed over the compiled state and transient types. Each generated
			// method signature below uses these same types, MakeByRefType'd, so that it matches
			// and overrides the base member of the same name.
			TypeBuilder tb = compiledState.CompiledAutomata.ModuleBuilder.DefineType(typeName, TypeAttributes.Public | TypeAttributes.Sealed, baseType);
			baseType.GetField("automaton", BindingFlags.Instance | BindingFlags.NonPublic);

			// Create the constructor that only calls the base class constructor (empty body):
			constructor = CreateConstructor(tb, baseType);

			CreateNameProperty(tb);

			CreateGetLocation(tb);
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

			// Bakes the type. The Type it returns is what CompiledType exposes and what later
			// reflection over the compiled automaton works on.
			compiledType = tb.CreateType();

			// After this point no Create* method can run, because each of them reads
			// compiledState. Compile is blocked from running again by isCompiled in any case.
			compiledState = null;

			isCompiled = true;
		}

		/// <summary>
		/// Emits the Name property getter. It returns the automaton's name as a string literal read
		/// now, so a later change to automaton.Name is not seen by the compiled type.
		/// </summary>
		private void CreateNameProperty(TypeBuilder tb)
		{
			PropertyBuilder pb = tb.DefineProperty("Name", PropertyAttributes.None, typeof(string), null);

			// FamANDAssem (2) OR Family (4) gives 6, which is the Public access value. Together
			// with Virtual and Final, and with no NewSlot flag, this makes the getter a sealed
			// public override that reuses the base slot of matching name and signature.
			MethodBuilder gm = tb.DefineMethod("get_Name", MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual | MethodAttributes.HideBySig | MethodAttributes.SpecialName, typeof(string), Type.EmptyTypes);
			ILGenerator gen = gm.GetILGenerator();

			gen.Emit(OpCodes.Ldstr, automaton.Name);
			gen.Emit(OpCodes.Ret);

			pb.SetGetMethod(gm);
		}

		/// <summary>
		/// Creates a public default constructor calling the base class's default constructor.
		/// </summary>
		/// <param name="tb">The <see cref="TypeBuilder"/> used to create the compiled automaton.</param>
		/// <param name="baseType">The base class concrete type.</param>
		private ConstructorInfo CreateConstructor(TypeBuilder tb, Type baseType)
		{
			// DefineDefaultConstructor emits a body that only calls the parameterless constructor
			// of the parent, so AutomatonBase<,> must offer one that the new type can reach. The
			// baseType parameter is not read.
			return tb.DefineDefaultConstructor(MethodAttributes.Public);
		}

		/// <summary>
		/// Emits GetLocation(ref state). It pushes the location index held in the state and returns
		/// it unchanged.
		/// </summary>
		private void CreateGetLocation(TypeBuilder tb)
		{
			Type[] gettransitioncountParams = new Type[] { compiledState.CompiledStateType.MakeByRefType() };
			ILGenerator gen = tb.DefineMethod("GetLocation", MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual, typeof(int), gettransitioncountParams).GetILGenerator();

			compiledState.GenerateStateOrTransientVariableLoad(null, gen, automaton, delegate(ILGenerator ilg) { ilg.Emit(OpCodes.Ldarg_1); }, true, false, false);
			gen.Emit(OpCodes.Ret);
		}

		/// <summary>
		/// Emits GetTransitionCount(ref state). For each location it returns the number of outgoing
		/// edges as a constant; for example, a location with 3 edges gets a case that pushes 3 and
		/// returns.
		/// </summary>
		private void CreateGetTransitionCount(TypeBuilder tb)
		{
			Type[] gettransitioncountParams = new Type[] { compiledState.CompiledStateType.MakeByRefType() };
			MethodBuilder gm = tb.DefineMethod("GetTransitionCount", MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual, typeof(int), gettransitioncountParams);
			ILGenerator ilgen = gm.GetILGenerator();

			compiledState.GenerateStateOrTransientVariableLoad(null, ilgen, automaton, delegate(ILGenerator ilg) { ilg.Emit(OpCodes.Ldarg_1); }, true, false, false);

			// The jump table takes the int on top of the stack, here the location index, as its
			// selector and calls the delegate once for each index from 0 to Locations.Length - 1
			// to emit that case. Each case here ends in Ret, so control never runs on into the
			// following case.
			CompilerHelper.CreateJumpTable(ilgen, automaton.Locations.Length, delegate(int locationIndex)
			{
				ilgen.Emit(OpCodes.Ldc_I4, automaton.Locations[locationIndex].Edges.Length);
				ilgen.Emit(OpCodes.Ret);
			});
		}

		/// <summary>
		/// Emits GetTransitionLabel(ref state, edge). It dispatches on location and then on the
		/// edge index, and returns the integer that edgeLabelMapping gives the edge's label, or 0
		/// when the edge has no label.
		/// </summary>
		private void CreateGetTransitionLabel(TypeBuilder tb, Dictionary<EdgeLabel, int> edgeLabelMapping)
		{
			Type[] gettransitioncountParams = new Type[] { compiledState.CompiledStateType.MakeByRefType(), typeof(int) };
			MethodBuilder gm = tb.DefineMethod("GetTransitionLabel", MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual, typeof(int), gettransitioncountParams);
			ILGenerator ilgen = gm.GetILGenerator();

			compiledState.GenerateStateOrTransientVariableLoad(null, ilgen, automaton, delegate(ILGenerator ilg) { ilg.Emit(OpCodes.Ldarg_1); }, true, false, false);

			CompilerHelper.CreateJumpTable(ilgen, automaton.Locations.Length, delegate(int locationIndex)
			{
				Location location = automaton.Locations[locationIndex];

				// Ldarg_2 pushes the edge index as the selector for the inner table. The inner
				// table is emitted inside each location case, so its size fits that location's own
				// edge count.
				ilgen.Emit(OpCodes.Ldarg_2);

				CompilerHelper.CreateJumpTable(ilgen, location.Edges.Length, delegate(int edgeIndex)
				{
					EdgeLabel edgeLabel = location.Edges[edgeIndex].Label;
					// The dictionary lookup happens during Compile and its result is baked in as a
					// constant. The generated method never consults edgeLabelMapping, and a label
					// mapped to 0 looks the same as an unlabelled edge.
					ilgen.Emit(OpCodes.Ldc_I4, edgeLabel == null ? 0 : edgeLabelMapping[edgeLabel]);
					ilgen.Emit(OpCodes.Ret);
				});
			});
		}

		/// <summary>
		/// Emits GetTargetCount(ref state, edge). It dispatches on location and then on edge, and
		/// returns the edge's destination count as a constant.
		/// </summary>
		private void CreateGetTargetCount(TypeBuilder tb)
		{
			Type[] gettransitioncountParams = new Type[] { compiledState.CompiledStateType.MakeByRefType(), typeof(int) };
			MethodBuilder gm = tb.DefineMethod("GetTargetCount", MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual, typeof(int), gettransitioncountParams);
			ILGenerator ilgen = gm.GetILGenerator();

			compiledState.GenerateStateOrTransientVariableLoad(null, ilgen, automaton, delegate(ILGenerator ilg) { ilg.Emit(OpCodes.Ldarg_1); }, true, false, false);

			CompilerHelper.CreateJumpTable(ilgen, automaton.Locations.Length, delegate(int locationIndex)
			{
				Location location = automaton.Locations[locationIndex];

				ilgen.Emit(OpCodes.Ldarg_2);

				CompilerHelper.CreateJumpTable(ilgen, location.Edges.Length, delegate(int edgeIndex)
				{
					ilgen.Emit(OpCodes.Ldc_I4, location.Edges[edgeIndex].Destinations.Length);
					ilgen.Emit(OpCodes.Ret);
				});
			});
		}

		/// <summary>
		/// Creates a method <c>GetInvariant(StateType)</c> overriding the respective base class method.
		/// </summary>
		/// <param name="tb">The <see cref="TypeBuilder"/> used to create the compiled automaton.</param>
		private void CreateGetInvariant(TypeBuilder tb)
		{
			// Emits five invariant methods, one per result form: bool, symbolic Formula,
			// DoubleIntervalSet, Int32IntervalSet and DifferenceBoundMatrix. Each gets a real body
			// only for its time types: Ignore, Real or Regions for the bool form, Symbolic, Real,
			// Regions and Zones respectively for the others. Under Regions, both the bool form and
			// the Int32IntervalSet form are compiled.
			MethodBuilder gm = tb.DefineMethod("GetInvariant", MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual, typeof(bool), new Type[] { compiledState.CompiledStateType.MakeByRefType() });
			ILGenerator ilgen = gm.GetILGenerator();

			if (compiledState.Configuration.TimeType == ExplorationTimeType.Ignore
				|| compiledState.Configuration.TimeType == ExplorationTimeType.Real
				|| compiledState.Configuration.TimeType == ExplorationTimeType.Regions)
			{
				// This overload is used for all cases where the time progress invariant can be
				// directly represented by a Boolean condition:
				compiledState.GenerateStateOrTransientVariableLoad(null, ilgen, automaton, delegate(ILGenerator ilg) { ilg.Emit(OpCodes.Ldarg_1); }, true, false, false);

				CompilerHelper.CreateJumpTable(ilgen, automaton.Locations.Length, delegate(int locationIndex)
				{
					Location location = automaton.Locations[locationIndex];

					// A fresh CompilationState is created for each location case. It carries the
					// generator, the automaton, the current location and a loader that pushes the
					// state argument.
					CompilationState state = new CompilationState(ilgen, automaton, location, delegate(ILGenerator ilg) { ilg.Emit(OpCodes.Ldarg_1); }, null);
					// Only the first item of the tuple that ExtractDifferentialEquations returns
					// is compiled. The resulting bool value is returned as the invariant's result.
					compiledState.CompileExpression(location.TimeProgress.Expression.ExtractDifferentialEquations().Item1, state);

					ilgen.Emit(OpCodes.Ret);
				});
			}
			else
			{
				// ThrowException emits IL that constructs and throws the exception. The override
				// still exists, so calling it under an unsupported time type fails when the
				// generated code runs, not during Compile.
				ilgen.ThrowException(typeof(NotSupportedException));
			}


			// This overload is used to symbolically evaluate invariants (only for symbolic analysis):
			gm = tb.DefineMethod("GetSymbolicInvariant", MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual, typeof(Formula), new Type[] { compiledState.CompiledStateType.MakeByRefType() });
			// The generator variable is reused for the next method. The previous body has already
			// been closed by a Ret or a throw in every branch.
			ilgen = gm.GetILGenerator();

			if (compiledState.Configuration.TimeType == ExplorationTimeType.Symbolic)
			{
				compiledState.GenerateStateOrTransientVariableLoad(null, ilgen, automaton, delegate(ILGenerator ilg) { ilg.Emit(OpCodes.Ldarg_1); }, true, false, false);

				CompilerHelper.CreateJumpTable(ilgen, automaton.Locations.Length, delegate(int locationIndex)
				{
					Location location = automaton.Locations[locationIndex];

					CompilationState state = new CompilationState(ilgen, automaton, location, delegate(ILGenerator ilg) { ilg.Emit(OpCodes.Ldarg_1); }, null);
					// Under Symbolic the whole time-progress expression is compiled, without
					// splitting off differential equations. The symbolic compiler leaves a Formula
					// on the stack as the return value.
					compiledState.CompileSymbolicExpression(location.TimeProgress.Expression, state);

					ilgen.Emit(OpCodes.Ret);
				});
			}
			else
			{
				ilgen.ThrowException(typeof(NotSupportedException));
			}


			// The void overload gets its result through the by-ref DoubleIntervalSet in argument
			// 2. CompileTimeConstraint reaches that set through the Ldarg_2 loader passed as its
			// last delegate.
			gm = tb.DefineMethod("GetInvariant", MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual, typeof(void), new Type[] { compiledState.CompiledStateType.MakeByRefType(), typeof(DoubleIntervalSet).MakeByRefType() });
			ilgen = gm.GetILGenerator();

			if (compiledState.Configuration.TimeType == ExplorationTimeType.Real)
			{
				// This overload is used by (subclasses of) IntervalSimulation to evaluate invariants
				// of states with real semantics, i.e. in terms of added or subtracted 'time', i.e.
				// in terms of continuous variables:
				compiledState.GenerateStateOrTransientVariableLoad(null, ilgen, automaton, delegate(ILGenerator ilg) { ilg.Emit(OpCodes.Ldarg_1); }, true, false, false);

				CompilerHelper.CreateJumpTable(ilgen, automaton.Locations.Length, delegate(int locationIndex)
				{
					Location location = automaton.Locations[locationIndex];

					compiledState.CompileTimeConstraint(location.TimeProgress.Expression.ExtractDifferentialEquations().Item1, ilgen, automaton, location, delegate(ILGenerator ilg) { ilg.Emit(OpCodes.Ldarg_1); }, delegate(ILGenerator ilg) { ilg.Emit(OpCodes.Ldarg_2); });

					ilgen.Emit(OpCodes.Ret);
				});
			}
			else
			{
				ilgen.ThrowException(typeof(NotSupportedException));
			}


			// The Int32IntervalSet variant is compiled only under Regions. It uses
			// CompileScaledTimeConstraint and writes into the set given as argument 2.
			gm = tb.DefineMethod("GetInvariant", MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual, typeof(void), new Type[] { compiledState.CompiledStateType.MakeByRefType(), typeof(Int32IntervalSet).MakeByRefType() });
			ilgen = gm.GetILGenerator();

			if (compiledState.Configuration.TimeType == ExplorationTimeType.Regions)
			{
				// This overload is used by RegionCTMCAnalysis to evaluate invariants:
				compiledState.GenerateStateOrTransientVariableLoad(null, ilgen, automaton, delegate(ILGenerator ilg) { ilg.Emit(OpCodes.Ldarg_1); }, true, false, false);

				CompilerHelper.CreateJumpTable(ilgen, automaton.Locations.Length, delegate(int locationIndex)
				{
					Location location = automaton.Locations[locationIndex];

					// The whole time-progress expression is passed to the scaled constraint
					// compiler, with argument 1 as the state and argument 2 as the output set.
					compiledState.CompileScaledTimeConstraint(location.TimeProgress.Expression, ilgen, automaton, location, delegate(ILGenerator ilg) { ilg.Emit(OpCodes.Ldarg_1); }, delegate(ILGenerator ilg) { ilg.Emit(OpCodes.Ldarg_2); });

					ilgen.Emit(OpCodes.Ret);
				});
			}
			else
			{
				ilgen.ThrowException(typeof(NotSupportedException));
			}


			// The DifferenceBoundMatrix variant is compiled only under Zones, with the matrix
			// passed by reference as argument 2.
			gm = tb.DefineMethod("GetInvariant", MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual, typeof(void), new Type[] { compiledState.CompiledStateType.MakeByRefType(), typeof(DifferenceBoundMatrix).MakeByRefType() });
			ilgen = gm.GetILGenerator();

			if (compiledState.Configuration.TimeType == ExplorationTimeType.Zones)
			{
				// This overload is used by PSTASimulation and ZoneCTMCAnalysis to evaluate invariants:
				compiledState.GenerateStateOrTransientVariableLoad(null, ilgen, automaton, delegate(ILGenerator ilg) { ilg.Emit(OpCodes.Ldarg_1); }, true, false, false);

				CompilerHelper.CreateJumpTable(ilgen, automaton.Locations.Length, delegate(int locationIndex)
				{
					Location location = automaton.Locations[locationIndex];

					compiledState.CompileTimeConstraint(location.TimeProgress.Expression, ilgen, automaton, location, delegate(ILGenerator ilg) { ilg.Emit(OpCodes.Ldarg_1); }, delegate(ILGenerator ilg) { ilg.Emit(OpCodes.Ldarg_2); });

					ilgen.Emit(OpCodes.Ret);
				});
			}
			else
			{
				ilgen.ThrowException(typeof(NotSupportedException));
			}
		}

		/// <summary>
		/// Creates a method <c>GetGuard(ref StateType, int)</c> overriding the respective base class method.
		/// </summary>
		/// <param name="tb">The <see cref="TypeBuilder"/> used to create the compiled automaton.</param>
		private void CreateGetGuard(TypeBuilder tb)
		{
			// The guard methods mirror the invariant methods, with one more dispatch level on the
			// edge index in argument 2. The bool form is compiled for Ignore, Real and Regions,
			// the Formula form for Symbolic, the interval-set forms for Real and Regions and the
			// matrix form for Zones. GetDiscreteGuard is compiled under every time type.
			MethodBuilder gm = tb.DefineMethod("GetGuard", MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual, typeof(bool), new Type[] { compiledState.CompiledStateType.MakeByRefType(), typeof(int) });
			ILGenerator ilgen = gm.GetILGenerator();

			// This overload is used to evaluate guards of states over ignore semantics but require
			// pure Boolean expression values:
			if (compiledState.Configuration.TimeType == ExplorationTimeType.Ignore
				|| compiledState.Configuration.TimeType == ExplorationTimeType.Real
				|| compiledState.Configuration.TimeType == ExplorationTimeType.Regions)
			{
				compiledState.GenerateStateOrTransientVariableLoad(null, ilgen, automaton, delegate(ILGenerator ilg) { ilg.Emit(OpCodes.Ldarg_1); }, true, false, false);

				CompilerHelper.CreateJumpTable(ilgen, automaton.Locations.Length, delegate(int locationIndex)
				{
					Location location = automaton.Locations[locationIndex];

					ilgen.Emit(OpCodes.Ldarg_2);

					CompilerHelper.CreateJumpTable(ilgen, location.Edges.Length, delegate(int edgeIndex)
					{
						Edge edge = location.Edges[edgeIndex];

						CompilationState state = new CompilationState(ilgen, automaton, location, delegate(ILGenerator ilg) { ilg.Emit(OpCodes.Ldarg_1); }, null);
						// Each edge case compiles its own guard into a bool, using the state in
						// argument 1 for variable reads.
						compiledState.CompileExpression(edge.Guard.Expression, state);

						ilgen.Emit(OpCodes.Ret);
					});
				});
			}
			else
			{
				ilgen.ThrowException(typeof(NotSupportedException));
			}


			// This overload is used to evaluate guards of symbolic states (only used for symbolic analysis):
			gm = tb.DefineMethod("GetSymbolicGuard", MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual, typeof(Formula), new Type[] { compiledState.CompiledStateType.MakeByRefType(), typeof(int) });
			ilgen = gm.GetILGenerator();

			if (compiledState.Configuration.TimeType == ExplorationTimeType.Symbolic)
			{
				compiledState.GenerateStateOrTransientVariableLoad(null, ilgen, automaton, delegate(ILGenerator ilg) { ilg.Emit(OpCodes.Ldarg_1); }, true, false, false);

				CompilerHelper.CreateJumpTable(ilgen, automaton.Locations.Length, delegate(int locationIndex)
				{
					Location location = automaton.Locations[locationIndex];

					ilgen.Emit(OpCodes.Ldarg_2);

					CompilerHelper.CreateJumpTable(ilgen, location.Edges.Length, delegate(int edgeIndex)
					{
						Edge edge = location.Edges[edgeIndex];

						CompilationState state = new CompilationState(ilgen, automaton, location, delegate(ILGenerator ilg) { ilg.Emit(OpCodes.Ldarg_1); }, null);
						// The symbolic guard builds a Formula from the same guard expression
						// instead of evaluating it against concrete values.
						compiledState.CompileSymbolicExpression(edge.Guard.Expression, state);

						ilgen.Emit(OpCodes.Ret);
					});
				});
			}
			else
			{
				ilgen.ThrowException(typeof(NotSupportedException));
			}


			// GetDiscreteGuard has no time-type check, so its body is emitted for every
			// configuration.
			gm = tb.DefineMethod("GetDiscreteGuard", MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual, typeof(bool), new Type[] { compiledState.CompiledStateType.MakeByRefType(), typeof(int) });
			ilgen = gm.GetILGenerator();

			// This overload is used to determine whether a guard of a location evaluates to 'true'
			// after projecting onto the Integer variables (for analyses like ApproximateMDPAnalysis):
			compiledState.GenerateStateOrTransientVariableLoad(null, ilgen, automaton, delegate(ILGenerator ilg) { ilg.Emit(OpCodes.Ldarg_1); }, true, false, false);

			CompilerHelper.CreateJumpTable(ilgen, automaton.Locations.Length, delegate(int locationIndex)
			{
				Location location = automaton.Locations[locationIndex];

				ilgen.Emit(OpCodes.Ldarg_2);

				CompilerHelper.CreateJumpTable(ilgen, location.Edges.Length, delegate(int edgeIndex)
				{
					Edge edge = location.Edges[edgeIndex];
					Expression expr = edge.Guard.Expression;

					// Remove all clauses referencing 'real' variables:
					if (expr.Variables.Any(v => RealType.Instance.IsAssignableFrom(v.Type) && !IntegerType.Instance.IsAssignableFrom(v.Type)))
					{
						// The guard is split into CNF clauses, and any clause that mentions a real
						// variable is dropped as a whole. For example, with x real and n an
						// integer, the clauses (x >= 2) and (n < 5 || x > 1) and (n > 0) leave
						// only n > 0. The rest are joined again under the guard's source location.
						expr = edge.Guard.Expression.ToCNFClauses(ExpressionClasses.None).Where(clause => !clause.Variables.Any(v => RealType.Instance.IsAssignableFrom(v.Type) && !IntegerType.Instance.IsAssignableFrom(v.Type))).ImplodeCNF(edge.Guard.SourceLocation);
					}

					CompilationState state = new CompilationState(ilgen, automaton, location, delegate(ILGenerator ilg) { ilg.Emit(OpCodes.Ldarg_1); }, null);
					compiledState.CompileExpression(expr, state);

					ilgen.Emit(OpCodes.Ret);
				});
			});


			// This overload is used to determine the time constraints enabling transitions used in
			// e.g. SimpleIntervalSimulation (which cannot deal with complex dependencies between
			// edges and continuous variables but requires them to be fixed with 'real' expression
			// semantics where all continuous variables evolve simultaneously and uniformly):
			gm = tb.DefineMethod("GetGuard", MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual, typeof(void), new Type[] { compiledState.CompiledStateType.MakeByRefType(), typeof(int), typeof(DoubleIntervalSet).MakeByRefType() });
			// In the guard variants with an output argument, the edge index is argument 2, so the
			// output set or matrix moves to argument 3; the loaders below push Ldarg_3 instead of
			// Ldarg_2.
			ilgen = gm.GetILGenerator();

			if (compiledState.Configuration.TimeType == ExplorationTimeType.Real)
			{
				compiledState.GenerateStateOrTransientVariableLoad(null, ilgen, automaton, delegate(ILGenerator ilg) { ilg.Emit(OpCodes.Ldarg_1); }, true, false, false);

				CompilerHelper.CreateJumpTable(ilgen, automaton.Locations.Length, delegate(int locationIndex)
				{
					Location location = automaton.Locations[locationIndex];

					ilgen.Emit(OpCodes.Ldarg_2);

					CompilerHelper.CreateJumpTable(ilgen, location.Edges.Length, delegate(int edgeIndex)
					{
						Edge edge = location.Edges[edgeIndex];

						// Unlike the Real invariant, the whole guard expression goes to
						// CompileTimeConstraint here, without splitting off differential
						// equations.
						compiledState.CompileTimeConstraint(edge.Guard.Expression, ilgen, automaton, location, delegate(ILGenerator ilg) { ilg.Emit(OpCodes.Ldarg_1); }, delegate(ILGenerator ilg) { ilg.Emit(OpCodes.Ldarg_3); });

						ilgen.Emit(OpCodes.Ret);
					});
				});
			}
			else
			{
				ilgen.ThrowException(typeof(NotSupportedException));
			}


			gm = tb.DefineMethod("GetGuard", MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual, typeof(void), new Type[] { compiledState.CompiledStateType.MakeByRefType(), typeof(int), typeof(Int32IntervalSet).MakeByRefType() });
			ilgen = gm.GetILGenerator();

			// This overload is used to determine the scaled time constraints enabling transitions
			// used for RegionCTMCAnalysis:
			if (compiledState.Configuration.TimeType == ExplorationTimeType.Regions)
			{
				compiledState.GenerateStateOrTransientVariableLoad(null, ilgen, automaton, delegate(ILGenerator ilg) { ilg.Emit(OpCodes.Ldarg_1); }, true, false, false);

				CompilerHelper.CreateJumpTable(ilgen, automaton.Locations.Length, delegate(int locationIndex)
				{
					Location location = automaton.Locations[locationIndex];

					ilgen.Emit(OpCodes.Ldarg_2);

					CompilerHelper.CreateJumpTable(ilgen, location.Edges.Length, delegate(int edgeIndex)
					{
						Edge edge = location.Edges[edgeIndex];

						// The scaled constraint for the edge's guard is written into the
						// Int32IntervalSet in argument 3.
						compiledState.CompileScaledTimeConstraint(edge.Guard.Expression, ilgen, automaton, location, delegate(ILGenerator ilg) { ilg.Emit(OpCodes.Ldarg_1); }, delegate(ILGenerator ilg) { ilg.Emit(OpCodes.Ldarg_3); });

						ilgen.Emit(OpCodes.Ret);
					});
				});
			}
			else
			{
				ilgen.ThrowException(typeof(NotSupportedException));
			}


			gm = tb.DefineMethod("GetGuard", MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual, typeof(void), new Type[] { compiledState.CompiledStateType.MakeByRefType(), typeof(int), typeof(DifferenceBoundMatrix).MakeByRefType() });
			ilgen = gm.GetILGenerator();

			// This overload is used to determine the difference constraints enabling transitions
			// used for PSTASimulation and ZoneCTMCAnalysis:
			if (compiledState.Configuration.TimeType == ExplorationTimeType.Zones)
			{
				compiledState.GenerateStateOrTransientVariableLoad(null, ilgen, automaton, delegate(ILGenerator ilg) { ilg.Emit(OpCodes.Ldarg_1); }, true, false, false);

				CompilerHelper.CreateJumpTable(ilgen, automaton.Locations.Length, delegate(int locationIndex)
				{
					Location location = automaton.Locations[locationIndex];

					ilgen.Emit(OpCodes.Ldarg_2);

					CompilerHelper.CreateJumpTable(ilgen, location.Edges.Length, delegate(int edgeIndex)
					{
						Edge edge = location.Edges[edgeIndex];

						// The zone constraint of the guard is written into the
						// DifferenceBoundMatrix in argument 3.
						compiledState.CompileTimeConstraint(edge.Guard.Expression, ilgen, automaton, location, delegate(ILGenerator ilg) { ilg.Emit(OpCodes.Ldarg_1); }, delegate(ILGenerator ilg) { ilg.Emit(OpCodes.Ldarg_3); });

						ilgen.Emit(OpCodes.Ret);
					});
				});
			}
			else
			{
				ilgen.ThrowException(typeof(NotSupportedException));
			}
		}

		/// <summary>
		/// Creates a method <c>GetRate(ref StateType, int)</c> overriding the respective base class method.
		/// </summary>
		/// <param name="tb">The <see cref="TypeBuilder"/> used to create the compiled automaton.</param>
		private void CreateGetRate(TypeBuilder tb)
		{
			// Emits GetRate(ref state, edge). An edge without a rate returns double.NaN. If no
			// edge in the whole automaton has a rate, the body is just the NaN constant and a
			// return, and the state is never read.
			Type[] guardParameters = new Type[] { compiledState.CompiledStateType.MakeByRefType(), typeof(int) };
			MethodBuilder gm = tb.DefineMethod("GetRate", MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual, typeof(double), guardParameters);
			ILGenerator ilgen = gm.GetILGenerator();

			if (automaton.Locations.All(loc => loc.Edges.All(e => e.Rate == null)))
			{
				ilgen.Emit(OpCodes.Ldc_R8, double.NaN);
				ilgen.Emit(OpCodes.Ret);
				return;
			}

			compiledState.GenerateStateOrTransientVariableLoad(null, ilgen, automaton, delegate(ILGenerator ilg) { ilg.Emit(OpCodes.Ldarg_1); }, true, false, false);

			CompilerHelper.CreateJumpTable(ilgen, automaton.Locations.Length, delegate(int locationIndex)
			{
				Location location = automaton.Locations[locationIndex];

				// A location whose edges all lack rates gets a single NaN case and no inner edge
				// table. The edge index argument is then not inspected.
				if (location.Edges.All(e => e.Rate == null))
				{
					ilgen.Emit(OpCodes.Ldc_R8, double.NaN);
					ilgen.Emit(OpCodes.Ret);
					return;
				}

				ilgen.Emit(OpCodes.Ldarg_2);

				CompilerHelper.CreateJumpTable(ilgen, location.Edges.Length, delegate(int edgeIndex)
				{
					Edge edge = location.Edges[edgeIndex];

					// For a mixed location, for example with edges [rate 2.0, no rate], edge case
					// 0 returns the compiled 2.0 and edge case 1 returns NaN.
					if (edge.Rate == null)
					{
						ilgen.Emit(OpCodes.Ldc_R8, double.NaN);
						ilgen.Emit(OpCodes.Ret);
						return;
					}

					CompilationState state = new CompilationState(ilgen, automaton, location, delegate(ILGenerator ilg) { ilg.Emit(OpCodes.Ldarg_1); }, null);
					// The third argument asks the expression compiler for a double result, which
					// matches the method's double return type.
					compiledState.CompileExpression(edge.Rate.Expression, state, typeof(double));

					ilgen.Emit(OpCodes.Ret);
				});
			});
		}

		/// <summary>
		/// Creates a method <c>GetProbability(ref StateType, int, int)</c> overriding the respective base class method.
		/// </summary>
		/// <param name="tb">The <see cref="TypeBuilder"/> used to create the compiled automaton.</param>
		private void CreateGetProbability(TypeBuilder tb)
		{
			// Emits GetProbability(ref state, edge, target). It dispatches on location, then on
			// edge (argument 2), then on destination (argument 3), and returns the destination's
			// probability expression compiled to a double.
			Type[] guardParameters = new Type[] { compiledState.CompiledStateType.MakeByRefType(), typeof(int), typeof(int) };
			MethodBuilder gm = tb.DefineMethod("GetProbability", MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual, typeof(double), guardParameters);
			ILGenerator ilgen = gm.GetILGenerator();

			compiledState.GenerateStateOrTransientVariableLoad(null, ilgen, automaton, delegate(ILGenerator ilg) { ilg.Emit(OpCodes.Ldarg_1); }, true, false, false);

			CompilerHelper.CreateJumpTable(ilgen, automaton.Locations.Length, delegate(int locationIndex)
			{
				Location location = automaton.Locations[locationIndex];

				ilgen.Emit(OpCodes.Ldarg_2);

				CompilerHelper.CreateJumpTable(ilgen, location.Edges.Length, delegate(int edgeIndex)
				{
					Edge edge = location.Edges[edgeIndex];

					ilgen.Emit(OpCodes.Ldarg_3);

					CompilerHelper.CreateJumpTable(ilgen, edge.Destinations.Length, delegate(int targetIndex)
					{
						Destination destination = edge.Destinations[targetIndex];
						CompilationState state = new CompilationState(ilgen, automaton, location, delegate(ILGenerator ilg) { ilg.Emit(OpCodes.Ldarg_1); }, null);
						compiledState.CompileExpression(destination.Probability.Expression, state, typeof(double));

						ilgen.Emit(OpCodes.Ret);
					});
				});
			});
		}

		/// <summary>
		/// Creates a method <c>SetInitialState(ref StateType, Random)</c> overriding the respective base class method.
		/// </summary>
		/// <param name="tb">The <see cref="TypeBuilder"/> used to create the compiled automaton.</param>
		private void CreateSetInitialStateAndTransients(TypeBuilder tb)
		{
			// Builds two methods in one pass. ilvals fills the state, and ilgen fills the
			// transients, through their by-ref first arguments. In both, argument 2 is a Random
			// that reaches the assignment compiler through an Ldarg_2 loader.
			ILGenerator ilvals = tb.DefineMethod("SetInitialState", MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual, typeof(void), new Type[] { compiledState.CompiledStateType.MakeByRefType(), typeof(Random) }).GetILGenerator();

			ILGenerator ilgen = tb.DefineMethod("SetInitialTransients", MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual, typeof(void), new Type[] { compiledState.CompiledTransientType.MakeByRefType(), typeof(Random) }).GetILGenerator();

			// Any count of initial locations other than one, including zero, stops Compile with
			// ErrorException at the automaton's source location.
			if (automaton.InitialLocations.Length != 1)
			{
				throw new ErrorException(string.Empty, "Automata with more than one initial location are not supported.", automaton.SourceLocation);
			}

			// The location's position in Locations is the number that every jump table here
			// dispatches on, so that is the value stored as the initial location.
			int initialLocIndex = automaton.Locations.IndexOf(automaton.InitialLocations[0]);

			// Set the initial location of the given state variable (first element is initial location):
			ilvals.Emit(OpCodes.Ldarg_1);
			ilvals.Emit(OpCodes.Ldc_I4, initialLocIndex);
			// The state address (Ldarg_1) and then the index constant are on the stack.
			// GenerateStore with a null symbol consumes them and writes the location slot.
			compiledState.GenerateStore(null, ilvals, automaton);


			// Get the initial values of the variables:
			Dictionary<VariableSymbol, Expression> initialValues = automaton.GetInitialValues(out CommentedExpression originalInitialValueExpression);

			if (originalInitialValueExpression != null)
			{
				throw new ErrorException(string.Empty, "Complex initial states specifications are not supported.", originalInitialValueExpression.SourceLocation);
			}

			// Initialize automaton variables:
			for (int i = 0; i < automaton.Variables.Length; i++)
			{
				// Get the initial value expression specified in the model:
				VariableSymbol var = automaton.Variables[i];
				// The indexer throws KeyNotFoundException during Compile if a variable has no
				// entry in initialValues.
				Expression initialValue = initialValues[var];
				// Under Regions, Zones or Symbolic, clock and continuous variables get no concrete
				// initial assignment here; for Symbolic, they are covered by
				// GetSymbolicInitialStates. Under Ignore or Real, every variable is assigned. For
				// example, a clock under Zones is skipped, while an integer is always assigned.
				bool symbolic = (compiledState.Configuration.TimeType == ExplorationTimeType.Regions || compiledState.Configuration.TimeType == ExplorationTimeType.Zones || compiledState.Configuration.TimeType == ExplorationTimeType.Symbolic) && (ClockType.Instance.Equals(var.Type) || ContinuousType.Instance.Equals(var.Type));

				if (!symbolic)
				{
					// Compile the assignment of the initial value (transient variables are
					// initialized in the transients, all others in the state):
					if (var.IsTransient)
					{
						compiledState.CompileAssignment(new VariableReference(var, initialValue.Location), initialValue, ilgen, automaton, null,
							delegate(ILGenerator ilg) { throw new ErrorException(string.Empty, "Initial values for variables cannot reference other variables.", initialValue.Location); },
							delegate(ILGenerator ilg) { throw new ErrorException(string.Empty, "Initial values for variables cannot reference other variables.", initialValue.Location); },
							null, delegate(ILGenerator ilg) { ilg.Emit(OpCodes.Ldarg_1); }, delegate(ILGenerator ilg) { ilg.Emit(OpCodes.Ldarg_2); }, null);
					}
					else
					{
						// For a state variable, the target state loader pushes argument 1 of
						// SetInitialState. The target transients loader is null, because this
						// method has no transients argument.
						compiledState.CompileAssignment(new VariableReference(var, initialValue.Location), initialValue, ilvals, automaton, null,
							delegate(ILGenerator ilg) { throw new ErrorException(string.Empty, "Initial values for variables cannot reference other variables.", initialValue.Location); },
							delegate(ILGenerator ilg) { throw new ErrorException(string.Empty, "Initial values for variables cannot reference other variables.", initialValue.Location); },
							delegate(ILGenerator ilg) { ilg.Emit(OpCodes.Ldarg_1); }, null, delegate(ILGenerator ilg) { ilg.Emit(OpCodes.Ldarg_2); }, null);
					}
				}
			}

			// Each body is closed only after all variables are handled, so assignments appear in
			// the IL in the order of automaton.Variables.
			ilvals.Emit(OpCodes.Ret);
			ilgen.Emit(OpCodes.Ret);
		}

		/// <summary>
		/// Creates a method <c>GetSymbolicInitialStates()</c> overriding the respective base class method.
		/// </summary>
		/// <param name="tb">The <see cref="TypeBuilder"/> used to create the compiled automaton.</param>
		private void CreateGetSymbolicInitialStates(TypeBuilder tb)
		{
			// Emits the parameterless GetSymbolicInitialStates, which returns a Formula. Under
			// Symbolic, it conjoins constraints on clock and continuous variables; discrete
			// variables add no clause. For example, a clock c with interval (0, 5] gives 0 < c and
			// c <= 5, and a continuous x with initial value 1 gives x == 1.
			ILGenerator ilgen = tb.DefineMethod("GetSymbolicInitialStates", MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual, typeof(Formula), Type.EmptyTypes).GetILGenerator();

			if (compiledState.Configuration.TimeType == ExplorationTimeType.Symbolic)
			{
				// Build a single symbolic expression over all variables:
				Expression initialValueExpression;
				List<Expression> clauses = new List<Expression>();

				Dictionary<VariableSymbol, Expression> initialValues = automaton.GetInitialValues(out CommentedExpression originalInitialValueExpression);

				if (originalInitialValueExpression != null)
				{
					throw new ErrorException(string.Empty, "Complex initial states specifications are not yet supported.", originalInitialValueExpression.SourceLocation);
				}

				// Initialize automaton variables:
				for (int i = 0; i < automaton.Variables.Length; i++)
				{
					// Get the initial value expression specified in the model:
					VariableSymbol var = automaton.Variables[i];
					Expression initialValue = initialValues[var];

					if (ClockType.Instance.Equals(var.Type) || ContinuousType.Instance.Equals(var.Type))
					{
						Nondeterministic nondeterministic = initialValue as Nondeterministic;

						if ((object)nondeterministic != null)
						{
							ExpressionInterval interval;
							// A nondeterministic value that IsInterval cannot express as an
							// interval stops Compile with ErrorException at the constraint's
							// location.
							if (!nondeterministic.IsInterval(out interval))
							{
								throw new ErrorException(string.Empty, "Unsupported nondeterministic initial value.", nondeterministic.Constraint.Location);
							}

							// A bound that is null adds no clause, so a half-open interval
							// produces a single comparison. An inclusive bound maps to
							// LessThanOrEqual and an exclusive one to LessThan.
							if (interval.Lower != null)
							{
								if (interval.IsLowerInclusive)
								{
									clauses.Add(new LessThanOrEqual(interval.Lower, new VariableReference(var, nondeterministic.Location), nondeterministic.Location));
								}
								else
								{
									clauses.Add(new LessThan(interval.Lower, new VariableReference(var, nondeterministic.Location), nondeterministic.Location));
								}
							}

							if (interval.Upper != null)
							{
								if (interval.IsUpperInclusive)
								{
									clauses.Add(new LessThanOrEqual(new VariableReference(var, nondeterministic.Location), interval.Upper, nondeterministic.Location));
								}
								else
								{
									clauses.Add(new LessThan(new VariableReference(var, nondeterministic.Location), interval.Upper, nondeterministic.Location));
								}
							}
						}
						else
						{
							clauses.Add(new Equal(new VariableReference(var, initialValue.Location), initialValue, initialValue.Location));
						}
					}
				}

				// The clauses are joined into one CNF expression under the automaton's source
				// location, in the order of automaton.Variables.
				initialValueExpression = clauses.ImplodeCNF(automaton.SourceLocation);

				// The compilation state has no location, and both loader delegates throw
				// ErrorException when invoked, so compiling fails if the symbolic compiler has to
				// load a variable from a state or transients.
				compiledState.CompileSymbolicExpression(initialValueExpression, new CompilationState(ilgen, automaton, null, delegate(ILGenerator ilg) { throw new ErrorException(string.Empty, "Initial values for variables cannot reference other variables.", initialValueExpression.Location); }, delegate(ILGenerator ilg) { throw new ErrorException(string.Empty, "Initial values for variables cannot reference other variables.", initialValueExpression.Location); }, null, null, null));

				ilgen.Emit(OpCodes.Ret);
			}
			else
			{
				ilgen.ThrowException(typeof(NotSupportedException));
			}
		}

		/// <summary>
		/// Creates a method <c>GetSymbolicUpdates(ref StateType, int, int)</c> overriding the respective base class method.
		/// </summary>
		/// <param name="tb">The <see cref="TypeBuilder"/> used to create the compiled automaton.</param>
		private void CreateGetSymbolicUpdates(TypeBuilder tb)
		{
			// Emits GetSymbolicUpdates(ref state, edge, target), dispatched on location, edge and
			// destination. For each destination it returns a new Update array with one entry per
			// assignment whose left side is in the clock or continuous expression class. Other
			// assignments are left out but checked first.
			Type[] guardParameters = new Type[] { compiledState.CompiledStateType.MakeByRefType(), typeof(int), typeof(int) };
			MethodBuilder gm = tb.DefineMethod("GetSymbolicUpdates", MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual, typeof(Update[]), guardParameters);
			ILGenerator ilgen = gm.GetILGenerator();

			if (compiledState.Configuration.TimeType == ExplorationTimeType.Symbolic)
			{
				compiledState.GenerateStateOrTransientVariableLoad(null, ilgen, automaton, delegate(ILGenerator ilg) { ilg.Emit(OpCodes.Ldarg_1); }, true, false, false);

				CompilerHelper.CreateJumpTable(ilgen, automaton.Locations.Length, delegate(int locationIndex)
				{
					Location location = automaton.Locations[locationIndex];

					ilgen.Emit(OpCodes.Ldarg_2);

					CompilerHelper.CreateJumpTable(ilgen, location.Edges.Length, delegate(int edgeIndex)
					{
						Edge edge = location.Edges[edgeIndex];

						ilgen.Emit(OpCodes.Ldarg_3);

						CompilerHelper.CreateJumpTable(ilgen, edge.Destinations.Length, delegate(int targetIndex)
						{
							Destination destination = edge.Destinations[targetIndex];

							// Compute the list of non-trivial assignments (i.e. expression assignments):
							List<Assignment> exprAssignments = new List<Assignment>();

							foreach (Assignment assgn in destination.Assignments)
							{
								// ExpressionClass is a flag set, so a nonzero AND means the left
								// side involves a clock or continuous variable. Only a plain
								// VariableReference is accepted there; any other left-side form
								// stops Compile.
								if ((assgn.Left.ExpressionClass & (ExpressionClasses.Clock | ExpressionClasses.Continuous)) != 0)
								{
									VariableReference varRef = assgn.Left as VariableReference;

									if ((object)varRef == null)
									{
										throw new ErrorException(string.Empty, "Unsupported assignment involving clocks or continuous variables.", assgn.Location);
									}

									exprAssignments.Add(assgn);
								}
								else
								{
									// For an assignment to any other variable, the right side may
									// not involve clocks or continuous variables, or Compile stops
									// with ErrorException.
									if ((assgn.Right.ExpressionClass & (ExpressionClasses.Clock | ExpressionClasses.Continuous)) != 0)
									{
										throw new ErrorException(string.Empty, "Clocks and continuous variables cannot appear on the right-hand side of an assignment except in assignments to clocks and continuous variables.", assgn.Location);
									}
								}
							}

							// Create the array of symbolic updates for the expression assignments:
							CompilationState state = new CompilationState(ilgen, automaton, location, delegate(ILGenerator ilg) { ilg.Emit(OpCodes.Ldarg_1); }, null);
							ConstructorInfo updConstructor = typeof(Update).GetConstructor(new Type[] { typeof(int), typeof(Formula), typeof(int) });

							LocalBuilder updArr = ilgen.DeclareLocal(typeof(Update[]));
							// The array length is the number of collected assignments. A
							// destination with none returns an empty array.
							ilgen.Emit(OpCodes.Ldc_I4, exprAssignments.Count);
							ilgen.Emit(OpCodes.Newarr, typeof(Update));
							ilgen.Emit(OpCodes.Stloc, updArr);

							for (int i = 0; i < exprAssignments.Count; i++)
							{
								VariableSymbol targetVar = ((VariableReference)exprAssignments[i].Left).Variable;

								ilgen.Emit(OpCodes.Ldloc, updArr);
								ilgen.Emit(OpCodes.Ldc_I4, i);

								// The stack now holds the array, the slot, and the variable's
								// number: from ClockVariables for a clock, otherwise from
								// ContinuousVariables. Next come the right side's Formula and the
								// assignment's Index. Newobj consumes the last three, and
								// Stelem_Ref stores the new Update into array[slot].
								ilgen.Emit(OpCodes.Ldc_I4, targetVar.Type == ClockType.Instance ? compiledState.ClockVariables[targetVar] : compiledState.ContinuousVariables[targetVar]);
								compiledState.CompileSymbolicExpression(exprAssignments[i].Right, state);
								ilgen.Emit(OpCodes.Ldc_I4, exprAssignments[i].Index);
								ilgen.Emit(OpCodes.Newobj, updConstructor);

								ilgen.Emit(OpCodes.Stelem_Ref);
							}

							ilgen.Emit(OpCodes.Ldloc, updArr);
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
		/// Creates a method <c>Jump</c> overriding the respective base class method.
		/// </summary>
		/// <param name="tb">The <see cref="TypeBuilder"/> used to create the compiled automaton.</param>
		private void CreateJump(TypeBuilder tb)
		{
			// Emits Jump. Its ten parameters are named below, counting from 1 after the instance.
			// It dispatches on the location read from argument 1, then on transition, target and
			// the assignment index shifted by MinAssignmentIndex, and emits that index level's
			// assignments from the source state and transients into targetState and
			// targetTransients.
			Type[] jumpmethodParams = new Type[] { compiledState.CompiledStateType.MakeByRefType(), compiledState.CompiledTransientType.MakeByRefType(), typeof(int), typeof(int), typeof(int), typeof(Random), typeof(DifferenceBoundMatrix).MakeByRefType(), compiledState.CompiledStateType.MakeByRefType(), compiledState.CompiledTransientType.MakeByRefType(), typeof(bool[])};
			MethodBuilder gm = tb.DefineMethod("Jump", MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual, typeof(void), jumpmethodParams);
			gm.DefineParameter(1, ParameterAttributes.None, "state");
			gm.DefineParameter(2, ParameterAttributes.None, "transients");
			gm.DefineParameter(3, ParameterAttributes.None, "transition");
			gm.DefineParameter(4, ParameterAttributes.None, "target");
			gm.DefineParameter(5, ParameterAttributes.None, "assignmentIndex");
			gm.DefineParameter(6, ParameterAttributes.None, "see");
			gm.DefineParameter(7, ParameterAttributes.None, "zone");
			gm.DefineParameter(8, ParameterAttributes.None, "targetState");
			gm.DefineParameter(9, ParameterAttributes.None, "targetTransients");
			gm.DefineParameter(10, ParameterAttributes.None, "affectedVariables");
			ILGenerator ilgen = gm.GetILGenerator();

			compiledState.GenerateStateOrTransientVariableLoad(null, ilgen, automaton, delegate(ILGenerator ilg) { ilg.Emit(OpCodes.Ldarg_1); }, true, false, false);

			CompilerHelper.CreateJumpTable(ilgen, automaton.Locations.Length, delegate(int locationIndex)
			{
				Location location = automaton.Locations[locationIndex];

				ilgen.Emit(OpCodes.Ldarg_3);

				CompilerHelper.CreateJumpTable(ilgen, location.Edges.Length, delegate(int edgeIndex)
				{
					Edge edge = location.Edges[edgeIndex];

					// Ldarg_S is needed from argument 4 on, because the short opcodes Ldarg_0 to
					// Ldarg_3 only cover the first four slots. Argument 4 is the target index.
					ilgen.Emit(OpCodes.Ldarg_S, (byte)4);

					CompilerHelper.CreateJumpTable(ilgen, edge.Destinations.Length, delegate(int targetIndex)
					{
						Destination destination = edge.Destinations[targetIndex];

						ilgen.Emit(OpCodes.Ldarg_S, (byte)5);

						// Subtracting MinAssignmentIndex makes the table zero-based. For example,
						// with Min -1 and Max 2 the table has 4 cases, and index -1 selects case
						// 0. Sub_Ovf throws OverflowException if the subtraction overflows.
						if (compiledState.MinAssignmentIndex != 0)
						{
							ilgen.Emit(OpCodes.Ldc_I4, compiledState.MinAssignmentIndex);
							ilgen.Emit(OpCodes.Sub_Ovf);
						}

						// The trailing string passed to each nested table spells out its path,
						// from Location through transition and target to assignmentIndex, under
						// the type's name.
						CompilerHelper.CreateJumpTable(ilgen, compiledState.MaxAssignmentIndex - compiledState.MinAssignmentIndex + 1, delegate(int assignmentIndex)
						{
							// Only this destination's assignments whose Index maps to the current
							// case are emitted. A destination with no assignment at some index
							// gets a case that does nothing except return, or store the location
							// if it is the last case.
							using (IEnumerator<Assignment> en = destination.Assignments.Where(a => a.Index - this.compiledState.MinAssignmentIndex == assignmentIndex).GetEnumerator())
							{
								while (en.MoveNext())
								{
									Assignment assgn = en.Current;

									// If we are doing a safe compilation we wrap each state assignment (but skip
									// local variables) with checks if we haven't assigned it before.
									if (compiledState.Configuration.TimeType != ExplorationTimeType.Symbolic || (assgn.Left.RootVariable.Type != ClockType.Instance && assgn.Left.RootVariable.Type != ContinuousType.Instance))
									{
										// Clock and continuous assignments are never safe under region or zone
										// semantics (we cannot equality compare them), but all other assignments
										// to atomic state variables are checked.
										if (compiledState.Configuration.GenerateSafeCode)
										{
											VariableReference varRef = assgn.Left as VariableReference;

											// The consistency check applies only to a plain
											// reference to a non-transient variable whose type is
											// atomic, or bounded over an atomic type. Under
											// Regions or Zones, clock and continuous variables are
											// excluded from it.
											if ((object)varRef != null && !varRef.Variable.IsTransient && (varRef.Variable.Type is AtomicType || varRef.Variable.Type is BoundedType boundedType && boundedType.BaseType is AtomicType) && ((compiledState.Configuration.TimeType != ExplorationTimeType.Regions && compiledState.Configuration.TimeType != ExplorationTimeType.Zones) || (varRef.Variable.Type != ClockType.Instance && varRef.Variable.Type != ContinuousType.Instance)))
											{
												int varIndex = compiledState.GetStateVariableIndex(automaton, varRef.Variable);
												Label lb = ilgen.DefineLabel();
												Label lb2 = ilgen.DefineLabel();

												// affectedVariables[varIndex] is true when an
												// earlier assignment that used the same array
												// already wrote this variable into the target state.
												ilgen.Emit(OpCodes.Ldarg_S, (byte)10);
												ilgen.Emit(OpCodes.Ldc_I4, varIndex);
												ilgen.Emit(OpCodes.Ldelem, typeof(bool));
												ilgen.Emit(OpCodes.Brfalse, lb);

												compiledState.CompileExpression(assgn.Left, new CompilationState(ilgen, automaton, location, delegate(ILGenerator ilg) { ilg.Emit(OpCodes.Ldarg_S, (byte)8); }, delegate(ILGenerator ilg) { ilg.Emit(OpCodes.Ldarg_S, (byte)9); }));
												CompileAssignment(ref assgn);
												// After the assignment is emitted, the target value
												// is loaded again. Beq jumps past the throw when the
												// old and new values are equal, so a repeated write
												// of the same value is accepted.
												compiledState.CompileExpression(assgn.Left, new CompilationState(ilgen, automaton, location, delegate(ILGenerator ilg) { ilg.Emit(OpCodes.Ldarg_S, (byte)8); }, delegate(ILGenerator ilg) { ilg.Emit(OpCodes.Ldarg_S, (byte)9); }));
												ilgen.Emit(OpCodes.Beq, lb2);
												// The ExplorationException carries the variable's
												// name in its message and a null location.
												ilgen.Emit(OpCodes.Ldstr, "Inconsistent assignments to state variable \"" + varRef.Variable.Name + "\".");
												ilgen.Emit(OpCodes.Ldnull);
												ilgen.Emit(OpCodes.Newobj, typeof(ExplorationException).GetConstructor(new Type[] { typeof(string), typeof(ILocation) }));
												ilgen.Emit(OpCodes.Throw);

												// First-write path: it marks the variable in
												// affectedVariables and then performs the
												// assignment, so a later write to it is checked
												// against this value.
												ilgen.MarkLabel(lb);

												ilgen.Emit(OpCodes.Ldarg_S, (byte)10);
												ilgen.Emit(OpCodes.Ldc_I4, varIndex);
												ilgen.Emit(OpCodes.Ldc_I4_1);
												ilgen.Emit(OpCodes.Stelem, typeof(bool));

												CompileAssignment(ref assgn);

												ilgen.MarkLabel(lb2);

												continue;
											}
										}

										CompileAssignment(ref assgn);
									}

									// The local function reads from the source state and
									// transients (arguments 1 and 2), writes into targetState and
									// targetTransients (arguments 8 and 9), and passes the Random
									// and zone arguments (6 and 7).
									void CompileAssignment(ref Assignment assgn)
									{
										compiledState.CompileAssignment(assgn.Left, assgn.Right, ilgen, automaton, location, delegate(ILGenerator ilg) { ilg.Emit(OpCodes.Ldarg_1); }, delegate(ILGenerator ilg) { ilg.Emit(OpCodes.Ldarg_2); }, delegate(ILGenerator ilg) { ilg.Emit(OpCodes.Ldarg_S, (byte)8); }, delegate(ILGenerator ilg) { ilg.Emit(OpCodes.Ldarg_S, (byte)9); }, delegate(ILGenerator ilg) { ilg.Emit(OpCodes.Ldarg_S, (byte)6); }, delegate(ILGenerator ilg) { ilg.Emit(OpCodes.Ldarg_S, (byte)7); });
									}
								}
							}

							// Only the case for the highest index stores the target location. For
							// example, with Min 0 and Max 2, case 2 runs its assignments and then
							// writes the destination's location index into targetState.
							if (assignmentIndex == compiledState.MaxAssignmentIndex - compiledState.MinAssignmentIndex)
							{
								ilgen.Emit(OpCodes.Ldarg_S, (byte)8);
								// The target location's position in Locations is stored through
								// GenerateStore, the same way SetInitialState writes the initial
								// location.
								ilgen.Emit(OpCodes.Ldc_I4, automaton.Locations.IndexOf(destination.TargetNode));
								// Although we do not know the variable at compile time, we know
								// that it must be a state variable - so we can use (null) as the
								// symbol instead of checking all state variables:
								compiledState.GenerateStore(null, ilgen, automaton);
							}

							ilgen.Emit(OpCodes.Ret);
						}, tb.Name + ".Jump:state.Location(" + locationIndex.ToString(CultureInfo.InvariantCulture) + ").transition(" + edgeIndex.ToString(CultureInfo.InvariantCulture) + ").target(" + targetIndex.ToString(CultureInfo.InvariantCulture) + ").assignmentIndex");
					}, tb.Name + ".Jump:state.Location(" + locationIndex.ToString(CultureInfo.InvariantCulture) + ").transition(" + edgeIndex.ToString(CultureInfo.InvariantCulture) + ").target");
				}, tb.Name + ".Jump:state.Location(" + locationIndex.ToString(CultureInfo.InvariantCulture) + ").transition");
			}, tb.Name + ".Jump:state.Location");
		}

		/// <summary>
		/// Gets the underlying <see cref="Automaton"/>.
		/// </summary>
		public Automaton Automaton
		{
			get
			{
				return automaton;
			}
		}

		/// <summary>
		/// Gets the type implementing the compiled automaton.
		/// </summary>
		public Type CompiledType
		{
			// Throws InvalidOperationException until Compile has completed.
			get
			{
				if (!isCompiled)
				{
					throw new InvalidOperationException();
				}

				return compiledType;
			}
		}

		/// <summary>
		/// Gets the constructor of the class implementing the compiled automaton.
		/// </summary>
		public ConstructorInfo Constructor
		{
			// Throws InvalidOperationException until Compile has completed. It returns the default
			// constructor defined during Compile.
			get
			{
				if (!isCompiled)
				{
					throw new InvalidOperationException();
				}

				return constructor;
			}
		}
	}
}
