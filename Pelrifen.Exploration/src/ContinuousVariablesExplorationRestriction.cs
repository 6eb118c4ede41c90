/*
 * Checks that each continuous variable of an NSHA automata network has its derivative given by
 * exactly one automaton, and in all of that automaton's locations. Check validates its arguments,
 * sets the status and delegates to CheckAutomataNetwork. That method gathers the global and
 * automaton-local continuous variables and counts, for each automaton, how many locations give
 * each derivative. It reports failures through the component error handler. The result is true if
 * all pass, false after any error, and null on cancellation.
 */
using Pelrifen.Automaton;
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using System;
using System.Collections.Generic;
using System.Linq;
using Expression = Pelrifen.Expressions.Expression;

namespace Pelrifen.Exploration
{
	public class ContinuousVariablesExplorationRestriction : IModelRestriction
	{
        public Guid Id
        {
            get
            {
                return ExplorationComponents.ContinuousVariablesExplorationRestriction;
            }
        }

        public string Name
        {
            get
            {
                return "Restricted use of continuous variables";
            }
        }

        public IEnumerable<Guid> ModellingFormalisms
        {
            get
            {
                return new Guid[] { AutomatonComponents.NSHAModellingFormalism };
            }
        }
        /// <summary>
        /// A null model or error handler, or a model that is not an NSHAModel, throws;
        /// MarkCompleted runs in finally, so the operation completes even on cancellation or an
        /// exception.
        /// </summary>
        public bool? Check(IModel model, OperationState operationState, IErrorHandler errors)
        {
            if (model == null)
                throw new ArgumentNullException(nameof(model));
            if (errors == null)
                throw new ArgumentNullException(nameof(errors));
            NSHAModel? nshaModel = model as NSHAModel;
            if (nshaModel == null)
                throw new ArgumentException(null, nameof(model));

            try
            {
                operationState.Status = "Checking for supported use of continuous variables...";
                if (operationState.CancellationToken.IsCancellationRequested)
                    return null;
                var ce = errors.GetComponentErrorHandler(Id);
                return CheckAutomataNetwork(nshaModel.AutomataNetwork, ce, operationState.CancellationToken);
            }
            finally
            {
                operationState.MarkCompleted();
            }
        }

        private static bool? CheckAutomataNetwork(AutomataNetwork network, ComponentErrorHandler addError, System.Threading.CancellationToken ct)
        {
            var continuousVariables = network.GlobalVariables
                .Where(v => ContinuousType.Instance.Equals(v.Type))
                .Concat(network.AutomataComposition.Automata
                    .SelectMany(ar => ar.Automaton.Variables
                        .Where(v => ContinuousType.Instance.Equals(v.Type))))
                .ToArray();
            // Maps each variable to its slot in the per-variable arrays below; Add throws if the
            // same symbol appears twice.
            var continuousVariableIndices = new Dictionary<VariableSymbol, int>();
            for (int i = 0; i < continuousVariables.Length; i++)
                continuousVariableIndices.Add(continuousVariables[i], i);

            // Per variable: null means no automaton has given its derivative yet, true means one
            // automaton gave it in all its locations, and false means an error was already
            // reported.
            var detected = new bool?[continuousVariables.Length];

            foreach (var componentReference in network.AutomataComposition.Automata)
            {
                if (ct.IsCancellationRequested)
                    return null;
                // Counts, for this automaton only, how many of its locations define each
                // variable's derivative.
                var declared = new int[continuousVariables.Length];

				try
				{
					foreach (var location in componentReference.Automaton.Locations)
					{
						var diffEq = location.TimeProgress.Expression.ExtractDifferentialEquations(DifferentialEquationClass.Timed);
						foreach (var eq in diffEq.Item2)
						{
							// The indexer throws KeyNotFoundException if an equation names a
							// variable that was not collected above.
							int index = continuousVariableIndices[eq.Variable];
							if (declared[index] >= 0)
								declared[index]++;
						}
					}
				}
				catch (ErrorException ex)
				{
					// Any extraction error is reported and ends the whole check with false.
					ex.RaiseComponentError(addError);
					return false;
				}

                for (int i = 0; i < declared.Length; i++)
                {
                    if (declared[i] != 0)
                    {
                        // A later automaton that also defines this derivative is an error, whether
                        // the earlier result was true or false.
                        if (detected[i].HasValue)
                        {
                            addError.Invoke(string.Empty,
                                "The derivative of continuous variable \"" + continuousVariables[i].Name + "\" is specified in more than one automaton.",
                                Severity.Error, continuousVariables[i].Location);
                            detected[i] = false;
                        }
                        else if (declared[i] == componentReference.Automaton.Locations.Length)
                        {
                            // E.g. an automaton with 3 locations that defines x' in all 3 sets
                            // true; defining it in only 2 takes the error branch below.
                            detected[i] = true;
                        }
                        else
                        {
                            addError.Invoke(string.Empty,
                                "The derivative of continuous variable \"" + continuousVariables[i].Name + "\" is not specified in some of the locations of automaton \""
                                + componentReference.Automaton.Name + "\".",
                                Severity.Error, continuousVariables[i].Location);
                            detected[i] = false;
                        }
                    }
                }
            }

            bool result = true;
            for (int i = 0; i < detected.Length; i++)
            {
                // Still null means no automaton defined the derivative at all.
                if (!detected[i].HasValue)
                {
                    addError.Invoke(string.Empty,
                        "The derivative of continuous variable \"" + continuousVariables[i].Name + "\" is not specified.",
                        Severity.Error, continuousVariables[i].Location);
                    result = false;
                }
                else if (!detected[i]!.Value)
                    result = false;
            }

            return result;
		}
	}
}
