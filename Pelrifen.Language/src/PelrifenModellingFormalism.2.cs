using System;
using Pelrifen.Modularity;
using System.ComponentModel.Composition;

namespace Pelrifen.Language
{
	/// <summary>
	/// Models the Pelrifen language.
	/// </summary>
	[Export(typeof(IComponent))]
	public sealed class PelrifenModellingFormalism : IModellingFormalism
	{
		/// <summary>
		/// The display name reported for the formalism.
		/// </summary>
		private const string name = "Pelrifen";

		/// <summary>
		/// Gets the id of the input formalism, from which models of this formalism can be obtained.
		/// </summary>
		public Guid InputFormalism
		{
			// Models of this formalism are obtained from the Pelrifen input formalism.
			get { return PelrifenComponents.PelrifenInputFormalism; }
		}

		/// <summary>
		/// Gets the id of the component.
		/// </summary>
		public Guid Id
		{
			get { return PelrifenComponents.PelrifenModellingFormalism; }
		}

		/// <summary>
		/// Gets the name of the component.
		/// </summary>
		public string Name
		{
			get { return name; }
		}
	}
}
