/*
 * Holds the generated state, network and component types of a compiled automata network and
 * creates, pre-JITs and serializes them. Serialize writes the type names and then the raw assembly
 * bytes. Deserialize reads them back in the same order, loads the assembly and resolves each type
 * by name. Instantiate builds one cached network instance on its first call and, unless told not
 * to, prepares the methods once.
 */
using Pelrifen.Exploration.Compiled;
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Pelrifen.Exploration
{
    public sealed class CompiledNetwork
    {
        private readonly Type stateType;
        private readonly Type networkType;
        private readonly Type[] componentTypes;
		private readonly CompiledAutomata compiledAutomata;
		/// <summary>
		/// Together with isInstanceJitted, this caches work across Instantiate calls, so
		/// construction and pre-JIT each happen at most once per CompiledNetwork.
		/// </summary>
		private object? instance;
		private bool isInstanceJitted;

        internal CompiledNetwork(Type stateType, Type networkType, Type[] componentTypes, CompiledAutomata compiledAutomata)
        {
            if (stateType == null)
                throw new ArgumentNullException(nameof(stateType));
            if (networkType == null)
                throw new ArgumentNullException(nameof(networkType));
            if (componentTypes == null)
                throw new ArgumentNullException(nameof(componentTypes));
			this.stateType = stateType;
            this.networkType = networkType;
            this.componentTypes = componentTypes;
			this.compiledAutomata = compiledAutomata;
        }

		public void Serialize(BinaryWriter writer)
		{
			// Full names are written so that Deserialize can look them up with Assembly.GetType in
			// the loaded assembly; the write order must match the read order there.
			writer.Write(stateType.FullName!);
			writer.Write(networkType.FullName!);
			writer.Write(componentTypes.Length);
			foreach (var t in componentTypes)
			{
				writer.Write(t.FullName!);
			}

			byte[] rawAssemblyFile = compiledAutomata.GetBytes();
			// The length prefix tells Deserialize how many bytes ReadBytes must take for the
			// assembly image.
			writer.Write(rawAssemblyFile.Length);
			writer.Write(rawAssemblyFile);
		}

		public static CompiledNetwork Deserialize(BinaryReader reader)
		{
			string rawStateType = reader.ReadString();
			string rawNetworkType = reader.ReadString();
			string[] rawComponentTypes = new string[reader.ReadInt32()];
			for (int i = 0; i < rawComponentTypes.Length; i++)
				rawComponentTypes[i] = reader.ReadString();
			
			int numBytesAssembly = reader.ReadInt32();
			byte[] rawAssemblyFile = reader.ReadBytes(numBytesAssembly);
			var asm = Assembly.Load(rawAssemblyFile);

			// Passing true makes a missing type name throw instead of yielding null.
			Type stateType = asm.GetType(rawStateType, true)!;
			Type networkType = asm.GetType(rawNetworkType, true)!;
			Type[] componentTypes = new Type[rawComponentTypes.Length];
			for (int i = 0; i < rawComponentTypes.Length; i++)
				componentTypes[i] = asm.GetType(rawComponentTypes[i], true)!;

			return new CompiledNetwork(stateType, networkType, componentTypes, null!);
		}

		/// <summary>
		/// Creates an instance of the compiled network.
		/// </summary>
		/// <param name="jitCompile">If <see langword="true"/>, the entire model is pre-JITted.</param>
		/// <returns>A class representing a network instance.</returns>
		public object Instantiate(bool jitCompile = true)
        {
            if (instance == null)
				instance = networkType.GetConstructors()[0].Invoke(null);
			if (jitCompile && !isInstanceJitted)
			{
				JitCompile();
				isInstanceJitted = true;
			}
			return instance;
        }

		private void JitCompile()
		{
			// PrepareMethod forces JIT compilation of every public and non-public instance method,
			// inherited ones included, of the state, network and component types, except those
			// declared on object.
			foreach (MethodInfo method in stateType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
				if (!method.DeclaringType!.Equals(typeof(object)))
					RuntimeHelpers.PrepareMethod(method.MethodHandle);
			foreach (MethodInfo method in networkType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
				if (!method.DeclaringType!.Equals(typeof(object)))
					RuntimeHelpers.PrepareMethod(method.MethodHandle);
			foreach (var type in componentTypes)
				foreach (MethodInfo method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
					if (!method.DeclaringType!.Equals(typeof(object)))
						RuntimeHelpers.PrepareMethod(method.MethodHandle);
		}

		/// <summary>
		/// Returns the state type of this network.
		/// </summary>
		public Type StateType
        {
            get
            {
                return stateType;
            }
        }

        /// <summary>
        /// Returns the concrete type of this network.
        /// </summary>
        public Type NetworkType
        {
            get
            {
                return networkType;
            }
        }

        /// <summary>
        /// Returns the component types of this network.
        /// </summary>
        public Type[] ComponentTypes
        {
            get
            {
                return componentTypes;
            }
        }
    }
}
