/*
 * Serializable parameter object that holds an array of experiments and a flag for accepting
 * incomplete experiments, both shown as browsable properties in an empty category.
 */
using System;
using System.ComponentModel;

namespace Pelrifen.Modularity;

[Serializable]
public class ExperimentsParameters : ParameterObject {
	/// <summary>
	/// Stays null until it is assigned, because the parameterless constructor sets nothing.
	/// </summary>
	private IExperiment[] experiments;
	private bool acceptIncompleteExperiments;

	public ExperimentsParameters() {}

	[Browsable(true)]
	[Category("")]
	[Description("The experiments.")]
	public IExperiment[] Experiments {
		get { return experiments; }
		set { experiments = value; }
	}

	[Browsable(true)]
	[Category("")]
	[Description("Accept incomplete experiments.")]
	public bool AcceptIncompleteExperiments {
		get { return acceptIncompleteExperiments; }
		set { acceptIncompleteExperiments = value; }
	}
}
