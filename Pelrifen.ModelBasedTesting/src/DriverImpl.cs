using System;
using System.Linq;
using System.Collections.Generic;

namespace Pelrifen.ModelBasedTesting
{
	/// <summary>
	///   Implementation of IDriver.
	/// </summary>
	public class DriverImpl : IDriver
	{
		// IPrimer analasys a model, 
		//  and calculate the expected behaviours of the implementation.
		protected IPrimer primer;

		protected IAdapter adapter;

        // Supplier of random numbers.
		protected Random rng;

        // Seed for Random.
        protected int randomSeed;

		#region Public members

		public DriverImpl(IPrimer primer, IAdapter adapter)
		{
			if (primer == null)
			{
				throw new ArgumentNullException("primer");
			}

			if (adapter == null)
			{
				throw new ArgumentNullException("adapter");
			}

			this.primer = primer;
            this.adapter = adapter;
		}

		/// <summary>
		/// Generates and executes a test case.
		/// </summary>
		/// <param name="maxTestCaseLength">The maximum number of actions to perform. If set to 0, there is no limit to the length.</param>
		/// <param name="passProbability">Probability of a test case terminating with a pass, after each new action performed on the iut</param>
		/// <param name="randomSeed">Seed used for initializing the internal random number generator. Overrides results in specific decisions.</param>
		/// <returns>A TestResult, containing a TestVerdict pass, fail, or error, and the actions of the test case as traces.</returns>
		public TestResult Run(int maxTestCaseLength, double passProbability, int? randomSeed = null)
		{
            // Create a clean random seed of the internal RNG to overwrite.
            this.randomSeed = randomSeed ?? new Random().Next();
            // The seed actually used is stored, so a run made with a generated seed can be
            // repeated from the report.
            rng = new Random(this.randomSeed);

			return GenerateAndPerformTestCases(maxTestCaseLength, passProbability);
		}

		#endregion

		#region Private members

		private TestResult GenerateAndPerformTestCases(int maxTestCaseLength, double passProbability)
		{
            // Verdict of a single test run, default, no conclusion.
			var verdict = TestVerdict.None;

            var exhibitionResult = ExhibitionResult.None;

            var lastActionOutput = false;

			//Start execution
			primer.Reset();

			// The primer and the adapter are both reset before any action, so model and
			// implementation start from their initial states together.
			adapter.Reset();

            // Keeps track of the actions so far.
			var actionHistory = new List<Action>();
			try
			{
                // Performs the actual test
                while (verdict == TestVerdict.None)
                {
                    // Perhaps terminate before sending new input
                    if (DecidePassed(actionHistory, maxTestCaseLength, passProbability))
                    {
                        verdict = TestVerdict.Pass;
                        break;
                    }

                    Action actionToPerform = null;

                    // Determine a new action to deliver as input to the implementation.
                    actionToPerform = SelectInput(primer.GetAvailableInputActions());

                    // If specification is quiescent and last action was an output. Terminate with pass.
                    // Implementation remains quiescent after receiving last output.
                    if (lastActionOutput && actionToPerform == null)
                    {
                        // After a quiescence with no input available, the system can make no
                        // further progress, so the run ends as a pass.
                        verdict = TestVerdict.Pass;
                        break;
                    }

                    // Determine if input or output next step
                    if ((DecideGiveInput() && actionToPerform != null) || lastActionOutput)
                    {
                        // Perform action
                        adapter.SendInput(actionToPerform);
                    }

                    // Always receive the next action.
                    // Retrieve what happened
                    actionToPerform = adapter.ReceiveAction();

                    // Determine if last action performed was an output.
                    lastActionOutput = actionToPerform is Quiescence;
                   
                    // Add new actionToPerform to actionHistory.
                    actionHistory.Add(actionToPerform);

                    // Analyse new action.
                    var evolution = primer.EvolveSystemWith(actionToPerform);
                    verdict = evolution.Item1;
                    exhibitionResult = evolution.Item2;
                }
            }
            catch (ArgumentException e)
            {
                adapter.Stop();
                return new TestResult(randomSeed, actionHistory, TestVerdict.Abort, e.Message, exhibitionResult);
            }

            adapter.Stop();
            return new TestResult(randomSeed, actionHistory, verdict, exhibitionResult);
		}

		/// <summary>
		/// Shutdowns the iut.
		/// </summary>
		public void Shutdown()
		{
			adapter.Shutdown();
		}

		/// <summary>
		/// Decides wether the test should terminate with a pass.
		/// </summary>
		/// <param name="passProbability">The probability of termination before the next step, as part of quiescence.</param>
		private bool DecidePassed(List<Action> trace, int maxRunLength, double passProbability)
		{
			// A maximum of 0 or less means no length limit. Otherwise the run passes once the
			// trace reaches the maximum.
			if (maxRunLength > 0 && trace.Count() >= maxRunLength)
			{
				return true;
			}

			// After each action the run ends with probability p, so a run has 1/p actions on
			// average; no draw is made before the first action.
			if (trace.Count() > 0 && rng.NextDouble() < passProbability)
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Decides whether the next action to give to iut is an input or if only quiescence is observed.
		/// </summary>
		private bool DecideGiveInput()
		{
			if (rng.Next(2) == 1)
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Selects an input from the list given by IPrimer defined by a random number.
		/// </summary>
		protected Action SelectInput(List<Action> options)
		{
            if (options == null)
            {
                throw new ArgumentNullException();
            }

            // No inputs gives null, which the caller reads as "only observe".
            if (options.Count == 0)
            {
                return null;
            }

            return options.ElementAt(rng.Next(options.Count));
		}

        #endregion
    }
}
