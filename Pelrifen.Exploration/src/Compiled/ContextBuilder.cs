/*
 * Two holders used while emitting IL. CompiledDatatype pairs a Datatype with its generated runtime
 * Type and the equality, clone and mark-as-shared methods made for it, plus a name-to-FieldInfo
 * map that starts empty and is filled by callers. CompilationState bundles the ILGenerator,
 * current automaton scope, location, three generator callbacks and symbol maps for parameters and
 * locals. WithScope copies that bundle for another scope while sharing everything else.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

namespace Pelrifen.Exploration.Compiled
{
    using Pelrifen.Automaton;
    using Pelrifen.Expressions;

    internal sealed class CompiledDatatype
    {
        private readonly Datatype datatype;
        private Type compiledType;
        /// <summary>
        /// Keyed by field name; Add on an existing name throws, while the indexer overwrites.
        /// </summary>
        private readonly Dictionary<string, FieldInfo> fieldInfos = new Dictionary<string, FieldInfo>();
        private readonly MethodInfo equalsMethod;
        private readonly MethodInfo cloneMethod;
        private readonly MethodInfo markAsSharedMethod;

        public CompiledDatatype(
            Datatype datatype,
            Type compiledType,
            MethodInfo equalsMethod,
            MethodInfo cloneMethod,
            MethodInfo markAsSharedMethod)
        {
            // Casting to object forces a reference null check, so any == operator defined on
            // Datatype is not used here.
            if ((object)datatype == null) throw new ArgumentNullException("datatype");
            if (compiledType == null) throw new ArgumentNullException("compiledType");
            if (equalsMethod == null) throw new ArgumentNullException("equalsMethod");
            if (cloneMethod == null) throw new ArgumentNullException("cloneMethod");
            if (markAsSharedMethod == null) throw new ArgumentNullException("markAsSharedMethod");

            this.datatype = datatype;
            this.compiledType = compiledType;
            this.equalsMethod = equalsMethod;
            this.cloneMethod = cloneMethod;
            this.markAsSharedMethod = markAsSharedMethod;
        }

        public Datatype Datatype
        {
            get { return datatype; }
        }

        public Type CompiledType
        {
            get { return compiledType; }
            // Unlike every other member, the type can be swapped after construction, so callers
            // should read this property rather than keep an earlier copy.
            internal set { compiledType = value; }
        }

        public Dictionary<string, FieldInfo> FieldInfos
        {
            get { return fieldInfos; }
        }

        public MethodInfo EqualsMethod
        {
            get { return equalsMethod; }
        }

        public MethodInfo CloneMethod
        {
            get { return cloneMethod; }
        }

        public MethodInfo MarkAsSharedMethod
        {
            get { return markAsSharedMethod; }
        }
    }

    public class CompilationState
    {
        public readonly ILGenerator ILGen;
        public readonly Automaton Scope;
        public readonly Location Location;

        /// <summary>
        /// Each callback is invoked with the generator it should emit into, so the same state can
        /// drive code for different storage layouts.
        /// </summary>
        public readonly Action<ILGenerator> PushStateVariableAddress;
        public readonly Action<ILGenerator> PushTransientVariableAddress;
        public readonly Action<ILGenerator> PushRandomNumberGeneratorAddress;

        /// <summary>
        /// Maps each parameter symbol to a 16-bit value; the dictionary is stored as given, so a
        /// null argument stays null.
        /// </summary>
        public readonly Dictionary<VariableSymbol, short> FunctionParameters;
        private Dictionary<VariableSymbol, short> localVariables;

        public CompilationState(
            ILGenerator ilgen,
            Automaton scope,
            Location location,
            Action<ILGenerator> pushStateVariableAddress,
            Action<ILGenerator> pushTransientVariableAddress,
            Action<ILGenerator> pushRandomNumberGeneratorAddress,
            Dictionary<VariableSymbol, short> functionParameters,
            Dictionary<VariableSymbol, short> localVariables)
        {
            ILGen = ilgen;
            Scope = scope;
            Location = location;

            PushRandomNumberGeneratorAddress = pushRandomNumberGeneratorAddress;
            PushStateVariableAddress = pushStateVariableAddress;
            PushTransientVariableAddress = pushTransientVariableAddress;

            FunctionParameters = functionParameters;
            this.localVariables = localVariables;
        }

        /// <summary>
        /// Returns a new state that differs only in scope; the generator, callbacks, parameter map
        /// and any existing local map are the same instances. If no local map exists yet, the copy
        /// and the original each create their own on first access, so locals added through one are
        /// not seen by the other.
        /// </summary>
        public CompilationState WithScope(Automaton scope)
        {
            return new CompilationState(
                ILGen,
                scope,
                Location,
                PushStateVariableAddress,
                PushTransientVariableAddress,
                PushRandomNumberGeneratorAddress,
                FunctionParameters,
                localVariables);
        }

        public Dictionary<VariableSymbol, short> LocalVariables
        {
            get
            {
                // Created on first read, so callers may pass null to the constructor and still add
                // locals.
                if (localVariables == null) localVariables = new Dictionary<VariableSymbol, short>();
                return localVariables;
            }
        }
    }
}
