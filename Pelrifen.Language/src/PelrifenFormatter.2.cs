/*
 * Walks a construct tree or a whole process symbol and writes it to an ITextStream as Pelrifen
 * source text. Each public Format call builds a FormatterState holding the stream, a UniqueNameSet
 * and the current indentation string. It registers naming rules for every symbol category, then
 * either dispatches one construct or reprints a process. Dispatch picks a Visit overload by
 * runtime type; each Visit writes keywords and recurses into its sub-behaviours, while expressions
 * format themselves against the current name set. Newlines never pad themselves: each visitor
 * writes state.Indentation after every line break, and nested processes and functions swap in
 * inner name scopes and restore the outer ones afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Language {
	/// <summary>
	/// Reprints a <see cref="Construct"/> tree as a nicely formatted Pelrifen process description source code file.
	/// </summary>
	public sealed class PelrifenFormatter
	{
		/// <summary>
		/// The constructor is private, so callers inside the assembly go through the shared
		/// Instance; everything that varies per call lives in a FormatterState.
		/// </summary>
		private PelrifenFormatter()
		{ }

		internal static readonly PelrifenFormatter Instance = new PelrifenFormatter();

		/// <summary>
		/// Produces a complete Pelrifen source code file that, when parsed, produces an equivalent <see cref="Construct"/> tree as <paramref name="element"/>.
		/// </summary>
		/// <param name="element">
		/// The <see cref="Construct"/> tree that is to be reprinted.
		/// </param>
		/// <param name="stream">
		/// The output stream the source code should be written to.
		/// </param>
		/// <param name="names">
		/// An optional name set that allows for control over collision-free output forms of identifier names.
		/// </param>
		public void Format(Construct element, ITextStream stream, UniqueNameSet? names = null)
		{
			// The default name set here passes null where the ProcessSymbol overload passes the
			// lexer's reserved words; both use "_" and an empty string as the remaining arguments.
			var state = new FormatterState {
				Stream = stream,
				Names = names ?? new UniqueNameSet(null, "_", ""),
			};

			// Categories must be registered before dispatching, because every visitor resolves
			// identifiers through GetName on these categories.
			AssertUniqueNames(state.Names);

			Dispatch(element, state);
		}

		/// <summary>
		/// Produces a complete Pelrifen source code file that, when parsed, produces an equivalent <see cref="Construct"/> tree as <paramref name="process"/>.
		/// </summary>
		/// <param name="process">
		/// The root <see cref="ProcessSymbol"/> tree that is to be reprinted.
		/// </param>
		/// <param name="stream">
		/// The output stream the source code should be written to.
		/// </param>
		/// <param name="names">
		/// An optional name set that allows for control over collision-free output forms of identifier names.
		/// </param>
		public void Format(ProcessSymbol process, ITextStream stream, UniqueNameSet? names = null)
		{
			var state = new FormatterState {
				Stream = stream,
				Names = names ?? new UniqueNameSet(new HashSet<string>(PelrifenLexer.ReservedWords.Concat(PelrifenLexer.ExtraPropertyReservedWords)), "_", ""),
			};

			AssertUniqueNames(state.Names);

			VisitProcess(process, state);
		}

		/// <summary>
		/// Registers, for each symbol category, a function that turns a symbol into a candidate
		/// identifier through CleanIdentifier, and pre-registers names that exist without a user
		/// declaration. Value, function, edge-label and process objects are cast to Symbol, and
		/// datatypes to Datatype, so an object of another type reaching one of these categories
		/// fails with an InvalidCastException when its name is produced.
		/// </summary>
		private void AssertUniqueNames(UniqueNameSet names)
		{
			names.AssertCategory(typeof(ValueSymbol), obj => CleanIdentifier(((Symbol)obj).Name, ((Symbol)obj).Location));
			names.AssertCategory(typeof(FunctionSymbol), obj => CleanIdentifier(((Symbol)obj).Name, ((Symbol)obj).Location));
			// Built-in function and distribution names are asserted in the function category
			// before any user function is named.
			foreach (var f in FunctionSymbol.BuiltInFunctions)
				names.AssertName(typeof(FunctionSymbol), f);
			foreach (var d in ProbabilityDistributionSymbol.BuiltInDistributions)
				names.AssertName(typeof(FunctionSymbol), d);

			names.AssertCategory(typeof(Datatype), obj => CleanIdentifier(((Datatype)obj).Name, ((Datatype)obj).Location));

			names.AssertCategory(typeof(PelrifenEdgeLabel), obj => CleanIdentifier(((Symbol)obj).Name, ((Symbol)obj).Location));
			// The silent and break labels are asserted with no output text given; the error action
			// is asserted with the explicit text "error".
			names.AssertName(typeof(PelrifenEdgeLabel), PelrifenEdgeLabel.Silent);
			names.AssertName(typeof(PelrifenEdgeLabel), ActionSymbol.BreakAction);
			names.AssertName(typeof(PelrifenEdgeLabel), ActionSymbol.ErrorAction, "error");

			names.AssertCategory(typeof(ProcessSymbol), obj => CleanIdentifier(((Symbol)obj).Name, ((Symbol)obj).Location));
		}

		/// <summary>
		/// Collects the name scope context required by <see cref="Format(Construct, ITextStream, UniqueNameSet)"/> and <see cref="Format(ProcessSymbol, ITextStream, UniqueNameSet)"/>.
		/// </summary>
		public sealed class FormatterState
		{
			/// <summary>
			/// The output stream the source code is written to.
			/// </summary>
			public ITextStream Stream = null!;

			/// <summary>
			/// The name set that allows for control over collision-free output forms of identifier names.
			/// </summary>
			public UniqueNameSet Names = null!;

			/// <summary>
			/// Increases the current line indentation, which is reset with every newline.
			/// </summary>
			public void Indent()
			{
				// Each level is three spaces; the string is only written when a visitor pads a new
				// line with it.
				Indentation += "   ";
			}

			/// <summary>
			/// Decreases the current line indentation, which is reset with every newline.
			/// </summary>
			public void Unindent()
			{
				// Removes one three-space level, so calls must pair with Indent: on an empty
				// string the Substring length is -3 and throws ArgumentOutOfRangeException.
				Indentation = Indentation.Substring(0, Indentation.Length - 3);
			}

			/// <summary>
			/// The current amount of indentation that has been padded to the current line.
			/// </summary>
			public string Indentation = string.Empty;
		}

		/// <summary>
		/// Routes a construct to the Visit overload for its runtime type; a construct type with no
		/// case here throws NotImplementedException, so a new construct needs both a case and a
		/// Visit overload.
		/// </summary>
		private void Dispatch(Construct element, FormatterState state)
		{
			switch (element)
			{
			case ActionCall op:
				Visit(op, state);
				break;
			case Alternative op:
				Visit(op, state);
				break;
			case AuxDo op:
				Visit(op, state);
				break;
			case Delay op:
				Visit(op, state);
				break;
			case ErrorProcess op:
				Visit(op, state);
				break;
			case Extend op:
				Visit(op, state);
				break;
			case Guard op:
				Visit(op, state);
				break;
			case Invariant op:
				Visit(op, state);
				break;
			case Loop op:
				Visit(op, state);
				break;
			case Parallel op:
				Visit(op, state);
				break;
			case ProbabilisticAlternative op:
				Visit(op, state);
				break;
			case ProcessCall op:
				Visit(op, state);
				break;
			case Rate op:
				Visit(op, state);
				break;
			case Relabeling op:
				Visit(op, state);
				break;
			case Restrict op:
				Visit(op, state);
				break;
			case Sequence op:
				Visit(op, state);
				break;
			case StaticInvariant op:
				Visit(op, state);
				break;
			case StaticWith op:
				Visit(op, state);
				break;
			case StopProcess op:
				Visit(op, state);
				break;
			case SyncVectorParallel op:
				Visit(op, state);
				break;
			case TerminatedProcess op:
				Visit(op, state);
				break;
			case Throw op:
				Visit(op, state);
				break;
			case TryCatch op:
				Visit(op, state);
				break;
			case Urgent op:
				Visit(op, state);
				break;
			case With op:
				Visit(op, state);
				break;
			default:
				throw new NotImplementedException();
			}
		}

		/// <summary>
		/// Expressions are printed whole by their own Format with the current name set, so
		/// variables resolve in the innermost scope that is active at this moment.
		/// </summary>
		private void Dispatch(Expression element, FormatterState state)
		{
			state.Stream.Write(element.Format(null, state.Names));
		}

		/// <summary>
		/// Writes declarations in a fixed order: header, options, actions, exceptions, constants,
		/// datatypes, variables, functions, properties, child processes, then the behaviour. A
		/// blank line follows the action and exception group, constants, datatypes, variables and
		/// properties, each only when non-empty; options and functions get none. A root process,
		/// with no enclosing process, gets no header or braces, so its declarations sit at the top
		/// level of the output.
		/// </summary>
		private void VisitProcess(ProcessSymbol process, FormatterState state)
		{
			// The flag starts false and turns true once a parameter has been written; a ", "
			// separator is written only while it is true, so two parameters print as "T a, U b".
			bool first;

			var oldNames = state.Names;
			// Every identifier category gets a nested scope for this process; the outer set is
			// kept in oldNames and put back at the end, so names chosen inside do not leak to
			// siblings.
			state.Names = state.Names.GetNestedScope(typeof(ValueSymbol), typeof(FunctionSymbol), typeof(Datatype), typeof(PelrifenEdgeLabel), typeof(ProcessSymbol));

			if (process.EnclosingProcess is not null)
			{
				state.Stream.Write("process").Write(' ');
				state.Stream.Write(state.Names.GetName(typeof(ProcessSymbol), process));
				state.Stream.Write('(');
				first = false;
				foreach (var p in process.Parameters)
				{
					if (first)
						state.Stream.Write(", ");
					else
						first = true;
					VisitType(p.Type, state);
					state.Stream.Write(' ').Write(state.Names.GetName(typeof(ValueSymbol), p.Variable));
				}
				state.Stream.WriteLine(")");
				// The opening brace goes on its own line at the outer indentation, then the level
				// rises and the first body line is padded.
				state.Stream.Write(state.Indentation).WriteLine("{");
				state.Indent();
				state.Stream.Write(state.Indentation);
			}

			// Each option is written through ToString and quoted with ExpressionLexer.WriteString,
			// as in "option \"...\";".
			foreach (var opt in process.Options)
			{
				state.Stream.Write("option").Write(' ');
				state.Stream.Write(ExpressionLexer.WriteString(opt.ToString()));
				state.Stream.WriteLine(";");
				state.Stream.Write(state.Indentation);
			}

			// Each action declaration is prefixed by a keyword for its sync mode, for example
			// "broadcast action a;"; any other mode throws NotImplementedException.
			foreach (var a in process.Actions)
			{
				switch (a.SyncMode)
				{
				case SyncMode.PelrifenImpatient:
					state.Stream.Write("impatient");
					break;
				case SyncMode.PelrifenPatient:
					state.Stream.Write("patient");
					break;
				case SyncMode.Binary:
					state.Stream.Write("binary");
					break;
				case SyncMode.Broadcast:
					state.Stream.Write("broadcast");
					break;
				default:
					throw new NotImplementedException();
				}
				state.Stream.Write(' ').Write("action").Write(' ');
				state.Stream.Write(state.Names.GetName(typeof(PelrifenEdgeLabel), a));
				state.Stream.WriteLine(";");
				state.Stream.Write(state.Indentation);
			}

			foreach (var e in process.Exceptions)
			{
				state.Stream.Write("exception").Write(' ');
				state.Stream.Write(state.Names.GetName(typeof(PelrifenEdgeLabel), e));
				state.Stream.WriteLine(";");
				state.Stream.Write(state.Indentation);
			}

			// Actions and exceptions share one trailing blank line, written only if at least one
			// of them exists.
			if (process.Actions.Length + process.Exceptions.Length > 0)
				state.Stream.WriteLine().Write(state.Indentation);

			foreach (var c in process.Constants)
			{
				state.Stream.Write("const").Write(' ');
				VisitType(c.Type, state);
				state.Stream.Write(' ').Write(state.Names.GetName(typeof(ValueSymbol), c));
				// A constant without a value prints as its type and name only.
				if (c.Value is not null)
				{
					state.Stream.Write(" = ");
					Dispatch(c.Value, state);
				}
				state.Stream.WriteLine(";");
				state.Stream.Write(state.Indentation);
			}

			if (process.Constants.Length > 0)
				state.Stream.WriteLine().Write(state.Indentation);

			foreach (var dt in process.Datatypes)
			{
				state.Stream.Write("datatype").Write(' ');
				state.Stream.Write(state.Names.GetName(typeof(Datatype), dt));
				state.Stream.Write(" = { ");
				// Members print as their type's ToString and their raw name, comma separated; an
				// empty member list yields "datatype T = {  };".
				for (var j = 0; j < dt.Members.Length; j++)
				{
					if (j != 0)
						state.Stream.Write(", ");
					var m = dt.Members[j];
					state.Stream.Write(m.Type.ToString()).Write(' ').Write(m.Name);
				}
				state.Stream.WriteLine(" };");
				state.Stream.Write(state.Indentation);
			}

			if (process.Datatypes.Length > 0)
				state.Stream.WriteLine().Write(state.Indentation);

			// Variables and InitialValues are parallel arrays indexed by i, so InitialValues needs
			// at least as many entries as Variables; a null entry leaves out the " = ..." part.
			for (var i = 0; i < process.Variables.Length; i++)
			{
				var v = process.Variables[i];
				if (v.IsTransient)
					state.Stream.Write("transient").Write(' ');
				VisitType(v.Type, state);
				state.Stream.Write(' ').Write(state.Names.GetName(typeof(ValueSymbol), v));
				if (process.InitialValues[i] is not null)
				{
					state.Stream.Write(" = ");
					Dispatch(process.InitialValues[i]!, state);
				}
				state.Stream.WriteLine(";");
				state.Stream.Write(state.Indentation);
			}

			if (process.Variables.Length > 0)
				state.Stream.WriteLine().Write(state.Indentation);

			// oldNames2 is the process scope. Each function gets a value scope nested in it, not
			// in the previous function's scope, so parameter names of one function do not affect
			// the next.
			var oldNames2 = state.Names;
			foreach (var f in process.Functions)
			{
				state.Names = oldNames2.GetNestedScope(typeof(ValueSymbol));
				state.Stream.Write("function").Write(' ');
				VisitType(f.Type, state);
				state.Stream.Write(' ').Write(state.Names.GetName(typeof(FunctionSymbol), f)).Write('(');
				first = false;
				foreach (var p in f.Parameters)
				{
					if (first)
						state.Stream.Write(", ");
					else
						first = true;
					VisitType(p.Type, state);
					state.Stream.Write(' ').Write(state.Names.GetName(typeof(ValueSymbol), p.Variable));
				}
				state.Stream.Write(") = ");
				Dispatch(f.Body, state);
				state.Stream.WriteLine(";");
				state.Stream.Write(state.Indentation);
			}

			// The process scope is restored before properties, so property expressions resolve
			// names as the process body sees them.
			state.Names = oldNames2;
			foreach (var p in process.Properties)
			{
				VisitProperty(p, state);
				state.Stream.WriteLine(";");
				state.Stream.Write(state.Indentation);
			}

			if (process.Properties.Length > 0)
				state.Stream.WriteLine().Write(state.Indentation);

			// Child processes are written recursively before the behaviour; each ends at its
			// closing brace, so two newlines and padding are added here.
			foreach (var p in process.ChildProcesses)
			{
				VisitProcess(p, state);
				state.Stream.WriteLine().WriteLine().Write(state.Indentation);
			}

			// The behaviour is always written last.
			Dispatch(process.Behaviour, state);

			// Closing a nested process writes a newline, drops one level and puts the brace at the
			// outer indentation with no newline after it; the caller supplies the line break.
			if (process.EnclosingProcess is not null)
			{
				state.Stream.WriteLine();
				state.Unindent();
				state.Stream.Write(state.Indentation).Write("}");
			}

			// Restores the name set that was active on entry, undoing the nested scope opened
			// above.
			state.Names = oldNames;
		}

		/// <summary>
		/// Writes a type recursively from its innermost part outward, so an option of an array of a
		/// datatype prints as the datatype name, then "[]", then "?".
		/// </summary>
		private void VisitType(ValueSymbolType type, FormatterState state)
		{
			switch (type)
			{
			// The bounds part is written only when at least one bound exists; a missing bound
			// leaves its side empty, so an upper bound of 10 alone gives "(..10)" after the base
			// type.
			case BoundedType t:
				VisitType(t.BaseType, state);
				if (t.LowerBound is not null || t.UpperBound is not null)
				{
					state.Stream.Write("(");
					if (t.LowerBound is not null)
						Dispatch(t.LowerBound, state);
					state.Stream.Write("..");
					if (t.UpperBound is not null)
						Dispatch(t.UpperBound, state);
					state.Stream.Write(")");
				}
				break;
			// Arrays print as "[]" with no size.
			case ArrayType t:
				VisitType(t.ElementType, state);
				state.Stream.Write("[");
				state.Stream.Write("]");
				break;
			case OptionType t:
				VisitType(t.ElementType, state);
				state.Stream.Write("?");
				break;
			case Datatype t:
				state.Stream.Write(state.Names.GetName(typeof(Datatype), t));
				break;
			default:
				state.Stream.Write(type.ToString());
				break;
			}
		}

		/// <summary>
		/// An empty assignment list prints as "{==}"; otherwise each assignment formats itself and
		/// the list reads "{= a, b =}".
		/// </summary>
		private void VisitAssignments(Assignment[] assgns, FormatterState state)
		{
			if (assgns.Length == 0)
				state.Stream.Write("{==}");
			else
			{
				state.Stream.Write("{= ");
				var first = false;
				foreach (var ass in assgns)
				{
					if (first)
						state.Stream.Write(", ");
					else
						first = true;
					state.Stream.Write(ass.Format(null, state.Names));
				}
				state.Stream.Write(" =}");
			}
		}

		/// <summary>
		/// Prints ":weight: " and the assignments; a branch that continues with something other
		/// than termination adds "; ", a line break and the behaviour one level deeper.
		/// </summary>
		private void VisitWeightedAlternative(WeightedAlternative element, FormatterState state)
		{
			state.Stream.Write(":");
			Dispatch(element.Weight, state);
			state.Stream.Write(": ");
			VisitAssignments(element.Assignments, state);
			if (!TerminatedProcess.Termination.Equals(element.Behaviour))
			{
				state.Stream.WriteLine("; ");
				state.Indent();
				state.Stream.Write(state.Indentation);
				Dispatch(element.Behaviour, state);
				state.Unindent();
			}
		}

		/// <summary>
		/// ActionCall formats itself; the callback supplies the scoped output name for each label.
		/// </summary>
		private void Visit(ActionCall element, FormatterState state)
		{
			state.Stream.Write(element.ToString(action => state.Names.GetName(typeof(PelrifenEdgeLabel), action)));
		}

		/// <summary>
		/// Each branch starts on its own line with ":: " at the current level; the level is raised
		/// only while the branch is written, so line breaks inside the branch are padded one level
		/// deeper than the marker.
		/// </summary>
		private void Visit(Alternative element, FormatterState state)
		{
			state.Stream.Write("alt").WriteLine(" {");
			foreach (var a in element.Alternatives)
			{
				state.Stream.Write(state.Indentation + ":: ");
				state.Indent();
				Dispatch(a, state);
				state.Unindent();
				state.Stream.WriteLine();
			}
			state.Stream.Write(state.Indentation + "}");
		}

		/// <summary>
		/// Prints two braced blocks, the behaviour and then the loop behaviour. Unlike most
		/// visitors it ends with a newline.
		/// </summary>
		private void Visit(AuxDo element, FormatterState state)
		{
			state.Stream.WriteLine("auxdo");
			state.Stream.WriteLine(state.Indentation + "{");
			state.Indent();
			state.Stream.Write(state.Indentation);
			Dispatch(element.Behaviour, state);
			state.Stream.WriteLine();
			state.Unindent();
			state.Stream.WriteLine(state.Indentation + "}");
			state.Stream.WriteLine(state.Indentation + "{");
			state.Indent();
			state.Stream.Write(state.Indentation);
			Dispatch(element.LoopBehaviour, state);
			state.Stream.WriteLine();
			state.Unindent();
			state.Stream.WriteLine(state.Indentation + "}");
		}

		/// <summary>
		/// A condition equal to BooleanValue.True is omitted, giving "delay(e) P" instead of
		/// "delay(e, c) P".
		/// </summary>
		private void Visit(Delay element, FormatterState state)
		{
			state.Stream.Write("delay").Write('(');
			Dispatch(element.Expression, state);
			if (!BooleanValue.True.Equals(element.Condition))
			{
				state.Stream.Write(", ");
				Dispatch(element.Condition, state);
			}
			state.Stream.Write(") ");
			Dispatch(element.Behaviour, state);
		}

		private void Visit(ErrorProcess element, FormatterState state)
		{
			state.Stream.Write("abort");
		}

		/// <summary>
		/// The labels are joined by "," with no space, unlike the other label lists.
		/// </summary>
		private void Visit(Extend element, FormatterState state)
		{
			state.Stream.Write("extend").Write(" { ");
			for (var i = 0; i < element.Actions.Length; i++)
			{
				if (i != 0)
					state.Stream.Write(",");
				state.Stream.Write(state.Names.GetName(typeof(PelrifenEdgeLabel), element.Actions[i]));
			}
			state.Stream.WriteLine(" }");
			state.Stream.WriteLine(state.Indentation + "{");
			state.Indent();
			state.Stream.Write(state.Indentation);
			Dispatch(element.Behaviour, state);
			state.Unindent();
			state.Stream.Write(state.Indentation + "}");
		}

		/// <summary>
		/// A guard whose condition equals BooleanValue.True writes only its behaviour, so
		/// "when(true)" never appears in the output.
		/// </summary>
		private void Visit(Guard element, FormatterState state)
		{
			if (!BooleanValue.True.Equals(element.Condition))
			{
				state.Stream.Write("when").Write('(');
				Dispatch(element.Condition, state);
				state.Stream.Write(") ");
			}
			Dispatch(element.Behaviour, state);
		}

		/// <summary>
		/// Same rule as Guard, with the keyword "constrain": a true condition prints nothing but
		/// the behaviour.
		/// </summary>
		private void Visit(Invariant element, FormatterState state)
		{
			if (!BooleanValue.True.Equals(element.Condition))
			{
				state.Stream.Write("constrain").Write('(');
				Dispatch(element.Condition, state);
				state.Stream.Write(") ");
			}
			Dispatch(element.Behaviour, state);
		}

		/// <summary>
		/// Same layout as Alternative, with the keyword "do".
		/// </summary>
		private void Visit(Loop element, FormatterState state)
		{
			state.Stream.Write("do").WriteLine(" {");
			foreach (var a in element.Alternatives)
			{
				state.Stream.Write(state.Indentation + ":: ");
				state.Indent();
				Dispatch(a, state);
				state.Unindent();
				state.Stream.WriteLine();
			}
			state.Stream.Write(state.Indentation + "}");
		}

		/// <summary>
		/// Parallels whose synchronization alphabet is the shared alphabet are flattened into one
		/// "par { :: ... }" list. If the top element does not meet that rule, it prints in binary
		/// form as "(P) |{a, b}| (Q)".
		/// </summary>
		private void Visit(Parallel element, FormatterState state)
		{
			var behaviours = new List<Construct>();
			// rest is the top element when it cannot be flattened, or null when behaviours now
			// holds every flattened branch.
			var rest = FlattenBinaryParallel(element, behaviours);
			if (rest is not null)
			{
				state.Stream.Write('(');
				Dispatch(rest.FirstBehaviour, state);
				state.Stream.Write(") |{");
				var first = false;
				foreach (var a in rest.SynchronizationAlphabet)
				{
					if (first)
						state.Stream.Write(", ");
					else
						first = true;
					state.Stream.Write(state.Names.GetName(typeof(PelrifenEdgeLabel), a));
				}
				state.Stream.Write("}| (");
				Dispatch(rest.SecondBehaviour, state);
				state.Stream.Write(')');
			}
			else
			{
				state.Stream.Write("par").WriteLine(" {");
				foreach (var b in behaviours)
				{
					state.Stream.Write(state.Indentation + ":: ");
					state.Indent();
					Dispatch(b, state);
					state.Unindent();
					state.Stream.WriteLine();
				}
				state.Stream.Write(state.Indentation + "}");
			}
		}

		/// <summary>
		/// Returns the element unchanged when its alphabet is not the shared one; otherwise it
		/// collects both sides into behaviours and returns null. For example, Par(Par(A, B), C)
		/// with shared alphabets throughout yields [A, B, C].
		/// </summary>
		private Parallel? FlattenBinaryParallel(Parallel element, ICollection<Construct> behaviours)
		{
			if (!element.SynchronizationAlphabetIsSharedAlphabet)
				return element;
			else
			{
				FlattenBehaviour(element.FirstBehaviour, behaviours);
				FlattenBehaviour(element.SecondBehaviour, behaviours);
				return null;
			}
		}

		/// <summary>
		/// A nested parallel that cannot be flattened is added whole as one branch. For example,
		/// Par(A, X), where X has its own alphabet, yields [A, X], and X later prints in the binary
		/// form.
		/// </summary>
		private void FlattenBehaviour(Construct element, ICollection<Construct> behaviours)
		{
			if (element is not Parallel p)
				behaviours.Add(element);
			else
			{
				var rest = FlattenBinaryParallel(p, behaviours);
				if (rest is not null)
					behaviours.Add(rest);
			}
		}

		/// <summary>
		/// With one weighted alternative that terminates, only the action and any assignments
		/// print; the action is skipped when it is silent and there are assignments.
		/// </summary>
		private void Visit(ProbabilisticAlternative element, FormatterState state)
		{
			// One alternative that continues is rewritten as a Sequence: the same action and
			// assignments ending in termination, then the original behaviour. It therefore prints
			// as "a {= ... =};" with the behaviour on the next line.
			if (element.WeightedAlternatives.Length == 1)
			{
				var a = element.WeightedAlternatives[0];
				if (a.Behaviour.Equals(TerminatedProcess.Termination))
				{
					if (a.Assignments.Length == 0)
						Dispatch(element.Action, state);
					else
					{
						if (element.Action.Action != PelrifenEdgeLabel.Silent)
						{
							Dispatch(element.Action, state);
							state.Stream.Write(' ');
						}
						VisitAssignments(a.Assignments, state);
					}
				}
				else
					Visit(new Sequence(new ProbabilisticAlternative(element.Action, new[] { new WeightedAlternative(a.Weight, a.Assignments, new TerminatedProcess(a.Location), a.Location) }, element.Location), a.Behaviour, element.Location), state);
			}
			else
			{
				// With several alternatives, the action, unless silent, precedes "palt {", and
				// each weighted alternative is written on its own line.
				if (element.Action.Action != PelrifenEdgeLabel.Silent)
				{
					Dispatch(element.Action, state);
					state.Stream.Write(' ');
				}
				state.Stream.Write("palt").WriteLine(" {");
				foreach (var a in element.WeightedAlternatives)
				{
					state.Stream.Write(state.Indentation);
					VisitWeightedAlternative(a, state);
					state.Stream.WriteLine();
				}
				state.Stream.Write(state.Indentation + "}");
			}
		}

		/// <summary>
		/// The callee's name comes from the process category, and the argument expressions follow
		/// comma separated.
		/// </summary>
		private void Visit(ProcessCall element, FormatterState state)
		{
			state.Stream.Write(state.Names.GetName(typeof(ProcessSymbol), element.Process));
			state.Stream.Write('(');
			for (var i = 0; i < element.Parameters.Length; i++)
			{
				if (i != 0)
					state.Stream.Write(", ");
				Dispatch(element.Parameters[i], state);
			}
			state.Stream.Write(")", state);
		}

		private void Visit(Rate element, FormatterState state)
		{
			state.Stream.Write("rate").Write('(');
			Dispatch(element.RateExpression, state);
			state.Stream.Write(") ");
			Dispatch(element.Behaviour, state);
		}

		/// <summary>
		/// OriginalLabels and NewLabels print as two lists in the same order, "relabel { a, b } by
		/// { c, d }", followed by the braced behaviour.
		/// </summary>
		private void Visit(Relabeling element, FormatterState state)
		{
			state.Stream.Write("relabel").Write(" { ");
			for (var i = 0; i < element.OriginalLabels.Length; i++)
			{
				if (i != 0)
					state.Stream.Write(", ");
				state.Stream.Write(state.Names.GetName(typeof(PelrifenEdgeLabel), element.OriginalLabels[i]));
			}
			state.Stream.Write(" } by { ");
			for (var i = 0; i < element.NewLabels.Length; i++)
			{
				if (i != 0)
					state.Stream.Write(", ");
				state.Stream.Write(state.Names.GetName(typeof(PelrifenEdgeLabel), element.NewLabels[i]));
			}
			state.Stream.WriteLine(" }");
			state.Stream.Write(state.Indentation + "{");
			state.Indent();
			state.Stream.Write(state.Indentation);
			Dispatch(element.Behaviour, state);
			state.Unindent();
			state.Stream.Write(state.Indentation + "}");
		}

		/// <summary>
		/// Labels and Roles are parallel arrays; each label is followed directly by the text
		/// SyncRoleToString gives for its role.
		/// </summary>
		private void Visit(Restrict element, FormatterState state)
		{
			state.Stream.Write("restrict").Write(" { ");
			for (var i = 0; i < element.Labels.Length; i++)
			{
				if (i != 0)
					state.Stream.Write(", ");
				state.Stream.Write(state.Names.GetName(typeof(PelrifenEdgeLabel), element.Labels[i]));
				// Roles needs an entry for every index of Labels.
				state.Stream.Write(ActionCall.SyncRoleToString(element.Roles[i]));
			}
			state.Stream.WriteLine(" }");
			state.Stream.Write(state.Indentation + "{");
			state.Indent();
			state.Stream.Write(state.Indentation);
			Dispatch(element.Behaviour, state);
			state.Unindent();
			state.Stream.Write(state.Indentation + "}");
		}

		/// <summary>
		/// Writes the first part, ";", a line break and padding, then the next part, so a chain of
		/// sequences prints as lines at the same indentation.
		/// </summary>
		private void Visit(Sequence element, FormatterState state)
		{
			Dispatch(element.First, state);
			state.Stream.WriteLine(";");
			state.Stream.Write(state.Indentation);
			Dispatch(element.Next, state);
		}

		/// <summary>
		/// Unlike Invariant, the keyword and a braced block are written even when the condition is
		/// true.
		/// </summary>
		private void Visit(StaticInvariant element, FormatterState state)
		{
			state.Stream.Write("constrain").Write('(');
			Dispatch(element.Condition, state);
			state.Stream.WriteLine(")");
			state.Stream.WriteLine(state.Indentation + "{");
			state.Indent();
			state.Stream.Write(state.Indentation);
			Dispatch(element.Behaviour, state);
			state.Unindent();
			state.Stream.WriteLine().Write(state.Indentation + "}");
		}

		/// <summary>
		/// Like StaticInvariant, the "with" header and braced block are always written, whatever
		/// the condition.
		/// </summary>
		private void Visit(StaticWith element, FormatterState state)
		{
			state.Stream.Write("with").Write('(');
			Dispatch(element.Condition, state);
			state.Stream.WriteLine(")");
			state.Stream.WriteLine(state.Indentation + "{");
			state.Indent();
			state.Stream.Write(state.Indentation);
			Dispatch(element.Behaviour, state);
			state.Unindent();
			state.Stream.WriteLine().Write(state.Indentation + "}");
		}

		private void Visit(StopProcess element, FormatterState state)
		{
			state.Stream.Write("stop");
		}

		/// <summary>
		/// The header lists each sync vector's result label with its role. Then each behaviour i
		/// gets a line ":l0, l1: P", where column j is vector j's label for behaviour i, or "-"
		/// when it is null, and a "-" gets no role text. Each vector's Labels and Roles therefore
		/// need one entry per behaviour.
		/// </summary>
		private void Visit(SyncVectorParallel element, FormatterState state)
		{
			state.Stream.Write("par").WriteLine(" {").Write(state.Indentation).Write(' ');
			for (var i = 0; i < element.SyncVectors.Length; i++)
			{
				if (i != 0)
					state.Stream.Write(", ");
				state.Stream.Write(state.Names.GetName(typeof(PelrifenEdgeLabel), element.SyncVectors[i].Result)).Write(ActionCall.SyncRoleToString(element.SyncVectors[i].ResultRole));
			}
			state.Stream.WriteLine(" } {");
			for (var i = 0; i < element.Behaviours.Length; i++)
			{
				state.Stream.Write(state.Indentation).Write(':');
				for (var j = 0; j < element.SyncVectors.Length; j++)
				{
					if (j != 0)
						state.Stream.Write(", ");
					state.Stream.Write(element.SyncVectors[j].Labels[i] is null ? "-" : state.Names.GetName(typeof(PelrifenEdgeLabel), element.SyncVectors[j].Labels[i]));
					state.Stream.Write(element.SyncVectors[j].Labels[i] is null ? string.Empty : ActionCall.SyncRoleToString(element.SyncVectors[j].Roles[i]));
				}
				state.Stream.Write(": ");
				state.Indent();
				Dispatch(element.Behaviours[i], state);
				state.Unindent();
				state.Stream.WriteLine();
			}
			state.Stream.Write(state.Indentation + "}");
		}

		/// <summary>
		/// Termination prints as the single character "✓".
		/// </summary>
		private void Visit(TerminatedProcess element, FormatterState state)
		{
			state.Stream.Write("✓");
		}

		/// <summary>
		/// Prints "throw(e)", with e the exception label's scoped name.
		/// </summary>
		private void Visit(Throw element, FormatterState state)
		{
			state.Stream.Write("throw").Write('(');
			state.Stream.Write(state.Names.GetName(typeof(PelrifenEdgeLabel), element.Exception));
			state.Stream.Write(')');
		}

		/// <summary>
		/// Writes the braced try block, then one braced catch block per caught exception;
		/// CaughtExceptions and CatchBlocks are parallel arrays paired by index.
		/// </summary>
		private void Visit(TryCatch element, FormatterState state)
		{
			state.Stream.WriteLine("try");
			state.Stream.WriteLine(state.Indentation + "{");
			state.Indent();
			state.Stream.Write(state.Indentation);
			Dispatch(element.Behaviour, state);
			state.Unindent();
			state.Stream.WriteLine().Write(state.Indentation + "}");
			for (var j = 0; j < element.CaughtExceptions.Length; j++)
			{
				state.Stream.WriteLine();
				state.Stream.Write(state.Indentation);
				state.Stream.Write("catch").Write(' ');
				state.Stream.Write(state.Names.GetName(typeof(PelrifenEdgeLabel), element.CaughtExceptions[j]));
				state.Stream.WriteLine();
				state.Stream.WriteLine(state.Indentation + "{ ");
				state.Indent();
				state.Stream.Write(state.Indentation);
				Dispatch(element.CatchBlocks[j], state);
				state.Unindent();
				state.Stream.WriteLine();
				state.Stream.Write(state.Indentation + "}");
			}
		}

		/// <summary>
		/// A condition equal to BooleanValue.False prints only the behaviour, True prints "urgent
		/// ", and any other condition c prints "urgent(c) ".
		/// </summary>
		private void Visit(Urgent element, FormatterState state)
		{
			if (!BooleanValue.False.Equals(element.Condition))
			{
				state.Stream.Write("urgent");
				if (!BooleanValue.True.Equals(element.Condition))
				{
					state.Stream.Write('(');
					Dispatch(element.Condition, state);
					state.Stream.Write(')');
				}
				state.Stream.Write(' ');
			}
			Dispatch(element.Behaviour, state);
		}

		/// <summary>
		/// Same rule as Guard, with the keyword "with": a true condition writes only the behaviour.
		/// </summary>
		private void Visit(With element, FormatterState state)
		{
			if (!BooleanValue.True.Equals(element.Condition))
			{
				state.Stream.Write("with").Write('(');
				Dispatch(element.Condition, state);
				state.Stream.Write(") ");
			}
			Dispatch(element.Behaviour, state);
		}

		/// <summary>
		/// The property name is written as a quoted string literal rather than as an identifier;
		/// the caller appends the ";".
		/// </summary>
		private void VisitProperty(Property element, FormatterState state)
		{
			state.Stream.Write("property").Write(' ');
			state.Stream.Write(ExpressionLexer.WriteString(element.Name));
			state.Stream.Write(" = ");
			Dispatch(element.Expression, state);
		}

		/// <summary>
		/// Throws ErrorException at loc when the text is not an identifier. It replaces each "!"
		/// with "_snd" and each "?" with "_rcv", then turns any character the Pelrifen lexer
		/// rejects into '_', so "ch!" becomes "ch_snd".
		/// </summary>
		private static string CleanIdentifier(string identifier, ILocation loc)
		{
			if (!SerializationHelpers.IsIdentifier(identifier))
				throw new ErrorException(string.Empty, "Invalid identifier.", loc);
			identifier = identifier.Replace("!", "_snd").Replace("?", "_rcv");
			var cs = identifier.ToCharArray();
			// The first character is checked with the stricter identifier-start test and every
			// later one with the general identifier test.
			if (!PelrifenLexer.IsIdentifierStartChar(cs[0]))
				cs[0] = '_';
			for (var i = 1; i < cs.Length; i++)
				if (!PelrifenLexer.IsIdentifierChar(cs[i]))
					cs[i] = '_';
			return new string(cs);
		}
	}
}
