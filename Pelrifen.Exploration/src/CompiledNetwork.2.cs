using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Pelrifen.Exploration.Compiled;

namespace Pelrifen.Exploration
{
    /// <summary>
    /// Representes a compiled automata network.
    /// </summary>
    public sealed class CompiledNetwork
    {
        /// <summary>
        /// Deserialize looks each of these types up by its FullName in the loaded assembly, so all
        /// of them have to live in the serialized assembly.
        /// </summary>
        private readonly Type stateType;
        private readonly Type networkType;
        private readonly Type[] componentTypes;
        private readonly CompiledAutomata compiledAutomata;
        private object instance;
        private bool isInstanceJitted;

        internal CompiledNetwork(Type stateType, Type networkType, Type[] componentTypes, CompiledAutomata compiledAutomata)
        {
            if (stateType == null)
                throw new ArgumentNullException("stateType");

            if (networkType == null)
                throw new ArgumentNullException("networkType");

            if (componentTypes == null)
                throw new ArgumentNullException("componentTypes");

            this.stateType = stateType;
            this.networkType = networkType;
            this.componentTypes = componentTypes;
            this.compiledAutomata = compiledAutomata;
        }

        /// <summary>
        /// Serializes this compiled automata network.
        /// </summary>
        /// <param name="writer">The writer to write to.</param>
        public void Serialize(BinaryWriter writer)
        {
            // The write order here is the stored format: state type name, network type name,
            // component count and names, then the length-prefixed assembly bytes. Deserialize
            // reads them back in exactly this order, so any change has to be made in both.
            writer.Write(stateType.FullName);

            writer.Write(networkType.FullName);

            writer.Write(componentTypes.Length);
            foreach (Type componentType in componentTypes)
                writer.Write(componentType.FullName);

            // The byte count goes first so Deserialize can read the assembly with a single
            // ReadBytes of that length.
            writer.Write(compiledAutomata.ByteCount);
            compiledAutomata.WriteBytes(writer.BaseStream);
        }

        /// <summary>
        /// Deserializes a compiled automata network.
        /// </summary>
        /// <param name="reader">The reader to read from.</param>
        /// <returns>A new instance of <see cref="CompiledNetwork"/>.</returns>
        public static CompiledNetwork Deserialize(BinaryReader reader)
        {
            string stateTypeName = reader.ReadString();

            string networkTypeName = reader.ReadString();

            string[] componentTypeNames = new string[reader.ReadInt32()];
            for (int i = 0; i < componentTypeNames.Length; i++)
                componentTypeNames[i] = reader.ReadString();

            // The inner ReadInt32 runs first as the argument, reading the length that Serialize
            // wrote before the bytes.
            Assembly asm = Assembly.Load(reader.ReadBytes(reader.ReadInt32()));

            // throwOnError is true, so a name missing from the assembly raises TypeLoadException
            // instead of yielding null, which the constructor would reject.
            Type stateType = asm.GetType(stateTypeName, true);
            Type networkType = asm.GetType(networkTypeName, true);
            Type[] componentTypes = new Type[componentTypeNames.Length];
            for (int i = 0; i < componentTypeNames.Length; i++)
                componentTypes[i] = asm.GetType(componentTypeNames[i], true);

            return new CompiledNetwork(stateType, networkType, componentTypes, null);
        }

        /// <summary>
        /// Gets an instance of the automata network.
        /// </summary>
        /// <param name="jitCompile">
        /// Specifies whether to JIT compile the automata network
        /// (if it has not been JIT compiled yet).
        /// </param>
        /// <returns>
        /// The instance of the network's network class; it is created on the first call.
        /// </returns>
        public object Instantiate(bool jitCompile = true)
        {
            // The instance is created once and reused, so later calls return the same object. The
            // first public constructor is invoked with no arguments, so it must be parameterless.
            if (instance == null)
                instance = networkType.GetConstructors()[0].Invoke(null);
            // JIT preparation happens at most once. A first call with jitCompile false leaves it
            // to a later call with true.
            if (jitCompile && !isInstanceJitted)
            {
                JitCompile(instance);
                isInstanceJitted = true;
            }
            return instance;
        }

        private void JitCompile(object instance)
        {
            // PrepareMethod forces JIT compilation of every instance method up front, so the first
            // exploration step does not pay the compile cost. These binding flags leave static
            // methods out.
            foreach (MethodInfo m in stateType.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                RuntimeHelpers.PrepareMethod(m.MethodHandle);
            foreach (MethodInfo m in networkType.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                RuntimeHelpers.PrepareMethod(m.MethodHandle);
            foreach (Type componentType in componentTypes)
                foreach (MethodInfo m in componentType.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                    RuntimeHelpers.PrepareMethod(m.MethodHandle);
        }

        /// <summary>
        /// Gets the type of the network's state class.
        /// </summary>
        public Type StateType
        {
            get { return stateType; }
        }

        /// <summary>
        /// Gets the type of the network's network class.
        /// </summary>
        public Type NetworkType
        {
            get { return networkType; }
        }

        /// <summary>
        /// Gets an array containing the types of the network's component classes.
        /// </summary>
        public Type[] ComponentTypes
        {
            get { return componentTypes; }
        }
    }
}
