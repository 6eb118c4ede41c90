using System;
using System.Collections.Generic;
using Pelrifen.Expressions;
using Pelrifen.Modularity;
namespace Pelrifen.Language
{
	public sealed class NamedBehaviour : Construct
	{
		/// <summary>
		/// The name of the behaviour.
		/// </summary>
		private readonly string name;
		/// <summary>
		/// The named behaviour.
		/// </summary>
		private readonly Construct behaviour;
		/// <summary>
		/// Initializes a new instance of the <see cref="NamedBehaviour"/> class.
		/// </summary>
		/// <param name="name">The name.</param>
		/// <param name="behaviour">The behaviour being named.</param>
		public NamedBehaviour(string name, Construct behaviour, ILocation location)
			: base(location)
		{
			if (name == null)
				throw new ArgumentNullException("name");
			if (behaviour == null)
				throw new ArgumentNullException("behaviour");
			this.name = name;
			this.behaviour = behaviour;
		}

		/// <summary>
		/// Gets the children.
		/// </summary>
		/// <value>The children.</value>
		public override IEnumerable<Construct> Children
		{
			get { yield return behaviour; }
		}

		/// <summary>
		/// Gets the name of the behaviour.
		/// </summary>
		/// <value>The name.</value>
		public string Name
		{
			get { return name; }
		}

		/// <summary>
		/// Gets the named behaviour.
		/// </summary>
		/// <value>The behaviour.</value>
		public Construct Behaviour
		{
			get { return behaviour; }
		}

		public override IEnumerable<Assignment> GetAssignments(int index = 0)
		{
			return behaviour.GetAssignments(index);
		}

		public override string ToString()
		{
			// Includes the behaviour's text after the name.
			return name + ": " + behaviour.ToString();
		}

		/// <summary>
		/// The own name comes first. For example, name "a" over a behaviour named "b" gives "a, b".
		/// </summary>
		public override string GetName()
		{
			string behaviourName = behaviour.GetName();
			if (behaviourName == null)
				return name;
			return name + ", " + behaviourName;
		}

		/// <summary>
		/// This overrides the cached base hash and recomputes on every call. It covers only the
		/// name and the behaviour's hash.
		/// </summary>
		public override int GetHashCode()
		{
			unchecked {
				return (-39056296 + this.name.GetHashCode()) * Prime + behaviour.GetHashCode();
			}
		}
		public override bool Equals(Construct element)
		{
			if (element == this)
				return true;
			var other = element as NamedBehaviour;
			// There is no hash pre-check here. The name is compared with string ==, which is
			// ordinal.
			return other != null && this.name == other.name && this.behaviour.Equals(other.behaviour);
		}

		protected internal override Construct AcceptTraverse(SyntaxTransformer transformer)
		{
			return transformer.Traverse(this);
		}

		protected internal override Construct AcceptTransform(SyntaxTransformer transformer)
		{
			return transformer.Transform(this);
		}
	}
}
