/*
 * Carries an automata network, and the expressions to compile with it, through a binary stream so
 * that another process can compile the same network. Serialize writes the model as JANI text whose
 * properties list holds the expressions, then the time constraints, then the clock bounds. It then
 * writes the three counts, the configuration string and the projection kind. Compile reads these
 * fields back in that exact order, loads the JANI through the automaton plug-in, splits the
 * properties by the counts and compiles the network. Any change to what Serialize writes must be
 * matched in Compile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using Pelrifen.Automaton;
using Pelrifen.Exploration;
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using Pelrifen.Serialization;
using Pelrifen.StateSpace;

namespace Pelrifen.Simulation
{
    /// <summary>
    /// What a remote worker needs to compile a network itself, since a compiled network exists
    /// only in the process that compiled it: the model as JANI, with the expressions to compile in
    /// place of its properties (in order), and the compiler's configuration.
    /// </summary>
    internal sealed class CompiledModelSource
    {
        /// <summary>
        /// Sent as one byte; Compile maps each value to a set of state projections, and an
        /// unrecognised value falls to the default case, which gives none.
        /// </summary>
        public enum ProjectionKind : byte { None, Compositional, Distributed, Observable }

        public AutomataNetwork Model = null!;
        public ExplorationConfiguration Configuration = null!;
        public Expression[] Expressions = null!;
        public Expression[] TimeConstraints = null!;
        public Dictionary<VariableSymbol, Expression> ClockBounds = null!;
        public ProjectionKind Projections;

        public void Serialize(BinaryWriter writer)
        {
            // The model itself is serialized without a naming context; only the property
            // expressions below use one, which names every symbol by its Name.
            var jani = JsonNode.Parse(JsonSerializer.Serialize(Model, true, null))!.AsObject();
            var properties = new JsonArray();
            // The expressions name symbols as the model does (JANI names of globals are unique).
            var context = new Dictionary<string, object>
            {
                ["model-type"] = Model.ModelType,
                ["variable-names-set"] = new UniqueNames<ValueSymbol>(),
                ["function-names-set"] = new UniqueNames<UserDefinedFunctionSymbol>(),
                ["constant-names"] = new Func<ConstantSymbol, string>(sym => sym.Name),
                ["variable-names"] = new Func<VariableSymbol, string>(sym => sym.Name),
                ["automaton-names"] = new Func<Pelrifen.Automaton.Automaton, string>(a => a.Name),
                ["action-names"] = new Func<EdgeLabel, string>(el => el.Name),
                ["datatype-names"] = new Func<Datatype, string>(el => el.Name),
                ["function-names"] = new Func<UserDefinedFunctionSymbol, string>(el => el.Name),
                ["datatypes-refmode"] = true,
            };
            // Property names carry a prefix per group: "e" or "t" with the index, or "c" with the
            // clock's name. Compile uses the name only for clock bounds, dropping the first
            // character, so "cx" finds clock "x".
            void Add(string name, Expression expression) => properties.Add(new JsonObject { ["name"] = name, ["expression"] = JsonNode.Parse(JsonSerializer.Serialize(expression, true, context)) });
            for (int i = 0; i < Expressions.Length; i++)
                Add("e" + i, Expressions[i]);
            for (int i = 0; i < TimeConstraints.Length; i++)
                Add("t" + i, TimeConstraints[i]);
            // The dictionary is copied once so the count written below matches the entries just
            // added.
            var clockBounds = ClockBounds.ToArray();
            foreach (var kvp in clockBounds)
                Add("c" + kvp.Key.Name, kvp.Value);
            jani["properties"] = properties;
            writer.Write(jani.ToJsonString());
            // The counts follow the JANI text because Compile needs them to split the properties
            // list back into its three groups.
            writer.Write(Expressions.Length);
            writer.Write(TimeConstraints.Length);
            writer.Write(clockBounds.Length);
            writer.Write(Configuration.ToRoundtripString());
            writer.Write((byte)Projections);
        }

        /// <summary>
        /// Reads what <see cref="Serialize"/> wrote and compiles the network; the expressions get
        /// the same indices as in the master's network.
        /// </summary>
        public static CompiledNetwork Compile(BinaryReader reader)
        {
            string jani = reader.ReadString();
            // Read in the order Serialize wrote them.
            int expressionCount = reader.ReadInt32(), timeConstraintCount = reader.ReadInt32(), clockBoundCount = reader.ReadInt32();
            var config = ExplorationConfiguration.FromRoundtripString(reader.ReadString());
            var projectionKind = (ProjectionKind)reader.ReadByte();

            // The worker reads the model with the JANI input of the automaton plug-in.
            if (Components.Get(AutomatonComponents.JaniInputFormalism) == null)
                Components.LoadPlugin(AutomatonComponents.Plugin);
            var errors = new List<string>();
            // The JANI goes in as an in-memory UTF-8 stream. ErrorList collects only
            // error-severity messages, which become the exception text when loading returns null.
            var model = (NSHAModel?)new JaniInputToolchain().Load(new[] { new MemoryStream(Encoding.UTF8.GetBytes(jani)) }, new[] { "model.jani" }, new OperationState(CancellationToken.None), new ErrorList(errors));
            if (model == null)
                throw new InvalidDataException("The model received from the master cannot be read: " + string.Join(" ", errors));
            var network = model.AutomataNetwork;
            var properties = network.Properties;
            // The slicing depends on the loaded network keeping the properties in the order
            // Serialize added them.
            var expressions = properties.Take(expressionCount).Select(p => p.Expression).ToArray();
            var timeConstraints = properties.Skip(expressionCount).Take(timeConstraintCount).Select(p => p.Expression).ToArray();
            // Clock bounds are matched by name over the global variables first, then each
            // automaton's variables; First throws if no variable has that name.
            var clocks = network.GlobalVariables.Concat(network.AutomataComposition.Automata.SelectMany(a => a.Automaton.Variables)).ToList();
            var clockBounds = properties.Skip(expressionCount + timeConstraintCount).Take(clockBoundCount).ToDictionary(p => clocks.First(v => v.Name == p.Name.Substring(1)), p => p.Expression);
            StateProjection[] projections;
            switch (projectionKind)
            {
                case ProjectionKind.Compositional: projections = AutomatonStateProjections.Create(network, true, true, false); break;
                case ProjectionKind.Distributed: projections = AutomatonStateProjections.Create(network, false, false, false); break;
                // A single projection built from a predicate that is always false and one that
                // keeps observable symbols.
                case ProjectionKind.Observable: projections = new[] { new StateProjection(sha => false, sym => sym.IsObservable) }; break;
                default: projections = Array.Empty<StateProjection>(); break;
            }
            return NetworkCompilerHelper.Compile(network, config, expressions, timeConstraints, clockBounds, projections, new OperationState(CancellationToken.None), string.Empty)
                ?? throw new InvalidDataException("The model received from the master cannot be compiled.");
        }

        /// <summary>
        /// Warnings and other lower severities are dropped, so only real load errors reach the
        /// exception message.
        /// </summary>
        private sealed class ErrorList : IErrorHandler
        {
            private readonly List<string> errors;
            public ErrorList(List<string> errors) { this.errors = errors; }
            public void Add(IError error)
            {
                if (error.Severity == Severity.Error)
                    errors.Add(error.Message);
            }
        }
    }
}
