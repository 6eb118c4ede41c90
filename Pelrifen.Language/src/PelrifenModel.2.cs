using System;
using System.Collections.Generic;
using System.Linq;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Language
{
	/// <summary>
	/// Models a Pelrifen model.
	/// </summary>
	public sealed class PelrifenModel : Model
	{
		#region Fields

		private readonly ProcessSymbol process;

		#endregion

		#region Constructors

		/// <summary>
		/// Constructs a Pelrifen model.
		/// </summary>
		/// <param name="process">The process symbol which represents the transition system.</param>
		/// <param name="document">The latest version of the model as document, or null, if the process symbol should be used.</param>
		/// <param name="originalDocument">The original version of the model as document.</param>
		/// <param name="guaranteedRestrictions">The restrictions which are guaranteed to hold.</param>
		/// <param name="tags">An arbitrary set of tags attached the model.</param>
		public PelrifenModel(ProcessSymbol process, IDocument document, IDocument originalDocument,
			IEnumerable<Guid> guaranteedRestrictions, IEnumerable<object> tags)
			: base(document, originalDocument, guaranteedRestrictions, tags)
		{
			// The process symbol is required because formatting and properties are read from it.
			if (process == null)
			{
				throw new ArgumentNullException("process");
			}
			this.process = process;
		}

		#endregion

		#region Properties

		/// <summary>
		/// Gets the process symbol representing the transition system.
		/// </summary>
		public ProcessSymbol Process
		{
			get { return this.process; }
		}

		/// <summary>
		/// Gets the id of the modelling formalism to which the model belongs.
		/// </summary>
		public override Guid ModellingFormalism
		{
			get { return PelrifenComponents.PelrifenModellingFormalism; }
		}

		/// <summary>
		/// Gets the properties of the model.
		/// </summary>
		public override IEnumerable<IProperty> Properties
		{
			// Properties are taken from the process symbol rather than from the base model.
			get { return this.process.Properties; }
		}

		#endregion

		#region Methods

		/// <summary>
		/// Converts the model to a document.
		/// </summary>
		/// <param name="name">The name of the document.</param>
		/// <param name="operationState">An operation state to track the conversion operation.</param>
		/// <param name="errors">A container for errors that occurred during conversion.</param>
		/// <returns>A document representation of the model.</returns>
		public override IDocument ToDocument(string name, OperationState operationState, IErrorHandler errors)
		{
			operationState.Status = "Obtaining document from Pelrifen model...";
			// Formats the process symbol; the document passed to the constructor is not used here.
			var result = new PelrifenDocument(name, this.process.Format());
			operationState.Progress = 1.0f;
			operationState.MarkCompleted();
			return result;
		}

		/// <summary>
		/// Returns a new model without the properties specified.
		/// </summary>
		/// <param name="propertiesToRemove">The properties to remove.</param>
		/// <returns>The current model or the resulting model, if any properties have been removed.</returns>
		public override IModel RemoveProperties(IEnumerable<IProperty> propertiesToRemove)
		{
			if (propertiesToRemove == null)
			{
				throw new ArgumentNullException("propertiesToRemove");
			}
			var newProperties = this.process.Properties.Where(p => !propertiesToRemove.Contains(p)).ToArray();
			// Every property to remove must be present exactly once; otherwise the counts differ
			// and the call fails.
			if (newProperties.Length != this.process.Properties.Length - propertiesToRemove.Count())
			{
				throw new ArgumentException();
			}
			// A null document is passed so the new model is formatted from its process symbol when
			// needed.
			return new PelrifenModel(new ProcessSymbol(this.process.Name, this.process.EnclosingProcess,
				this.process.Actions, this.process.Exceptions, this.process.Constants, this.process.Datatypes,
				this.process.Parameters, this.process.Variables, this.process.Functions, this.process.InitialValues,
				newProperties, this.process.ChildProcesses, this.process.Behaviour,
				this.process.Options, this.process.Location), null, this.OriginalDocument, this.Restrictions, this.Tags);
		}

		#endregion
	}
}
