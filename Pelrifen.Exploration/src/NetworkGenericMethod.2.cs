using System;
using System.Reflection;
using Pelrifen;

namespace Pelrifen.Exploration
{
    /// <summary>
    /// Represents a closed generic network method together with its arguments except the network.
    /// </summary>
    public sealed class NetworkGenericMethod
    {
        /// <summary>
        /// Not readonly, because InstantiateGenericParameters replaces it with the closed method.
        /// </summary>
        private MethodInfo method;
        private readonly object instance;
        private readonly object[] parameters;

        /// <summary>
        /// Initializes a new instance of <see cref="NetworkGenericMethod"/>.
        /// </summary>
        /// <param name="method">The generic or closed generic method.</param>
        /// <param name="instance">The <em>this</em> instance of the method.</param>
        /// <param name="parameters">The parameters to pass to the method.</param>
        public NetworkGenericMethod(MethodInfo method, object instance, object[] parameters)
        {
            if (method == null)
                throw new ArgumentNullException("method");

            this.method = method;
            this.instance = instance;
            // An empty array is stored as null, so Parameters is null whenever no extra arguments
            // were given.
            if (parameters != null && parameters.Length > 0)
                this.parameters = parameters;
        }

        /// <summary>
        /// A type counts as accessible when it is public and, if nested, every enclosing type is
        /// nested public too. For example, a public class nested in an internal class is not.
        /// </summary>
        private static bool IsTypeAccessible(Type type)
        {
            if (!type.IsNested)
                return type.IsPublic;
            else
                return type.IsNestedPublic && IsTypeAccessible(type.DeclaringType);
        }

        /// <summary>
        /// Instantiates (closes) all of the generic parameters of a generic network methods.
        /// </summary>
        /// <param name="typeArguments">The type arguments to use to replace the generic parameters of the method.</param>
        public void InstantiateGenericParameters(params Type[] typeArguments)
        {
            // MakeGenericMethod throws InvalidOperationException when the method is not a generic
            // method definition, so this works only once. The number of type arguments must match
            // the generic parameters.
            this.method = method.MakeGenericMethod(typeArguments);
        }

        /// <summary>
        /// Invokes the method passing the network as first parameter.
        /// </summary>
        /// <param name="network">The network instance to pass to the method.</param>
        /// <returns>The return value of the method.</returns>
        public object Invoke(object network)
        {
            // The network is always the first argument, followed by the stored parameters in
            // order.
            return DirectInvoker.InvokeDirect(method, instance, EnumerableExtensions.Concat(new object[] { network }, parameters));
        }

        /// <summary>
        /// Gets the method.
        /// </summary>
        public MethodInfo Method
        {
            get { return method; }
        }

        /// <summary>
        /// Gets the <em>this</em> instance of the method.
        /// </summary>
        public object Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Gets the parameteres that will be passed to the method.
        /// </summary>
        public object[] Parameters
        {
            get { return parameters; }
        }
    }
}
