/*
 * Small enums for the statistical side of simulation: whether results are estimated or tested as
 * hypotheses, whether error bounds are absolute or relative, and which evaluation method decides
 * the number of runs and the confidence result.
 */
namespace Pelrifen.Simulation
{
	enum StatisticsTask : byte
	{
		Estimation,
		HypothesisTest
	}

	/// <summary>
	/// Several methods below state in their text that they need an absolute half-width, so pairing
	/// them with Relative conflicts with their stated requirements.
	/// </summary>
	enum StatisticsErrorType : byte
	{
		Absolute,
		Relative
	}

	/// <summary>
	/// SPRT is pinned to 1, so the following members count on from it: WilsonScore is 2, Hoeffding
	/// 6, ChowRobbins 11. None is declared last but fixed at 0, making it the default value of the
	/// enum.
	/// </summary>
	public enum StatisticalEvaluationMethod : byte
	{
		[System.ComponentModel.Description("Sequential probability ratio test (for hypothesis testing of binomial proportions, requires absolute half-width)")]
		SPRT	=1,
		[System.ComponentModel.Description("Wilscon score interval with continuity correction (for binomial proportions, requires either number of runs or absolute half-width)")]
		WilsonScore,
		[System.ComponentModel.Description("Clopper-Pearson \"exact\" interval (for binomial proportions, requires either number of runs or absolute half-width)")]
		ClopperPearson,
		[System.ComponentModel.Description("Dvoretzky-Kiefer-Wolfowitz-Massart inequality (for bounded support, requires either number of runs or absolute half-width)")]
		DKW,
		[System.ComponentModel.Description("Lower bound of the Dvoretzky-Kiefer-Wolfowitz-Massart inequality (for lower-bounded support, requires either number of runs or absolute half-width)")]
		DKWLowerBound,
		[System.ComponentModel.Description("Hoeffding's inequality (for bounded support, requires either number of runs or absolute half-width), a.k.a. the Okamoto bound (for the special case of binomial proportions)")]
		Hoeffding,
		/// <summary>
		/// The text flags this method as unsound near 0.5, unlike the bound-based methods listed
		/// before it.
		/// </summary>
		[System.ComponentModel.Description("New adaptive sampling method by Chen and Xu (for binomial proportions, requires half-width, unsound if the true value is close to 0.5)")]
		Adaptive,
		[System.ComponentModel.Description("Wald interval (for binomial proportions, requires number of runs, unsound)")]
		WaldInterval,
		[System.ComponentModel.Description("Student's t confidence interval (requires number of runs, unsound)")]
		StudentsTInterval,
		[System.ComponentModel.Description("Normal confidence interval (requires number of runs, unsound)")]
		NormalInterval,
		[System.ComponentModel.Description("Chow-Robbins sequential method (requires half-width, unsound)")]
		ChowRobbins,
		/// <summary>
		/// Being 0, this is what an unset field of this type holds; its text gives 10000 runs when
		/// no run count is specified.
		/// </summary>
		[System.ComponentModel.Description("Point estimate (no statistical guarantees, uses 10000 simulation runs if the number of runs is not specified)")]
		None = 0
	}
}
