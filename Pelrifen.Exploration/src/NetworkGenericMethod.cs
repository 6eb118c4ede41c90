/*
 * Wraps a method, its target instance and extra arguments, so that it can later be called with a
 * network object as its first argument. InstantiateGenericParameters can bind generic type
 * parameters beforehand, replacing the stored method.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;

using Pelrifen.Exploration.Compiled;

namespace Pelrifen.Exploration
{
	public sealed class NetworkGenericMethod
	{
		private MethodInfo method;
		private readonly object instance;
		private readonly object[] parameters;

		public NetworkGenericMethod(MethodInfo method, object instance, object[] parameters)
		{
			if (method == null)
				throw new ArgumentNullException(nameof(method));
			this.method = method;
			this.instance = instance;
			// A null or empty array leaves parameters unassigned.
			if (parameters != null && parameters.Length > 0)
				this.parameters = parameters;
		}

		/// <summary>
		/// True only if the type and every type enclosing it are public.
		/// </summary>
		private static bool IsTypeAccessible(Type type)
		{
			if (!type.IsNested)
				return type.IsPublic;
			return type.IsNestedPublic && IsTypeAccessible(type.DeclaringType!);
		}

		/// <summary>
		/// Instantiates unresolved generic parameters.
		/// </summary>
		/// <param name="typeArguments">Substitute types.</param>
		/// <exception cref="ArgumentNullException"><paramref name="typeArguments"/> is null.</exception>
		/// <exception cref="ArgumentException">One of <paramref name="typeArguments"/> is null.</exception>
		public void InstantiateGenericParameters(params Type[] typeArguments)
		{
			// Replaces the stored method with the constructed one, so this call must come before
			// Invoke for a generic method; MakeGenericMethod throws unless the method is a generic
			// definition.
			method = method.MakeGenericMethod(typeArguments);
		}

		public object? Invoke(object network)
		{
			// The network is placed before the stored arguments.
			return DirectInvoker.InvokeDirect(method, instance, EnumerableExtensions.Concat(new object[] { network }, parameters));
		}

		public MethodInfo Method
		{
			get
			{
				return method;
			}
		}

		public object Instance
		{
			get
			{
				return instance;
			}
		}

		public object[] Parameters
		{
			get
			{
				return parameters;
			}
		}
	}
}
