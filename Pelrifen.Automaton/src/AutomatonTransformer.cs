/*
 * Extends the converter so that expressions, types and symbol declarations throughout a network
 * are rebuilt. Each declaration hook creates a new symbol or datatype and records the old-to-new
 * pair in symbolRelabeling or typeRelabeling. TransformExpression then runs the optional
 * pre-transformer, calls ReplaceSymbols with both maps, and runs the optional post-transformer.
 * Transform is the entry point: it creates empty maps, runs the walk and clears the maps again.
 * Declarations are processed before the expressions that use them, and each automaton works on
 * copies of the maps so its local entries stay out of other automata.
 */
using Pelrifen.Expressions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelrifen.Automaton
{
    /// <summary>
    /// Allows to transform all components of a network (networks, automata, expressions and locations)
    /// </summary>
    /// <remarks>Users can inherit from this class and override the methods out=down to
    /// and including the Transform(component) level. Method overrides then should not call the
    /// original methods (as they would lead to endless loops), but apply modifications on top
    /// of the original results and return the modified results.</remarks>
    public class AutomatonTransformer: AutomatonConverter
    {
        /// <summary>
        /// Non-null only while Transform runs; a second call is rejected while it is set.
        /// </summary>
        private AutomataNetwork? currentNetwork;
        /// <summary>
        /// Applied to each expression before symbol replacement, so it still sees the original
        /// symbols; identity when none is given.
        /// </summary>
        protected readonly Func<Expression, Expression> preTransformer;
        /// <summary>
        /// Applied after symbol replacement, to expressions that already refer to the new symbols.
        /// </summary>
        protected readonly Func<Expression, Expression> postTransformer;
        /// <summary>
        /// Maps original symbols to their replacements. It exists only during Transform and is
        /// swapped for a copy inside each automaton.
        /// </summary>
        protected Dictionary<Symbol, Symbol> symbolRelabeling;
        protected Dictionary<ValueSymbolType, ValueSymbolType> typeRelabeling;
        /// <summary>
        /// Serialises Transform calls on one instance across threads.
        /// </summary>
        private readonly object lockObj = new object();

        public AutomatonTransformer(Func<Expression, Expression>? preTransformer = null, Func<Expression, Expression>? postTransformer = null)
        {
            this.preTransformer = preTransformer ?? (x => x);
            this.postTransformer = postTransformer ?? (x => x);
        }

        /// <summary>
        /// Every expression hook of this class funnels through here, so overriding it changes the
        /// rewriting everywhere.
        /// </summary>
        protected virtual Expression TransformExpression(Expression element) =>
            postTransformer(preTransformer(element).ReplaceSymbols(symbolRelabeling, typeRelabeling));

        public AutomataNetwork Transform(AutomataNetwork network)
        {
            lock (lockObj)
            {
                // The lock is reentrant, so a hook calling Transform on the same instance from the
                // same thread gets past it. This check makes that call throw
                // InvalidOperationException instead of replacing the maps in use.
                if (currentNetwork != null)
                    throw new InvalidOperationException();

                try
                {
                    currentNetwork = network;
                    symbolRelabeling = new Dictionary<Symbol, Symbol>();
                    typeRelabeling = new Dictionary<ValueSymbolType, ValueSymbolType>();
                    return TransformNetwork(network);
                }
                finally
                {
                    // Cleared even on failure, so the next call starts with fresh maps.
                    typeRelabeling = null!;
                    symbolRelabeling = null!;
                    currentNetwork = null;
                }
            }
        }

        /// <summary>
        /// Rebuilds compound types recursively. Atomic types are returned as they are. Array,
        /// bounded and option types get their inner type transformed, and bounds go through
        /// TransformExpression. A datatype is replaced by its relabeled version when one was
        /// declared. For example, an array of a type bounded by constant N becomes a new array of a
        /// new bounded type whose bound names N's replacement. Any other kind of type raises
        /// NotImplementedException.
        /// </summary>
        protected virtual ValueSymbolType TransformType(ValueSymbolType type)
        {
            if (type is AtomicType)
                return type;

            if (type is ArrayType array)
                return new ArrayType(TransformType(array.ElementType), array.Location);

            if (type is BoundedType bounded)
                return new BoundedType(TransformType(bounded.BaseType),
                    bounded.LowerBound == null ? null : TransformExpression(bounded.LowerBound),
                    bounded.UpperBound == null ? null : TransformExpression(bounded.UpperBound));

            if (type is Datatype datatype)
            {
                if (!typeRelabeling.ContainsKey(datatype))
                    return datatype;
                return typeRelabeling[datatype];
            }

            if (type is OptionType option)
                return new OptionType(TransformType(option.ElementType));

            throw new NotImplementedException();
        }

        protected override Expressions.VariableSymbol[] TransformVariables(Expressions.VariableSymbol[] originalVariables, Automaton? automaton) =>
            Array.ConvertAll(originalVariables, variable => TransformVariable(variable, automaton));

        /// <summary>
        /// Variables of a built-in type are reused and get no map entry. Other variables get a new
        /// symbol with the transformed type; Add throws ArgumentException if the same variable was
        /// already relabeled in the current map.
        /// </summary>
        protected virtual VariableSymbol TransformVariable(VariableSymbol originalVariable, Automaton? automaton)
        {
            if (originalVariable.Type.IsBuiltInType)
                return originalVariable;

            var result = new VariableSymbol(originalVariable.Name, TransformType(originalVariable.Type),
                originalVariable.IsTransient, originalVariable.Location, originalVariable.Comment);
            symbolRelabeling.Add(originalVariable, result);
            return result;
        }

        /// <summary>
        /// Used for the global restriction and for each automaton's restriction; source location
        /// and comment are kept.
        /// </summary>
        protected override CommentedExpression TransformInitialStatesRestriction(CommentedExpression initialStatesRestriction, Automaton? automaton) => new CommentedExpression(TransformExpression(initialStatesRestriction.Expression),
            initialStatesRestriction.SourceLocation, initialStatesRestriction.Comment);

        /// <summary>
        /// Works in two passes: all declarations are created and registered first, and only then
        /// are bodies transformed. A body can therefore refer to any function of the same array,
        /// including itself or one declared after it.
        /// </summary>
        protected virtual UserDefinedFunctionSymbol[] TransformFunctions(UserDefinedFunctionSymbol[] originalFunctions, Automaton? automaton)
        {
            var result = Array.ConvertAll(originalFunctions, originalFunction => TransformFunctionDeclaration(originalFunction, automaton));
            for (var i = 0; i < result.Length; i++)
                TransformFunctionDefinition(originalFunctions[i], result[i], automaton);
            return result;
        }

        protected virtual UserDefinedFunctionSymbol TransformFunctionDeclaration(UserDefinedFunctionSymbol originalFunction, Automaton? automaton)
        {
            // Only name, type and location are copied; TransformFunctionDefinition sets parameters
            // and body.
            var result = new UserDefinedFunctionSymbol(originalFunction.Name, TransformType(originalFunction.Type), originalFunction.Location);
            symbolRelabeling.Add(originalFunction, result);
            return result;
        }

        /// <summary>
        /// Each parameter is rebuilt with a transformed type and mapped only while the body is
        /// transformed. The entries are removed afterwards, so parameter symbols do not affect
        /// later expressions. For example, a parameter of datatype D becomes a new parameter typed
        /// with D's replacement, and the body's uses of it point to the new parameter.
        /// </summary>
        protected virtual void TransformFunctionDefinition(UserDefinedFunctionSymbol originalFunction, UserDefinedFunctionSymbol newFunction, Automaton? automaton)
        {
            var newParameters = new NamedParameter[originalFunction.Parameters.Length];
            for (var i = 0; i < newParameters.Length; i++)
            {
                newParameters[i] = new NamedParameter(originalFunction.Parameters[i].Name, TransformType(originalFunction.Parameters[i].Type), originalFunction.Parameters[i].Location);
                symbolRelabeling.Add(originalFunction.Parameters[i].Variable, newParameters[i].Variable);
            }
            newFunction.SetParameters(newParameters);

            newFunction.Body = TransformExpression(originalFunction.Body);

            for (var i = 0; i < newParameters.Length; i++)
                symbolRelabeling.Remove(originalFunction.Parameters[i].Variable);
        }

        /// <summary>
        /// Order matters: constants, datatypes, global variables and functions register their
        /// replacements before the restriction, properties and composition are transformed.
        /// Metadata, features and the other plain fields are passed through.
        /// </summary>
        protected override AutomataNetwork TransformNetwork(AutomataNetwork network)
        {
            var transformedEdgeLabels = TransformEdgeLabels(network.EdgeLabels);
            var transformedConstants = TransformConstants(network.Constants);
            var transformedDatatypes = TransformDatatypes(network.Datatypes);
            var transformedVariables = TransformVariables(network.GlobalVariables, null);
            var transformedFunctions = TransformFunctions(network.GlobalFunctions, null);
            var transformedInitialStatesRestriction = TransformInitialStatesRestriction(network.InitialStatesRestriction, null);
            var transformedProperties = TransformProperties(network.Properties);
            var transformedComposition = TransformComposition(network.AutomataComposition);
            var result = new AutomataNetwork(network.JaniVersion, network.Name,
                network.Metadata, network.ModelType, network.Features, transformedEdgeLabels,
                transformedConstants, transformedVariables, transformedInitialStatesRestriction, transformedDatatypes,
                transformedFunctions, transformedProperties, transformedComposition, network.Location);
            return result;
        }

        protected virtual EdgeLabel[] TransformEdgeLabels(EdgeLabel[] originalEdgeLabels)
            => originalEdgeLabels;

        protected virtual ConstantSymbol[] TransformConstants(ConstantSymbol[] originalConstants)
            => Array.ConvertAll(originalConstants, TransformConstant);

        /// <summary>
        /// A constant of a built-in type without a value is reused and not relabeled. Any other
        /// constant is rebuilt with a transformed type and value and then registered.
        /// </summary>
        protected virtual ConstantSymbol TransformConstant(ConstantSymbol originalConstant)
        {
            if (originalConstant.Type.IsBuiltInType && originalConstant.Value == null)
                return originalConstant;

            var result = new ConstantSymbol(originalConstant.Name, TransformType(originalConstant.Type),
                originalConstant.Value == null ? null : TransformExpression(originalConstant.Value), originalConstant.Location, originalConstant.Comment);
            symbolRelabeling.Add(originalConstant, result);
            return result;
        }

        /// <summary>
        /// Declares and registers all datatypes first, then fills in their members, so a member
        /// type can name any datatype of the array, including its own.
        /// </summary>
        protected virtual Datatype[] TransformDatatypes(Datatype[] originalDatatypes)
        {
            var result = Array.ConvertAll(originalDatatypes, TransformDatatypeDeclaration);
            for (var i = 0; i < result.Length; i++)
                TransformDatatypeDefinition(originalDatatypes[i], result[i]);
            return result;
        }

        protected virtual Datatype TransformDatatypeDeclaration(Datatype originalDatatype)
        {
            var result = new Datatype(originalDatatype.Name, originalDatatype.Location);
            typeRelabeling.Add(originalDatatype, result);
            return result;
        }

        /// <summary>
        /// Sets the members of the new datatype to copies whose types are transformed against the
        /// completed datatype map.
        /// </summary>
        protected virtual void TransformDatatypeDefinition(Datatype originalDatatype, Datatype newDatatype) =>
            newDatatype.Members = Array.ConvertAll(originalDatatype.Members, originalMember =>
                new NamedMember(originalMember.Name, TransformType(originalMember.Type), originalMember.Location));

        protected override Property[] TransformProperties(Property[] originalProperties) =>
            Array.ConvertAll(originalProperties, TransformProperty);

        /// <summary>
        /// Keeps name and location and rewrites the expression.
        /// </summary>
        protected virtual Property TransformProperty(Property originalProperty) => new Property(originalProperty.Name,
            TransformExpression(originalProperty.Expression), originalProperty.Location);

        /// <summary>
        /// Gives each automaton copies of both maps and restores the originals afterwards, even on
        /// failure, so entries registered inside one automaton are not seen by the next.
        /// </summary>
        protected override AutomataComposition TransformComposition(AutomataComposition originalComposition) =>
            originalComposition.Transform(automaton =>
            {
                var oldSymbolRelabeling = symbolRelabeling;
                var oldTypeRelabeling = typeRelabeling;
                try
                {
                    symbolRelabeling = new Dictionary<Symbol, Symbol>(symbolRelabeling);
                    typeRelabeling = new Dictionary<ValueSymbolType, ValueSymbolType>(typeRelabeling);
                    return TransformAutomaton(automaton);
                }
                finally
                {
                    symbolRelabeling = oldSymbolRelabeling;
                    typeRelabeling = oldTypeRelabeling;
                }
            }, null);

        /// <summary>
        /// Also works on copies of the maps, so local variables and functions registered here are
        /// dropped when the method returns. Unlike the base version, automaton functions are
        /// transformed too; locations follow the same two-phase flow.
        /// </summary>
        protected override Automaton TransformAutomaton(Automaton automaton)
        {
            var oldSymbolRelabeling = symbolRelabeling;
            symbolRelabeling = new Dictionary<Symbol, Symbol>(symbolRelabeling);
            var oldTypeRelabeling = typeRelabeling;
            typeRelabeling = new Dictionary<ValueSymbolType, ValueSymbolType>(typeRelabeling);
            try
            {
                var transformedVariables = TransformVariables(automaton.Variables, automaton);
                // Runs after the variables, so function bodies see the local variable
                // replacements.
                var transformedFunctions = TransformFunctions(automaton.Functions, automaton);
                var transformedInitialStatesRestriction = TransformInitialStatesRestriction(
                    automaton.InitialStatesRestriction, automaton);
                var locationMapping = new Dictionary<Location, Location>();
                var state = new TransformationState(automaton, this, locationMapping);
                var transformedLocations = TransformLocations(automaton.Locations, locationMapping, state);
                var transformedInitialLocations = TransformInitialLocations(automaton.InitialLocations, state);
                foreach (var loc in automaton.Locations)
                {
                    state.Location = loc;
                    FinaliseTransformLocation(loc, locationMapping[loc], state);
                }
                state.Location = null;
                var result = new Automaton(automaton.Name, transformedVariables,
                    transformedInitialStatesRestriction, transformedLocations, transformedInitialLocations, transformedFunctions,
                    automaton.SourceLocation, automaton.Comment);
                return result;
            }
            finally
            {
                symbolRelabeling = oldSymbolRelabeling;
                typeRelabeling = oldTypeRelabeling;
            }
        }

        /// <summary>
        /// A label implementing IExpressionContainer has its expressions transformed, and if that
        /// throws, the new location gets a null label. Other labels are passed on unchanged.
        /// </summary>
        protected override Location TransformLocation(Location location, TransformationState state)
        {
            object? transformedLabel = location.Label;
            if (transformedLabel is IExpressionContainer container)
            {
                try { transformedLabel = container.TransformExpressions(TransformExpression); }
                catch { transformedLabel = null; }
            }
            return new Location(location.Name, transformedLabel, location.SourceLocation, location.Comment);
        }

        /// <summary>
        /// The left side is cast back to LValue, which throws InvalidCastException if the
        /// transformers return another kind of expression. Index, location and comment are kept.
        /// </summary>
        protected override Assignment TransformTransientValue(Assignment tv, TransformationState state) =>
            new Assignment((LValue)TransformExpression(tv.Left), TransformExpression(tv.Right),
                tv.Index, tv.Location, tv.Comment);

        protected override Expression TransformTimeProgressCondition(Expression invariant, TransformationState state) =>
            TransformExpression(invariant);

        /// <summary>
        /// Null stays null, as it does in the rate and probability hooks.
        /// </summary>
        protected override Expression? TransformGuard(Expression? guard, TransformationState state) =>
            guard == null ? null : TransformExpression(guard);

        protected override Expression? TransformRate(Expression? rate, TransformationState state)
            => rate == null ? null : TransformExpression(rate);

        protected override Expression? TransformProbability(Expression? probability, TransformationState state) =>
            probability == null ? null : TransformExpression(probability);

        /// <summary>
        /// Same rewriting as for transient values: both sides are transformed, and the left side is
        /// cast back to LValue.
        /// </summary>
        protected override Assignment TransformAssignment(Assignment assignment, TransformationState state) =>
            new Assignment((LValue)TransformExpression(assignment.Left), TransformExpression(assignment.Right),
                assignment.Index, assignment.Location, assignment.Comment);
    }
}
