/*
 * Turns a Pelrifen model into Pelrifen source text on an ITextStream. The model is either a single
 * behaviour construct or a whole process with its declarations. Both public Format methods build a
 * FormatterState holding the stream, a UniqueNameSet and the current indentation. They register
 * naming rules for every symbol category, then hand over to the visitors. Dispatch picks a Visit
 * overload by the construct's runtime type, and each overload writes keywords and recurses into
 * nested behaviours. Expressions format themselves against the same name set, so references match
 * declarations. Most visitors start just after the current line's indentation and end without a
 * newline, leaving separators and the next indentation to their caller.
 */
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using Pelrifen.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelrifen.Language
{
   /// <summary>
   /// Provides a formatter for Pelrifen behaviours and processes, which
   /// produces output in the Pelrifen textual syntax.
   /// </summary>
   public sealed class PelrifenFormatter
   {
      /// <summary>
      /// The formatter has no instance fields, so this single instance can be shared. All per-call
      /// data lives in the FormatterState built by each Format call.
      /// </summary>
      internal static readonly PelrifenFormatter Instance = new PelrifenFormatter();
      private PelrifenFormatter()
      {
      }

      /// <summary>
      /// Serializes a Pelrifen model element to a <see cref="ITextStream"/>,
      /// using the specified scoping rules for symbol disambiguation.
      /// </summary>
      /// <param name="element">The model element.</param>
      /// <param name="stream">The <see cref="ITextStream"/>.</param>
      /// <param name="names">Optional scoping rules for symbols in
      /// the serialized <see cref="Construct"/> object.</param>
      public void Format(Construct element, ITextStream stream, UniqueNameSet? names = null)
      {
         // When no name set is supplied, the default one gets null where the process overload
         // passes the lexer's reserved words.
         FormatterState state = new FormatterState()
         {
            Stream = stream,
            Names = names ?? new UniqueNameSet(null, "_", ""),
         };

         // Category rules must be registered before any visitor runs, because every visitor asks
         // the name set for names by category.
         AssertUniqueNames(state.Names);
         Dispatch(element, state);
      }

      /// <summary>
      /// Serializes a Pelrifen process symbol to a <see cref="ITextStream"/>,
      /// using the specified scoping rules for symbol disambiguation.
      /// </summary>
      /// <param name="process">The process symbol.</param>
      /// <param name="stream">The <see cref="ITextStream"/>.</param>
      /// <param name="names">Optional scoping rules for symbols in
      /// the serialized <see cref="ProcessSymbol"/> object.</param>
      public void Format(ProcessSymbol process, ITextStream stream, UniqueNameSet? names = null)
      {
         // The default name set is seeded with the lexer's reserved words and the extra property
         // reserved words.
         FormatterState state = new FormatterState()
         {
            Stream = stream,
            Names = names ?? new UniqueNameSet(new HashSet<string>([.. PelrifenLexer.ReservedWords, .. PelrifenLexer.ExtraPropertyReservedWords]), "_", ""),
         };

         // The naming rules are registered on the supplied set as well, not only on the default
         // one.
         AssertUniqueNames(state.Names);
         // A process with no enclosing process is written without a header or braces, so its
         // declarations and behaviour appear at top level.
         this.VisitProcess(process, state);
      }

      #region Determining state

      /// <summary>
      /// For each symbol category, sets how a symbol's raw name becomes an identifier, through
      /// CleanIdentifier. It also reserves names up front for built-ins and special labels.
      /// Built-in functions and probability distributions share the FunctionSymbol category with
      /// user functions, so user functions are named around them.
      /// </summary>
      private static void AssertUniqueNames(UniqueNameSet names)
      {
         names.AssertCategory(typeof(ValueSymbol), obj => CleanIdentifier(((Symbol)obj).Name, ((Symbol)obj).Location));
         names.AssertCategory(typeof(FunctionSymbol), obj => CleanIdentifier(((Symbol)obj).Name, ((Symbol)obj).Location));
         foreach (FunctionSymbol function in FunctionSymbol.BuiltInFunctions)
         {
            names.AssertName(typeof(FunctionSymbol), function);
         }
         foreach (ProbabilityDistributionSymbol distr in ProbabilityDistributionSymbol.BuiltInDistributions)
         {
            names.AssertName(typeof(FunctionSymbol), distr);
         }
         // Datatype is cast to Datatype rather than Symbol, because its Name and Location are read
         // from Datatype itself.
         names.AssertCategory(typeof(Datatype), obj => CleanIdentifier(((Datatype)obj).Name, ((Datatype)obj).Location));
         // Edge labels and exceptions both resolve in this category, so an action and an exception
         // can never get the same printed name.
         names.AssertCategory(typeof(PelrifenEdgeLabel), obj => CleanIdentifier(((Symbol)obj).Name, ((Symbol)obj).Location));
         names.AssertName(typeof(PelrifenEdgeLabel), PelrifenEdgeLabel.Silent);
         names.AssertName(typeof(PelrifenEdgeLabel), ActionSymbol.BreakAction);
         // The error action is pinned to the explicit name "error"; the silent label and the break
         // action get default names.
         names.AssertName(typeof(PelrifenEdgeLabel), ActionSymbol.ErrorAction, "error");
         names.AssertCategory(typeof(ProcessSymbol), obj => CleanIdentifier(((Symbol)obj).Name, ((Symbol)obj).Location));
      }

      #endregion

      #region Dispatching

      /// <summary>
      /// Routes a behaviour construct to its Visit overload by runtime type. A construct type not
      /// listed here throws NotImplementedException, so a new construct kind needs a case here and
      /// a Visit method.
      /// </summary>
      private void Dispatch(Construct element, FormatterState state)
      {
         switch (element)
         {
            case ActionCall c: Visit(c, state); break;
            case Alternative c: Visit(c, state); break;
            case AuxDo c: Visit(c, state); break;
            case Delay c: Visit(c, state); break;
            case ErrorProcess c: Visit(c, state); break;
            case Extend c: Visit(c, state); break;
            case Guard c: Visit(c, state); break;
            case Invariant c: Visit(c, state); break;
            case Loop c: Visit(c, state); break;
            case NamedBehaviour c: Visit(c, state); break;
            case Parallel c: Visit(c, state); break;
            case ProbabilisticAlternative c: Visit(c, state); break;
            case ProcessCall c: Visit(c, state); break;
            case Rate c: Visit(c, state); break;
            case Relabeling c: Visit(c, state); break;
            case Restrict c: Visit(c, state); break;
            case Sequence c: Visit(c, state); break;
            case StaticInvariant c: Visit(c, state); break;
            case StaticWith c: Visit(c, state); break;
            case StopProcess c: Visit(c, state); break;
            case SyncVectorParallel c: Visit(c, state); break;
            case TerminatedProcess c: Visit(c, state); break;
            case Throw c: Visit(c, state); break;
            case TryCatch c: Visit(c, state); break;
            case Urgent c: Visit(c, state); break;
            case With c: Visit(c, state); break;
            default:
               throw new NotImplementedException();
         }
      }

      /// <summary>
      /// Expressions render themselves. Passing the shared name set makes variable and function
      /// references print with the same names as their declarations.
      /// </summary>
      private static void Dispatch(Expression element, FormatterState state)
      {
         state.Stream.Write(element.Format(null, state.Names));
      }

      #endregion

      #region Visitors

      private void VisitProcess(ProcessSymbol process, FormatterState state)
      {
         // Opens a nested scope for all five categories, so names chosen inside this process can't
         // affect the parent or its siblings. The saved set is restored at the very end, which
         // keeps the nesting balanced across the recursive calls made for child processes.
         UniqueNameSet savedState = state.Names;
         state.Names = state.Names.GetNestedScope(typeof(ValueSymbol), typeof(FunctionSymbol), typeof(Datatype), typeof(PelrifenEdgeLabel), typeof(ProcessSymbol));

         // Write head of child process.
         if (process.EnclosingProcess is not null)
         {
            // Only child processes get a header. Each parameter prints as its type followed by its
            // name in the ValueSymbol category, separated by commas.
            state.Stream.Write("process").Write(' ');
            state.Stream.Write(state.Names.GetName(typeof(ProcessSymbol), process));
            state.Stream.Write('(');
            bool started = false;
            foreach (var param in process.Parameters)
            {
               if (started)
               {
                  state.Stream.Write(", ");
               }
               else
               {
                  started = true;
               }
               VisitType(param.Type, state);
               state.Stream.Write(' ').Write(state.Names.GetName(typeof(ValueSymbol), param.Variable));
            }
            state.Stream.WriteLine(")");
            // The opening brace goes on its own line at the enclosing indentation, and the body is
            // then indented one level.
            state.Stream.Write(state.Indentation).WriteLine("{");

            state.Indent();
            // Writing the indentation here primes the next line. Every declaration below ends with
            // a newline plus indentation for the same reason, so each item can start writing
            // straight away.
            state.Stream.Write(state.Indentation);
         }

         // Write model options.
         foreach (PelrifenOption option in process.Options)
         {
            // Options print as quoted string literals built from each option's ToString.
            state.Stream.Write("option").Write(' ').Write(ExpressionLexer.WriteString(option.ToString()));
            state.Stream.WriteLine(";");
            state.Stream.Write(state.Indentation);
         }

         // Write actions.
         foreach (PelrifenEdgeLabel label in process.Actions)
         {
            // The synchronisation mode becomes the keyword prefix of the action declaration. A
            // mode with no keyword here throws NotImplementedException.
            switch (label.SyncMode)
            {
               case SyncMode.PelrifenImpatient: state.Stream.Write("impatient"); break;
               case SyncMode.PelrifenPatient: state.Stream.Write("patient"); break;
               case SyncMode.Binary: state.Stream.Write("binary"); break;
               case SyncMode.Broadcast: state.Stream.Write("broadcast"); break;
               default:
                  throw new NotImplementedException();
            }

            state.Stream.Write(' ').Write("action").Write(' ');
            state.Stream.Write(state.Names.GetName(typeof(PelrifenEdgeLabel), label));
            state.Stream.WriteLine(";");
            state.Stream.Write(state.Indentation);
         }
         foreach (ExceptionSymbol excp in process.Exceptions)
         {
            state.Stream.Write("exception").Write(' ');
            // Exceptions are named in the edge-label category, so they share one namespace with
            // actions.
            state.Stream.Write(state.Names.GetName(typeof(PelrifenEdgeLabel), excp));
            state.Stream.WriteLine(";");
            state.Stream.Write(state.Indentation);
         }
         // A single blank line follows actions and exceptions together, and only if there is at
         // least one. For example, two actions and no exceptions give 2 + 0 > 0, so a blank line
         // is written.
         if (process.Actions.Length + process.Exceptions.Length > 0)
         {
            state.Stream.WriteLine().Write(state.Indentation);
         }

         // Write constants.
         foreach (ConstantSymbol constant in process.Constants)
         {
            state.Stream.Write("const").Write(' ');
            VisitType(constant.Type, state);
            state.Stream.Write(' ').Write(state.Names.GetName(typeof(ValueSymbol), constant));
            // A constant without a value is written as a bare declaration, for example "const int
            // N;".
            if (constant.Value is not null)
            {
               state.Stream.Write(" = ");
               Dispatch(constant.Value, state);
            }
            state.Stream.WriteLine(";");
            state.Stream.Write(state.Indentation);
         }
         if (process.Constants.Length > 0)
         {
            state.Stream.WriteLine().Write(state.Indentation);
         }

         // Write datatypes.
         foreach (Datatype datatype in process.Datatypes)
         {
            state.Stream.Write("datatype").Write(' ');
            state.Stream.Write(state.Names.GetName(typeof(Datatype), datatype));
            state.Stream.Write(" = { ");
            // Members print as "type name" separated by commas, for example "datatype T = { int x,
            // bool y };". Member names are written as stored and do not go through the name set.
            for (int i = 0; i < datatype.Members.Length; i++)
            {
               if (i != 0)
               {
                  state.Stream.Write(", ");
               }

               NamedMember member = datatype.Members[i];
               VisitType(member.Type, state);
               state.Stream.Write(' ').Write(member.Name);
            }
            state.Stream.WriteLine(" };");
            state.Stream.Write(state.Indentation);
         }
         if (process.Datatypes.Length > 0)
         {
            state.Stream.WriteLine().Write(state.Indentation);
         }

         // Write variables.
         for (int i = 0; i < process.Variables.Length; i++)
         {
            VariableSymbol variable = process.Variables[i];
            if (variable.IsTransient)
            {
               state.Stream.Write("transient").Write(' ');
            }
            VisitType(variable.Type, state);
            state.Stream.Write(' ').Write(state.Names.GetName(typeof(ValueSymbol), variable));
            // InitialValues is read by the same index as Variables, so it needs at least one entry
            // per variable. A null entry means the variable has no initialiser.
            if (process.InitialValues[i] is not null)
            {
               state.Stream.Write(" = ");
               Dispatch(process.InitialValues[i], state);
            }
            state.Stream.WriteLine(";");
            state.Stream.Write(state.Indentation);
         }
         if (process.Variables.Length > 0)
         {
            state.Stream.WriteLine().Write(state.Indentation);
         }

         // Write functions.
         var funcSavedState = state.Names;
         // Each function gets a fresh ValueSymbol scope derived from the process scope. Parameter
         // names chosen for one function therefore can't influence another function's parameters.
         // The function's own name is still resolved in the process-level FunctionSymbol category.
         foreach (UserDefinedFunctionSymbol function in process.Functions)
         {
            state.Names = funcSavedState.GetNestedScope(typeof(ValueSymbol));
            state.Stream.Write("function").Write(' ');
            VisitType(function.Type, state);
            state.Stream.Write(' ').Write(state.Names.GetName(typeof(FunctionSymbol), function)).Write('(');
            bool started = false;
            foreach (NamedParameter param in function.Parameters)
            {
               if (started)
               {
                  state.Stream.Write(", ");
               }
               else
               {
                  started = true;
               }
               VisitType(param.Type, state);
               state.Stream.Write(' ').Write(state.Names.GetName(typeof(ValueSymbol), param.Variable));
            }
            state.Stream.Write(") = ");
            Dispatch(function.Body, state);
            state.Stream.WriteLine(";");
            state.Stream.Write(state.Indentation);
         }
         // Restores the process scope after the last function. Unlike the other sections, no blank
         // line follows the functions.
         state.Names = funcSavedState;

         // Write properties.
         foreach (Property property in process.Properties)
         {
            // Each property is terminated with ";" here, because VisitProperty itself writes no
            // terminator.
            VisitProperty(property, state);
            state.Stream.WriteLine(";");
            state.Stream.Write(state.Indentation);
         }
         if (process.Properties.Length > 0)
         {
            state.Stream.WriteLine().Write(state.Indentation);
         }

         // Write child processes.
         foreach (ProcessSymbol child in process.ChildProcesses)
         {
            // Child processes recurse with the same state and open their own nested scopes. The
            // indentation already on the stream serves as the child header's line start, and two
            // newlines separate consecutive children and the behaviour.
            this.VisitProcess(child, state);
            state.Stream.WriteLine().WriteLine().Write(state.Indentation);
         }

         // Write behaviour.
         this.Dispatch(process.Behaviour, state);

         // Write tail of child process.
         if (process.EnclosingProcess is not null)
         {
            // Unindents before writing the closing brace, so it lines up with the child's header.
            state.Stream.WriteLine();
            state.Unindent();
            state.Stream.Write(state.Indentation).Write("}");
         }

         // Restore state.
         state.Names = savedState;
      }

      /// <summary>
      /// Writes a type recursively. A bounded type appends its range, with either bound optional:
      /// bounds 0 and 10 give "int(0..10)", and only an upper bound of 10 gives "int(..10)". An
      /// array appends "[]", an option type appends "?", and a datatype prints its registered name.
      /// Any other type prints through ToString.
      /// </summary>
      private void VisitType(ValueSymbolType type, FormatterState state)
      {
         switch (type)
         {
            case BoundedType c:
               VisitType(c.BaseType, state);

               if (c.LowerBound is not null || c.UpperBound is not null)
               {
                  state.Stream.Write("(");
                  if (c.LowerBound is not null)
                  {
                     Dispatch(c.LowerBound, state);
                  }
                  state.Stream.Write("..");
                  if (c.UpperBound is not null)
                  {
                     Dispatch(c.UpperBound, state);
                  }
                  state.Stream.Write(")");
               }
               break;
            case ArrayType c:
               VisitType(c.ElementType, state);
               state.Stream.Write("[");
               
               state.Stream.Write("]");
               break;
            case OptionType c:
               VisitType(c.ElementType, state);
               state.Stream.Write("?");
               break;
            case Datatype c:
               state.Stream.Write(state.Names.GetName(typeof(Datatype), c));
               break;
            default:
               state.Stream.Write(type.ToString());
               break;
         }
      }

      /// <summary>
      /// An empty list prints as "{==}". Otherwise the assignments, each formatted by itself, are
      /// joined with ", " between "{= " and " =}".
      /// </summary>
      private static void VisitAssignments(Assignment[] assgns, FormatterState state)
      {
         if (assgns.Length == 0)
         {
            state.Stream.Write("{==}");
         }
         else
         {
            state.Stream.Write("{= ");
            bool started = false;
            foreach (Assignment asgn in assgns)
            {
               if (started)
               {
                  state.Stream.Write(", ");
               }
               else
               {
                  started = true;
               }
               state.Stream.Write(asgn.Format(null, state.Names));
            }
            state.Stream.Write(" =}");
         }
      }

      /// <summary>
      /// Writes ":weight: " followed by the assignment block. A continuation behaviour that is not
      /// plain termination follows after "; " and a newline, indented one level deeper and restored
      /// afterwards.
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

            this.Dispatch(element.Behaviour, state);

            state.Unindent();
         }
      }


      /// <summary>
      /// The action call formats itself, and only the label names come from the edge-label
      /// category.
      /// </summary>
      private static void Visit(ActionCall element, FormatterState state)
      {
         state.Stream.Write(element.ToString(action => state.Names.GetName(typeof(PelrifenEdgeLabel), action)));
      }

      /// <summary>
      /// Each branch starts on its own line with "::". The indentation is raised while the branch
      /// is written, so any multi-line content sits deeper than the "::" marker. The closing brace
      /// returns to the original indentation.
      /// </summary>
      private void Visit(Alternative element, FormatterState state)
      {
         state.Stream.Write("alt").WriteLine(" {");

         foreach (Construct alt in element.Alternatives)
         {
            state.Stream.Write(state.Indentation + ":: ");

            state.Indent();
            this.Dispatch(alt, state);
            state.Unindent();

            state.Stream.WriteLine();
         }

         state.Stream.Write(state.Indentation + "}");
      }

      /// <summary>
      /// Writes two braced blocks after "auxdo": the first holds Behaviour and the second holds
      /// LoopBehaviour, each indented one level.
      /// </summary>
      private void Visit(AuxDo element, FormatterState state)
      {
         state.Stream.WriteLine("auxdo");
         state.Stream.WriteLine(state.Indentation + "{");
         
         state.Indent();
         state.Stream.Write(state.Indentation);
         this.Dispatch(element.Behaviour, state);
         state.Stream.WriteLine();
         state.Unindent();

         state.Stream.WriteLine(state.Indentation + "}");
         state.Stream.WriteLine(state.Indentation + "{");
         state.Indent();
         
         state.Stream.Write(state.Indentation);
         this.Dispatch(element.LoopBehaviour, state);
         state.Stream.WriteLine();
         state.Unindent();

         state.Stream.WriteLine(state.Indentation + "}");
      }


      /// <summary>
      /// The condition argument is omitted when it equals the literal true, so "delay(d) P" stands
      /// for an unconditional delay.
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

         this.Dispatch(element.Behaviour, state);
      }

      private static void Visit(ErrorProcess _, FormatterState state)
      {
         state.Stream.Write("abort");
      }

      private void Visit(Extend element, FormatterState state)
      {
         // The action names inside the braces are joined by "," with no space.
         state.Stream.Write("extend").Write(" { ");
         for (int i = 0; i < element.Actions.Length; i++)
         {
            if (i != 0)
            {
               state.Stream.Write(",");
            }
            state.Stream.Write(state.Names.GetName(typeof(PelrifenEdgeLabel), element.Actions[i]));
         }
         state.Stream.WriteLine(" }");
         
         state.Stream.WriteLine(state.Indentation + "{");
         state.Indent();
         
         state.Stream.Write(state.Indentation);
         this.Dispatch(element.Behaviour, state);
         
         state.Unindent();
         state.Stream.Write(state.Indentation + "}");
      }

      private void Visit(Guard element, FormatterState state)
      {
         // A guard whose condition is the literal true prints nothing, leaving only the behaviour.
         if (!BooleanValue.True.Equals(element.Condition))
         {
            state.Stream.Write("when").Write('(');
            Dispatch(element.Condition, state);
            state.Stream.Write(") ");
         }

         this.Dispatch(element.Behaviour, state);
      }

      private void Visit(Invariant element, FormatterState state)
      {
         // An invariant whose condition is the literal true is left out, and only the behaviour is
         // written.
         if (!BooleanValue.True.Equals(element.Condition))
         {
            state.Stream.Write("constrain").Write('(');
            Dispatch(element.Condition, state);
            state.Stream.Write(") ");
         }
         
         this.Dispatch(element.Behaviour, state);
      }

      /// <summary>
      /// Has the same layout as Alternative, but uses the "do" keyword.
      /// </summary>
      private void Visit(Loop element, FormatterState state)
      {
         state.Stream.Write("do").WriteLine(" {");
         foreach (Construct alt in element.Alternatives)
         {
            state.Stream.Write(state.Indentation + ":: ");

            state.Indent();
            this.Dispatch(alt, state);
            state.Unindent();

            state.Stream.WriteLine();
         }

         state.Stream.Write(state.Indentation + "}");
      }

      private void Visit(NamedBehaviour element, FormatterState state)
      {
         // The name goes through Json.EscapeString before the ": " separator and the labelled
         // behaviour.
         state.Stream.Write(Json.EscapeString(element.Name, true)).Write(": ");
         this.Dispatch(element.Behaviour, state);
      }


      /// <summary>
      /// Chooses between two forms. If the top node keeps an explicit synchronisation alphabet, it
      /// prints in binary form "(A) |{a, b}| (B)". Otherwise, every operand reachable through
      /// nested Parallel nodes that use the shared alphabet is gathered into one flat "par" block
      /// with one "::" branch each.
      /// </summary>
      private void Visit(Parallel element, FormatterState state)
      {

         List<Construct> behaviours = new List<Construct>();
         Parallel? seqElement = this.FlattenBinaryParallel(element, behaviours);

         if (seqElement is not null)
         {
            state.Stream.Write('(');
            this.Dispatch(seqElement.FirstBehaviour, state);
            state.Stream.Write(") |{");
            bool started = false;
            foreach (PelrifenEdgeLabel action in seqElement.SynchronizationAlphabet)
            {
               if (started)
               {
                  state.Stream.Write(", ");
               }
               else
               {
                  started = true;
               }
               state.Stream.Write(state.Names.GetName(typeof(PelrifenEdgeLabel), action));
            }
            state.Stream.Write("}| (");
            this.Dispatch(seqElement.SecondBehaviour, state);
            state.Stream.Write(')');
         }
         else
         {
            state.Stream.Write("par").WriteLine(" {");
            foreach (Construct child in behaviours)
            {
               state.Stream.Write(state.Indentation + ":: ");

               state.Indent();
               this.Dispatch(child, state);
               state.Unindent();

               state.Stream.WriteLine();
            }
            state.Stream.Write(state.Indentation + "}");
         }
      }

      /// <summary>
      /// Returns the element itself to signal the binary form, leaving the list untouched.
      /// Otherwise it appends the operands and returns null.
      /// </summary>
      private Parallel? FlattenBinaryParallel(Parallel element, ICollection<Construct> behaviours)
      {
         if (!element.SynchronizationAlphabetIsSharedAlphabet)
         {
            return element;
         }

         FlattenBehaviour(element.FirstBehaviour, behaviours);
         FlattenBehaviour(element.SecondBehaviour, behaviours);
         return null;
      }

      /// <summary>
      /// A nested Parallel that uses the shared alphabet is unfolded in place. One with an explicit
      /// alphabet stays a single operand and later prints in binary form inside its branch. For
      /// example, P ∥ (Q ∥ R) with shared alphabets at both levels gives the list [P, Q, R].
      /// </summary>
      private void FlattenBehaviour(Construct element, ICollection<Construct> behaviours)
      {
         if (element is Parallel nested)
         {
            Parallel? unflattenedNested = this.FlattenBinaryParallel(nested, behaviours);
            if (unflattenedNested is not null)
            {
               behaviours.Add(unflattenedNested);
            }
         }
         else
         {
            behaviours.Add(element);
         }
      }

      /// <summary>
      /// A probabilistic choice with exactly one alternative is written without "palt", and its
      /// weight does not appear in the output.
      /// </summary>
      private void Visit(ProbabilisticAlternative element, FormatterState state)
      {
         if (element.WeightedAlternatives.Length == 1)
         {
            var alt = element.WeightedAlternatives[0];

            // With no continuation behaviour, only the action is printed, or "action {= ... =}".
            // The silent action is dropped before a non-empty assignment block, which leaves just
            // "{= ... =}".
            if (alt.Behaviour.Equals(TerminatedProcess.Termination)) // Simple `action {= =}` or `{= =}` case
            {
               if (alt.Assignments.Length == 0)
               {
                  this.Dispatch(element.Action, state);
               }
               else
               {
                  if (element.Action.Action != PelrifenEdgeLabel.Silent)
                  {
                     this.Dispatch(element.Action, state);
                     state.Stream.Write(' ');
                  }
                  VisitAssignments(alt.Assignments, state);
               }
            }
            else
            {
               // A lone alternative with a continuation is rewritten as a Sequence. The first part
               // is the same action and assignments ending in termination, and the second part is
               // the continuation. The result prints as "a {= ... =};" followed by the
               // continuation on the next line.
               var ts = new WeightedAlternative(alt.Weight, alt.Assignments, new TerminatedProcess(alt.Location), alt.Location);
               this.Visit(new Sequence(
                  new ProbabilisticAlternative(element.Action, new[] { ts }, element.Location),
                  alt.Behaviour, element.Location), state);
            }

            return;
         }


         // With several alternatives, the action prefix is written unless it is silent. Then "palt
         // {" is written, with one ":weight: ..." line per alternative.
         if (element.Action.Action != PelrifenEdgeLabel.Silent)
         {
            this.Dispatch(element.Action, state);
            state.Stream.Write(' ');
         }
         state.Stream.Write("palt").WriteLine(" {");

         foreach (WeightedAlternative alt in element.WeightedAlternatives)
         {
            state.Stream.Write(state.Indentation);
            VisitWeightedAlternative(alt, state);
            state.Stream.WriteLine();
         }

         state.Stream.Write(state.Indentation + "}");
      }

      private static void Visit(ProcessCall element, FormatterState state)
      {
         // The process name comes from the ProcessSymbol category, and the arguments are
         // comma-separated expressions.
         state.Stream.Write(state.Names.GetName(typeof(ProcessSymbol), element.Process));
         state.Stream.Write('(');
         for (int i = 0; i < element.Parameters.Length; i++)
         {
            if (i != 0)
            {
               state.Stream.Write(", ");
            }
            Dispatch(element.Parameters[i], state);
         }
         state.Stream.Write(")", state);
      }

      private void Visit(Rate element, FormatterState state)
      {
         // Writes "rate(expr) " followed directly by the behaviour.
         state.Stream.Write("rate").Write('(');
         Dispatch(element.RateExpression, state);
         state.Stream.Write(") ");
         this.Dispatch(element.Behaviour, state);
      }

      private void Visit(Relabeling element, FormatterState state)
      {
         // Writes the original labels and the new labels as two brace lists, each in stored order,
         // followed by the braced body.
         state.Stream.Write("relabel").Write(" { ");
         for (int i = 0; i < element.OriginalLabels.Length; i++)
         {
            if (i != 0)
            {
               state.Stream.Write(", ");
            }
            state.Stream.Write(state.Names.GetName(typeof(PelrifenEdgeLabel), element.OriginalLabels[i]));
         }
         state.Stream.Write(" } by { ");
         for (int i = 0; i < element.NewLabels.Length; i++)
         {
            if (i != 0)
            {
               state.Stream.Write(", ");
            }
            state.Stream.Write(state.Names.GetName(typeof(PelrifenEdgeLabel), element.NewLabels[i]));
         }
         state.Stream.WriteLine(" }");

         state.Stream.Write(state.Indentation + "{");
         state.Indent();

         state.Stream.Write(state.Indentation);
         this.Dispatch(element.Behaviour, state);

         state.Unindent();
         state.Stream.Write(state.Indentation + "}");
      }

      private void Visit(Restrict element, FormatterState state)
      {
         state.Stream.Write("restrict").Write(" { ");
         // Roles is read by the same index as Labels, so there must be one role per label. Each
         // role's text is appended right after its label's name.
         for (int i = 0; i < element.Labels.Length; i++)
         {
            if (i != 0)
            {
               state.Stream.Write(", ");
            }
            state.Stream.Write(state.Names.GetName(typeof(PelrifenEdgeLabel), element.Labels[i]));
            state.Stream.Write(ActionCall.SyncRoleToString(element.Roles[i]));
         }
         state.Stream.WriteLine(" }");

         state.Stream.Write(state.Indentation + "{");
         state.Indent();

         state.Stream.Write(state.Indentation);
         this.Dispatch(element.Behaviour, state);

         state.Unindent();
         state.Stream.Write(state.Indentation + "}");
      }

      /// <summary>
      /// Sequences chain as "first;", a newline at the current indentation, and then next. A
      /// right-nested sequence therefore prints one step per line.
      /// </summary>
      private void Visit(Sequence element, FormatterState state)
      {
         this.Dispatch(element.First, state);
         state.Stream.WriteLine(";");
         state.Stream.Write(state.Indentation);
         this.Dispatch(element.Next, state);
      }

      /// <summary>
      /// Unlike Invariant, this writes "constrain(...)" even when the condition is literally true,
      /// and always puts the body in a braced block.
      /// </summary>
      private void Visit(StaticInvariant element, FormatterState state)
      {
         state.Stream.Write("constrain").Write('(');
         Dispatch(element.Condition, state);
         state.Stream.WriteLine(")");

         state.Stream.WriteLine(state.Indentation + "{");
         state.Indent();
         state.Stream.Write(state.Indentation);

         this.Dispatch(element.Behaviour, state);

         state.Unindent();
         state.Stream.WriteLine().Write(state.Indentation + "}");
      }

      /// <summary>
      /// Unlike With, this always writes the "with(...)" header and puts the body in a braced
      /// block.
      /// </summary>
      private void Visit(StaticWith element, FormatterState state)
      {
         state.Stream.Write("with").Write('(');
         Dispatch(element.Condition, state);
         state.Stream.WriteLine(")");

         state.Stream.WriteLine(state.Indentation + "{");
         state.Indent();

         state.Stream.Write(state.Indentation);
         this.Dispatch(element.Behaviour, state);

         state.Unindent();
         state.Stream.WriteLine().Write(state.Indentation + "}");
      }

      private static void Visit(StopProcess element, FormatterState state)
      {
         state.Stream.Write("stop");
      }


      /// <summary>
      /// Writes the header with one entry per sync vector: its result label and result role. Then
      /// each behaviour gets one line starting with ":". The line lists that behaviour's label in
      /// every vector, then ": " and the behaviour.
      /// </summary>
      private void Visit(SyncVectorParallel element, FormatterState state)
      {
         state.Stream.Write("par").WriteLine(" {").Write(state.Indentation).Write(' ');

         for (int i = 0; i < element.SyncVectors.Length; i++)
         {
            if (i != 0)
            {
               state.Stream.Write(", ");
            }
            state.Stream.Write(state.Names.GetName(typeof(PelrifenEdgeLabel), element.SyncVectors[i].Result)).Write(ActionCall.SyncRoleToString(element.SyncVectors[i].ResultRole));
         }

         state.Stream.WriteLine(" } {");

         for (int i = 0; i < element.Behaviours.Length; i++)
         {
            state.Stream.Write(state.Indentation).Write(':');

            for (int j = 0; j < element.SyncVectors.Length; j++)
            {
               if (j != 0)
               {
                  state.Stream.Write(", ");
               }
               // A null label means the behaviour takes no part in that vector. It prints as "-"
               // with no role suffix, so with two vectors a line can read ":a, -: P". Each
               // vector's Labels and Roles are read by behaviour index.
               state.Stream.Write(element.SyncVectors[j].Labels[i] == null ? "-" : state.Names.GetName(typeof(PelrifenEdgeLabel), element.SyncVectors[j].Labels[i]!));
               state.Stream.Write(element.SyncVectors[j].Labels[i] == null ? System.String.Empty : ActionCall.SyncRoleToString(element.SyncVectors[j].Roles[i]));
            }

            state.Stream.Write(": ");

            state.Indent();

            this.Dispatch(element.Behaviours[i], state);

            state.Unindent();
            state.Stream.WriteLine();
         }

         state.Stream.Write(state.Indentation + "}");
      }

      /// <summary>
      /// Successful termination prints as the check-mark symbol.
      /// </summary>
      private static void Visit(TerminatedProcess _, FormatterState state)
      {
         state.Stream.Write("✓");
      }

      private static void Visit(Throw element, FormatterState state)
      {
         state.Stream.Write("throw").Write('(');
         // The thrown exception is named in the edge-label category, the same one used when
         // exceptions are declared.
         state.Stream.Write(state.Names.GetName(typeof(PelrifenEdgeLabel), element.Exception));
         state.Stream.Write(')');
      }

      /// <summary>
      /// CatchBlocks is read by the same index as CaughtExceptions, so each caught exception needs
      /// a handler at the same position. Each catch starts on a new line after the previous closing
      /// brace.
      /// </summary>
      private void Visit(TryCatch element, FormatterState state)
      {
         state.Stream.WriteLine("try");
         state.Stream.WriteLine(state.Indentation + "{");
         state.Indent();

         state.Stream.Write(state.Indentation);
         this.Dispatch(element.Behaviour, state);

         state.Unindent();
         state.Stream.WriteLine().Write(state.Indentation + "}");

         for (int i = 0; i < element.CaughtExceptions.Length; i++)
         {
            state.Stream.WriteLine();
            state.Stream.Write(state.Indentation);
            state.Stream.Write("catch").Write(' ');
            state.Stream.Write(state.Names.GetName(typeof(PelrifenEdgeLabel), element.CaughtExceptions[i]));
            state.Stream.WriteLine();
            state.Stream.WriteLine(state.Indentation + "{ ");

            state.Indent();
            state.Stream.Write(state.Indentation);
            this.Dispatch(element.CatchBlocks[i], state);

            state.Unindent();
            state.Stream.WriteLine();
            state.Stream.Write(state.Indentation + "}");
         }
      }

      private void Visit(Urgent element, FormatterState state)
      {
         // A literal false prints nothing, and a literal true prints "urgent " without an
         // argument. Any other condition prints "urgent(cond) ".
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

         this.Dispatch(element.Behaviour, state);
      }

      private void Visit(With element, FormatterState state)
      {
         // A with-clause whose condition is the literal true is left out.
         if (!BooleanValue.True.Equals(element.Condition))
         {
            state.Stream.Write("with").Write('(');
            Dispatch(element.Condition, state);
            state.Stream.Write(") ");
         }

         this.Dispatch(element.Behaviour, state);
      }

      private static void VisitProperty(Property element, FormatterState state)
      {
         state.Stream.Write("property").Write(' ');
         // The property name is written as a quoted string literal, not as an identifier.
         state.Stream.Write(ExpressionLexer.WriteString(element.Name));
         state.Stream.Write(" = ");
         Dispatch(element.Expression, state);
      }
      #endregion

      #region Helpers

      /// <summary>
      /// Turns a symbol name into a Pelrifen identifier. Names rejected by
      /// SerializationHelpers.IsIdentifier throw an ErrorException at the symbol's location.
      /// Otherwise "!" becomes "_snd" and "?" becomes "_rcv", and any remaining character the lexer
      /// does not allow at its position becomes "_". For an accepted name such as "msg?", the
      /// result is "msg_rcv".
      /// </summary>
      private static string CleanIdentifier(string identifier, ILocation loc)
      {
         if (!SerializationHelpers.IsIdentifier(identifier))
         {
            throw new ErrorException(string.Empty, "Invalid identifier.", loc);
         }

         identifier = identifier
            .Replace("!", "_snd")
            .Replace("?", "_rcv");
         char[] chars = identifier.ToCharArray();
         // The first character is checked with the stricter start-character rule, and the
         // remaining characters with the general identifier rule.
         if (!PelrifenLexer.IsIdentifierStartChar(chars[0]))
         {
            chars[0] = '_';
         }
         for (int i = 1; i < chars.Length; i++)
         {
            if (!PelrifenLexer.IsIdentifierChar(chars[i]))
            {
               chars[i] = '_';
            }
         }

         return new(chars);
      }
      #endregion

      #region Nested class FormatterState

      /// <summary>
      /// Quantities that are of use for disambiguating symbols in a <see cref="PelrifenFormatter"/> context. 
      /// </summary>
      public sealed class FormatterState
      {
         /// <summary>
         /// The output <see cref="ITextStream"/> object.
         /// </summary>
         public ITextStream Stream;

         /// <summary>
         /// The <see cref="UniqueNameSet"/> object that ensures name uniqueness.
         /// </summary>
         public UniqueNameSet Names;

         /// <summary>
         /// Increases the indentation by three spaces.
         /// </summary>
         public void Indent()
         {
            // Indent and Unindent must be called in pairs; the string starts empty and grows by
            // three spaces per level.
            this.Indentation += "   ";
         }

         /// <summary>
         /// Decreases the indentation by three spaces.
         /// </summary>
         public void Unindent()
         {
            // Removes exactly the three characters that the matching Indent added.
            this.Indentation = this.Indentation[..^3];
         }

         /// <summary>
         /// The current indentation.
         /// </summary>
         public string Indentation = string.Empty;
      }
      #endregion
   }
}
