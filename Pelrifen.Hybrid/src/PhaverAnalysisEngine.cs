/*
 * Checks probability properties of stochastic hybrid models by handing a symbolic hybrid automaton
 * to the external PHAVer tool and running value iteration on the abstraction graph it writes. The
 * Analyze override preprocesses the model, which can yield several models, and for each one
 * repeats the four-argument Analyze while it refines the intervals of continuous parameters. That
 * Analyze collects properties, builds the automaton and calls InvokePhaverAndCalculateProbability
 * per property, which writes the model into a temporary folder, runs PHAVer through RunPhaver and
 * reads the graph back. FindPhaver must run first, because it sets the static useWsl flag that
 * TestPhaver and RunPhaver read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Pelrifen.Automaton;
using Pelrifen.Expressions;
using Pelrifen.ModelChecking;
using Pelrifen.Modularity;
using Pelrifen.StateSpace;

#pragma warning disable 1591

namespace Pelrifen.Hybrid
{
    /// <summary>
    /// An analysis engine for calling an external analysis tool for PHA.
    /// </summary>
    public sealed class PhaverAnalysisEngine : AnalysisEngine<NSHAModel, PhaverAnalysisEngine.AnalysisParams>
    {
        /// <summary>
        /// Returns the model's own parameters plus one interval-typed parameter for each sampling
        /// expression whose distribution lacks finite support. Experiments can then give such
        /// continuous draws as arrays of intervals, and those DoubleInterval[] values are what the
        /// refinement loop in Analyze later splits.
        /// </summary>
        protected override IEnumerable<IExperimentParameter> GetExperimentParameters(AnalysisParams analysisParameters, NSHAModel model)
        {
            string[] samplingParameterNames = model.AutomataNetwork
                .GetSamplingExpressionNames(pd => !pd.IsFiniteSupport);
            return model.Parameters.Concat(samplingParameterNames
                .Select(s => new ExperimentParameter(s, IntervalAbstractionTypeInfo.Instance)));
        }

        /// <summary>
        /// Preprocesses the model, then runs a refinement loop for each resulting model: extract
        /// labels with the current intervals, check restrictions and analyse. While the total
        /// interval count stays below IntervalRefinementBound, it splits the intervals whose last
        /// split moved the probability most. Returns null when preprocessing or a restriction check
        /// fails. A model whose label extraction fails is skipped, and the remaining per-model
        /// results are merged.
        /// </summary>
        protected override AnalysisDataSet Analyze(AnalysisParams analysisParams, NSHAModel model, int index, bool isLast, IExperiment[] modelParameters, OperationState operationState, IErrorHandler errors)
        {
            // Splits progress into two sub-states with the given relative weights: the first for
            // preprocessing and the second, subdivided below, for the per-model analysis.
            OperationState[] preprocessingState = operationState.Bind(1f, 99f);
            
            // The experiments are copied into an array, which is handed to the first
            // transformation as its Experiments value.
            IExperiment[] experiments = modelParameters.ToArray();
            // These identifiers are kept in locals because each is needed twice: once to build the
            // graph and once to look up that transformation's parameter object.
            Guid modelPreprocessingTransformation = new Guid("EFA1EAC4-3C59-44EE-8C2B-AB072CFDB278");
            Guid eliminateCommunicationsTransformation = new Guid("938E85C2-166C-4F42-BD1A-AF9B3F6608FC");
            Guid automataNetworkCompilation = new Guid("1368A6D0-059C-4268-AA13-D9F6FAF45C0C");
            Guid inlineFunctionsTransformation = new Guid("10D9051D-FA26-468F-B138-60F26C729037");
            // In the preprocessing chain the flattening transformation is listed only when
            // FlattenModel is set; otherwise Guid.Empty takes its slot.
            TransformationGraph preprocessing = new TransformationGraph(
                modelPreprocessingTransformation,
                eliminateCommunicationsTransformation,
                automataNetworkCompilation,
                analysisParams.FlattenModel 
                    ? new Guid("44BFD4AE-505E-4C93-AB6C-F74C6301C1E7") 
                    : Guid.Empty,
                new Guid("7889940B-1581-4F79-9EF5-23F080483EAF"),
                new Guid("CBBE1BF4-B8A4-469F-850C-10788D3A8157"),
                inlineFunctionsTransformation);
            // Returns a lookup from transformation identifier to parameter object. The values
            // below go to Execute through this lookup, so they are set before the call.
            Func<Guid, IParameterObject> preprocessingParameters = preprocessing.GetDefaultParameters();
            preprocessingParameters(modelPreprocessingTransformation).SetValue("Experiments", experiments);
            preprocessingParameters(eliminateCommunicationsTransformation).SetValue("IgnoreUnsupportedPatterns", true);
            preprocessingParameters(automataNetworkCompilation).SetValue("IgnoreGlobalNondeterminism", true);
            preprocessingParameters(inlineFunctionsTransformation).SetValue("InlineFunctions", true);
            
            // Execute may return several models, and the loop below analyses each one separately,
            // with its experiment read back from its tags.
            var processedModels = preprocessing.Execute(
                model,
                preprocessingParameters,
                preprocessingState[0],
                errors);
            
            // A null from preprocessing means failure, and the whole analysis then reports no
            // data.
            if (processedModels == null)
                return null;
            
            // A direct cast is used here, so a non-NSHAModel result throws instead of being
            // skipped.
            NSHAModel[] processedModels2 = Array.ConvertAll(processedModels, 
                m => (NSHAModel)m);
            
            // Each preprocessed model gets one progress sub-state of equal weight.
            OperationState[] modelState = preprocessingState[1].Bind(processedModels2.Length);
            List<AnalysisDataSet> dataSets = new List<AnalysisDataSet>();
            
            for (int i = 0; i < processedModels2.Length; i++)
            {
                // The seven restrictions listed are checked on every label-extracted model.
                // Failing any of them ends the whole analysis with null, not just this model.
                var restrain = new[]
                {
                    AutomatonComponents.NoBranchRewardsRestriction,
                    AutomatonComponents.NoExitRewardsRestriction,
                    AutomatonComponents.NoRateRewardsRestriction,
                    AutomatonComponents.NoRatesRestriction,
                    AutomatonComponents.NoFiniteDistributionsRestriction,
                    AutomatonComponents.NoInfiniteDistributionsRestriction,
                    AutomatonComponents.NoInputEnablingsRestriction,
                };
                // The second, per-model graph runs label extraction and then the inline-functions
                // transformation again, which has the same identifier as
                // inlineFunctionsTransformation.
                Guid extractLabelsTransformation = new Guid("CAE97978-4436-443A-BE7B-B5B1A1F869D4");
                var extractlabels = new[] { extractLabelsTransformation, new Guid("10D9051D-FA26-468F-B138-60F26C729037") };

                // Replaces the graph and its parameter lookup for this model. The label-extraction
                // settings made below persist across refinement iterations, and only Intervals is
                // overwritten each time.
                preprocessing = new TransformationGraph(extractlabels);//Started to build the graph from scratch

                preprocessingParameters = preprocessing.GetDefaultParameters();
                // A non-null IntervalProbability selects automatic interval abstraction, and
                // IsValid rejects combining it with refinement.
                preprocessingParameters(extractLabelsTransformation).SetValue("IntervalProbability", analysisParams.IntervalProbability);

                // Only parameter values of type DoubleInterval[] take part in refinement. Each
                // interval is paired with a score that starts at 0 and later holds how much the
                // probability changed when that interval was produced by a split. Example: an
                // experiment giving x two intervals, 0 to 1 and 1 to 2, yields x mapped to
                // [(first, 0), (second, 0)].
                IExperiment parameterValues = processedModels2[i].Tags.OfType<IExperiment>().FirstOrDefault();
                var intervalsDictionary = parameterValues == null
                    ? new Dictionary<string, List<MutablePair<DoubleInterval, double>>>() // No parameters; use empty dictionary
                    : parameterValues.Parameters
                        .Where(parameterName => parameterValues[parameterName].Value is DoubleInterval[])
                        .ToDictionary(
                            parameterName => parameterName, 
                            parameterName => ((DoubleInterval[])parameterValues[parameterName].Value)
                                .Select(di => MutablePair.Create(di, 0.0)).ToList());
                // Holds one data set per iteration. The last becomes the result and the earlier
                // ones are nested under it.
                var dataSetsList = new List<AnalysisDataSet>();
                // Holds the same MutablePair objects as the dictionary, so setting Item2 through
                // this list updates the scores there. At first it holds every interval; after a
                // split it holds only the new pieces.
                var subnodeInitialList = intervalsDictionary
                    .SelectMany(kvp => kvp.Value)
                    .ToList();
                
                // Starting at 1 makes every first score equal to 1 minus the first probability,
                // e.g. 1 - 0.3 = 0.7 for each initial interval.
                double previousProbability = 1;
                
                // The first iteration gets 0.49 of this model's progress. Without refinement
                // (bound 0) the loop runs once, so the remainder is weighted only 0.01. With
                // refinement the remainder, weighted 0.51, is halved again at the end of each
                // iteration.
                var refinementState = modelState[i].Bind(
                    0.49f, 
                    analysisParams.IntervalRefinementBound == 0 ? 0.01f : 0.51f);
                // aborted marks a failed label extraction, which drops this model's result.
                bool aborted = false;
                // j counts completed refinement steps; it picks the wording of diagnostic messages
                // and becomes the Iterations result.
                int j = 0;
                while (true)
                {
                    // The three iteration sub-states cover label extraction, the restriction check
                    // and the analysis, weighted 1, 1 and 98.
                    var state = refinementState[0].Bind(1f, 1f, 98f);
                    // With no interval parameters, the Intervals value is never set. Otherwise
                    // only the first item of each pair is passed, and the scores stay internal to
                    // this loop.
                    if (intervalsDictionary.Count != 0)
                    {
                        Dictionary<string, DoubleInterval[]> intervals = new Dictionary<string, DoubleInterval[]>();
                        foreach (var entry in intervalsDictionary)
                        {
                            intervals.Add(entry.Key, entry.Value.SelectArray(
                                entry => entry.Item1));
                        }
                        preprocessingParameters(extractLabelsTransformation).SetValue("Intervals", (IDictionary<string, DoubleInterval[]>)intervals);
                    }

                    // Runs the label-extraction graph on this model's preprocessed version, not on
                    // the previous iteration's output. Every iteration therefore starts from the
                    // same model and differs only in the intervals.
                    processedModels = preprocessing.Execute(
                        processedModels2[i],
                        preprocessingParameters,
                        state[0],
                        errors);
                    
                    // A failed extraction abandons this model only, and the outer loop moves on to
                    // the next one.
                    if (processedModels == null)
                    {
                        aborted = true;
                        break;
                    }

                    // The as-cast leaves null for any result that is not an NSHAModel, and the
                    // next check treats that like a failed extraction.
                    var restrainedModels1 = Array.ConvertAll(processedModels, 
                        m => m as NSHAModel);

                    if (restrainedModels1.Any(m => m == null))
                    {
                        aborted = true;
                        break;
                    }
                    
                    // Apply restrictions
                    if (!restrain.CheckRestrictions(restrainedModels1, state[1], errors))
                        return null;

                    // Analyses restrainedModels1[0] and gets back its data set together with the
                    // probability of its first property, which feeds the scores below.
                    var auxDataSet = Analyze(analysisParams, restrainedModels1[0], state[2], errors);

                    // A null result (cancellation, no usable property, or a failure) ends
                    // refinement, and data sets from earlier iterations are still reported.
                    if (auxDataSet == null) break;
                    // Each iteration's data set records the intervals it used, so every refinement
                    // stage can be read on its own.
                    auxDataSet.Value.Item1.AddResult(new AnalysisResult("Intervals", IntervalsToString(intervalsDictionary, analysisParams.CollectDiagnostics)));
                    // Counts intervals across all parameters; e.g. x with 3 and y with 2 gives 5,
                    // which is then compared with IntervalRefinementBound.
                    int numIntervals = intervalsDictionary.Sum(v => v.Value.Count);
                    auxDataSet.Value.Item1.AddResult(new AnalysisResult("Number of intervals", numIntervals));
                    dataSetsList.Add(auxDataSet.Value.Item1);

                    // CHECK INTERVAL REFINEMENT STOPPING CONDITION
                    if (numIntervals >= analysisParams.IntervalRefinementBound) break;

                    // PERFORM INTERVAL REFINEMENT
                    double currentProbability = auxDataSet.Value.Item2;
                    // Scores only the intervals produced by the previous step, using the drop in
                    // probability since then, clipped at 0. Example: 0.3 before and 0.25 now gives
                    // each new piece 0.05. Intervals that were not split keep their older score.
                    foreach (var entry in subnodeInitialList)
                    {
                        entry.Item2 = Math.Max(0, previousProbability - currentProbability);
                    }
                    // With diagnostics on, each iteration's probability and its scored intervals
                    // are logged as Info messages.
                    if (analysisParams.CollectDiagnostics)
                        errors.Add(new Error(string.Empty, FormattableString.Invariant($"Computed probability {currentProbability} with {(j == 0 ? "initial " : "refined ")}intervals {IntervalsToString(intervalsDictionary, analysisParams.CollectDiagnostics)}."), Severity.Info,
                            new DocumentLocation(processedModels2[i].OriginalDocument), PhaverComponents.PhaverAnalysisEngine));
                    // Emptied now and refilled with the pieces this step creates, which the next
                    // iteration then scores.
                    subnodeInitialList.Clear();
                    // Entries are (parameter name, index in its list, score). The list is kept
                    // sorted by ascending score and capped at IntervalRefinementStep, so it ends
                    // up holding the highest-scoring candidates.
                    List<(string, int, double)> intervalsToRefine = new List<(string, int, double)>();
                    foreach (var (nodeName, list) in intervalsDictionary)
                    {
                        for (int k = 0; k < list.Count; k++)
                        {
                            var probability = list[k].Item2;
                            // Intervals whose last split changed the probability by less than
                            // IntervalRefinementEpsilon are left alone; with epsilon 1e-3, a score
                            // of 0.0005 is skipped.
                            if (probability < analysisParams.IntervalRefinementEpsilon)
                                continue;
                            // Unbounded intervals have no finite width to divide into equal
                            // pieces, so they are never refined.
                            if (double.IsInfinity(list[k].Item1.LowerBound.Value))
                                continue;
                            if (double.IsInfinity(list[k].Item1.UpperBound.Value))
                                continue;
                            // Make sure the refinement step size is limited
                            int l = intervalsToRefine.Count - 1;
                            // Walks from the highest score down to the last entry with a lower
                            // score and inserts the candidate after it; an overfull list then
                            // drops its lowest entry at index 0. Example with step 2: [0.2, 0.5]
                            // plus 0.4 becomes [0.2, 0.4, 0.5], then [0.4, 0.5]. A tie is placed
                            // before the equal entry.
                            for (; l >= 0; l--)
                            {
                                if(intervalsToRefine[l].Item3 >= probability) continue;                          
                                intervalsToRefine.Insert(l + 1, (nodeName, k, probability));
                                if (intervalsToRefine.Count <= analysisParams.IntervalRefinementStep)
                                    break;
                                intervalsToRefine.RemoveAt(0);
                                break;
                            }
                            // A candidate that is not above any entry is kept only if the list
                            // still has room, and it then becomes the new lowest entry.
                            if (l == -1 && intervalsToRefine.Count < analysisParams.IntervalRefinementStep)
                                intervalsToRefine.Insert(0, (nodeName, k, probability));
                        }
                    }
                    // When nothing is worth splitting, refinement stops even below the bound.
                    if (intervalsToRefine.Count == 0)
                        break;

                    // Groups entries by parameter and, within one parameter, orders them by
                    // descending index. Splitting inserts new pieces after the split interval, so
                    // handling higher indices first keeps the pending lower indices valid.
                    // Example: refining indices 1 and 3 of x, 3 goes first and its insertions
                    // leave index 1 in place.
                    intervalsToRefine.Sort((e1, e2) => e1.Item1 == e2.Item1 ? -e1.Item2.CompareTo(e2.Item2) : e1.Item1.CompareTo(e2.Item1));
                    foreach (var entry in intervalsToRefine)
                    {
                        // interval keeps the original. The pair is changed in place to hold the
                        // first of IntervalRefinementFactor equal-width pieces, keeping the
                        // original lower bound.
                        var interval = intervalsDictionary[entry.Item1][entry.Item2].Item1;
                        intervalsDictionary[entry.Item1][entry.Item2].Item1 = new DoubleInterval(interval.LowerBound, new DoubleUpperBound(interval.LowerBound.Value + interval.Width / analysisParams.IntervalRefinementFactor, false));
                        subnodeInitialList.Add(intervalsDictionary[entry.Item1][entry.Item2]);
                        // Creates the remaining pieces and inserts them right after the first, in
                        // order. The last piece keeps the original upper bound, and each new piece
                        // starts with the parent's score. Example: factor 2 on 0 to 1 gives 0 to
                        // 0.5 and 0.5 to 1; factor 3 on 0 to 3 gives 0 to 1, 1 to 2 and 2 to 3.
                        for (int k = 1; k < analysisParams.IntervalRefinementFactor; k++)
                        {
                            DoubleLowerBound subIntervalLower = new DoubleLowerBound(interval.LowerBound.Value + interval.Width * ((double)k / analysisParams.IntervalRefinementFactor), true);
                            DoubleUpperBound subIntervalUpper = k == analysisParams.IntervalRefinementFactor - 1 ? interval.UpperBound : new DoubleUpperBound(interval.LowerBound.Value + interval.Width * ((double)(k + 1) / analysisParams.IntervalRefinementFactor), false);
                            MutablePair<DoubleInterval, double> newSubInterval = MutablePair.Create(new DoubleInterval(subIntervalLower, subIntervalUpper), intervalsDictionary[entry.Item1][entry.Item2].Item2);
                            subnodeInitialList.Add(newSubInterval);
                            intervalsDictionary[entry.Item1].Insert(entry.Item2 + k, newSubInterval);
                        }
                    }
                    // Half of the remaining refinement progress goes to the next iteration, so
                    // progress keeps moving however many steps follow.
                    refinementState = refinementState[1].Bind(0.5f, 0.5f);
                    // The probability just computed becomes the baseline against which the new
                    // pieces are scored in the next iteration.
                    previousProbability = currentProbability;
                    j++;
                }

                // A failed extraction drops this model's result, including data sets from earlier
                // iterations.
                if (aborted)
                    continue;

                // If the last iteration completed its share, the unused refinement share is
                // completed too, so this model's progress reaches its end.
                if (refinementState[0].Progress == 1)
                    refinementState[1].Progress = 1;
                refinementState[1].MarkCompleted();

                // Only the last iteration's data set is reported. With more than one iteration,
                // the earlier ones are nested under it in an Interval refinement set, labelled
                // Initial intervals, Refinement 1, and so on.
                if (dataSetsList.Count > 0)
                {
                    AnalysisDataSet lastDataSet = dataSetsList[^1];
                    if (dataSetsList.Count != 1)
                    {
                        var refinedDataSet = new AnalysisDataSet("Interval refinement");
                        refinedDataSet.AddResult(new AnalysisResult("Iterations", j));
                        for (int k = 0; k < dataSetsList.Count - 1; k++)
                        {
                            AnalysisDataSet dataSet = new AnalysisDataSet((k == 0 ? "Initial intervals" : FormattableString.Invariant($"Refinement {k}")),
                                dataSetsList[k].Results,
                                dataSetsList[k].DataSets);
                            refinedDataSet.AddDataSet(dataSet.MakeLabelledDataSet(true));
                        }
                        lastDataSet.AddDataSet(refinedDataSet);
                    }
                    dataSets.Add(lastDataSet);
                }
            }

            // Merges the per-model data sets under the name of the original document.
            return dataSets.Merge(model.OriginalDocument.Name);
        }

        /// <summary>
        /// Renders intervals as "name = {i1, i2}, other = {...}" using the invariant culture. With
        /// collectDiagnostics, each interval is followed by " @ " and its score.
        /// </summary>
        private static string IntervalsToString(Dictionary<string, List<MutablePair<DoubleInterval, double>>> intervals, bool collectDiagnostics)
        {
            StringBuilder ret = new StringBuilder();
            bool first = true;
            foreach (var entry in intervals)
            {
                if (first) first = false;
                else ret.Append(", ");
                ret.Append(entry.Key).Append(" = {");
                ret.Append(entry.Value.Select(e => e.Item1.ToString(System.Globalization.CultureInfo.InvariantCulture) + (collectDiagnostics ? " @ " + e.Item2.ToString(System.Globalization.CultureInfo.InstalledUICulture) : string.Empty)).Implode(", "));
                ret.Append('}');
            }
            return ret.ToString();
        }

        /// <summary>
        /// The same identifier tags this engine's component error handler and its diagnostic
        /// messages.
        /// </summary>
        public override Guid Id => PhaverComponents.PhaverAnalysisEngine;

        public override string Name => "prohver";

        public override string Description => "Model checking of SHA using PHAVer";

        protected override string AnalysisStatusString => "Preparing model checking...";

        /// <summary>
        /// Analyses one model: turns its properties into PHAVer properties, builds the symbolic
        /// hybrid automaton once, then handles each property in turn. Returns the data set with the
        /// first property's probability, NaN if that property produced none. Returns null when
        /// cancelled, when PHAVer is needed but not found, when no property is usable, when the
        /// automaton cannot be built, or when no result set was produced.
        /// </summary>
        private static (AnalysisDataSet, double)? Analyze(AnalysisParams analysisParameters, NSHAModel model, OperationState operationState, IErrorHandler errors)
        {
            if (operationState.CancellationToken.IsCancellationRequested)
                return null;

            ComponentErrorHandler ceh = errors.GetComponentErrorHandler(PhaverComponents.PhaverAnalysisEngine);
            // The three progress sub-states cover property preprocessing, automaton generation and
            // the PHAVer work for all properties, weighted 1, 9 and 90.
            OperationState[] states = operationState.Bind(1.0f, 9f, 90f);

            // Comma-separated text of the experiments tagged on the model. It appears in status
            // messages and names the returned data set.
            string experimentString = model.Tags.OfType<IExperiment>()
                .Select(experiment => experiment.ToString(CultureInfo.InvariantCulture)).Implode(",");
            string experimentStatusString = string.IsNullOrEmpty(experimentString) ? string.Empty : " for " + experimentString;
            DocumentLocation modelLocation = new DocumentLocation(model.OriginalDocument);
      
            // PHAVer output options taken from the parameters and passed to ToPhaver for every
            // property.
            var config = new PhaverOutputConfiguration
            {
                WeightPrecision = analysisParameters.WeightPrecision,
                TimeBoundPartitioning = analysisParameters.TimeBoundPartitioning,
                NoCheapContainReturnOthers = analysisParameters.NoCheapContainReturnOthers,
                NoPartitionCheckRelevanceDuring = analysisParameters.NoPartitionCheckRelevanceDuring
            };

            string phaverPath = null;
            // PHAVer is needed only when neither an output model file nor an input graph file is
            // given. FindPhaver reports its own failure, so a null needs no further message here.
            if (analysisParameters.OutputModelFile == null && analysisParameters.InputGraphFile == null)
            {
                phaverPath = FindPhaver(ceh.GetLocationErrorHandler(modelLocation));
                if (phaverPath == null)
                    return null;
            }

            // PROPERTIES PREPROCESSING

            {
                states[0].Status = "Preprocessing properties" + experimentStatusString + "...";

                // Avoid and target expressions share one deduplicated table of at most 64 entries.
                // Each property stores the indices of its two expressions, and the table goes to
                // the automaton builder. Example: avoid A/target B and avoid A/target C give the
                // table [A, B, C] and indices (0, 1) and (0, 2).
                Dictionary<Expression, int> avoidTargetExpressionToIndex = new Dictionary<Expression, int>();
                Expression[] avoidTargetExpressions = new Expression[64];
                List<PhaverProperty> properties = new List<PhaverProperty>();
                foreach (Property property in model.Properties)
                {
                    // A null means the property cannot be expressed for PHAVer, so it is skipped
                    // with a warning rather than failing the analysis.
                    PhaverProperty newProperty = PhaverProperty.IsCompatible(property);
                    if (newProperty == null)
                    {
                        ceh(string.Empty, "Skipping unsupported property \"" + property.Name + "\".", Severity.Warning, property.Location);
                        continue;
                    }
                    // A property equal to one already collected is not added again.
                    if (properties.Contains(newProperty))
                        continue;

                    if (!avoidTargetExpressionToIndex.ContainsKey(newProperty.AvoidExpression))
                    {
                        if (avoidTargetExpressionToIndex.Count == 64)
                        {
                            ceh(string.Empty, "Cannot check more than 64 different atomic propositions at once, skipping property \"" + property.Name + "\".", Severity.Warning, property.Location);
                            continue;
                        }
                        avoidTargetExpressions[avoidTargetExpressionToIndex.Count] = newProperty.AvoidExpression;
                        avoidTargetExpressionToIndex.Add(newProperty.AvoidExpression, avoidTargetExpressionToIndex.Count);
                    }
                    newProperty.SetAvoidExpressionIndex(avoidTargetExpressionToIndex[newProperty.AvoidExpression]);
                    // If the table fills up at this point, the avoid expression registered above
                    // for this property remains in the table even though the property is skipped.
                    if (!avoidTargetExpressionToIndex.ContainsKey(newProperty.TargetExpression))
                    {
                        if (avoidTargetExpressionToIndex.Count == 64)
                        {
                            ceh(string.Empty, "Cannot check more than 64 different atomic propositions at once, skipping property \"" + property.Name + "\".", Severity.Warning, property.Location);
                            continue;
                        }
                        avoidTargetExpressions[avoidTargetExpressionToIndex.Count] = newProperty.TargetExpression;
                        avoidTargetExpressionToIndex.Add(newProperty.TargetExpression, avoidTargetExpressionToIndex.Count);
                    }
                    newProperty.SetTargetExpressionIndex(avoidTargetExpressionToIndex[newProperty.TargetExpression]);
                    properties.Add(newProperty);
                }

                // Trims the table to the entries in use, so its length equals the number of
                // distinct expressions.
                Array.Resize(ref avoidTargetExpressions, avoidTargetExpressionToIndex.Count);

                states[0].Progress = 1.0f;
                states[0].MarkCompleted();

                // This error is also reached when every property was skipped as unsupported or
                // over the limit.
                if (properties.Count == 0)
                {
                    ceh(string.Empty, "No properties to check.", Severity.Error, modelLocation);
                    return null;
                }

               // In the file modes only one property is handled. The extra ones are dropped after
               // an error message, but the run goes on.
               if (analysisParameters.OutputModelFile != null || analysisParameters.InputGraphFile != null) 
                 {
                        if (properties.Count != 1)
                        {
                            ceh(string.Empty, "An output model file or input graph file is specified, ignoring all properties except for \"" + properties[0].Name + "\".", Severity.Error, modelLocation);
                            properties.RemoveRange(1, properties.Count - 1);
                        }
                    }
                

                // One stopwatch times automaton generation and then each property's PHAVer run and
                // analysis.
                Stopwatch watch = new Stopwatch();

                // Has room for the automaton set plus one set per property.
                var results = new List<AnalysisDataSet>(properties.Count + 1);

                // COMPUTE NHA

                SymbolicAutomaton automaton = null;

                // With no files, the code builds the automaton, runs PHAVer and loads its graph.
                // With an output model file, it builds and writes the model without running
                // PHAVer. With only an input graph file, it skips both and loads that graph. With
                // both files, it writes the model and analyses the given graph. Only the
                // input-graph-only mode leaves automaton null.
                if (analysisParameters.OutputModelFile != null || analysisParameters.InputGraphFile == null)
                {
                    states[1].Status = "Generating hybrid automaton" + experimentStatusString + "...";
                    watch.Start();
                    // The avoid/target table is passed in here, and the indices stored on each
                    // property are later handed to ToPhaver together with this automaton.
                    automaton = SymbolicAutomaton.FromAutomataNetwork(
                        model.AutomataNetwork,
                        avoidTargetExpressions,
                        states[1],
                        ceh);
                    watch.Stop();

                    // A null automaton has already been reported through ceh, and the whole model
                    // fails.
                    if (automaton == null)
                        return null;

                    ceh(String.Empty, FormattableString.Invariant($"Obtained hybrid automaton with {automaton.Locations.Length} locations{experimentStatusString}."), Severity.Info, modelLocation);
                    
                    var automatonResults = new List<AnalysisResult>();
                    automatonResults.Add(new AnalysisResult("Locations", automaton.Locations.Length));
                    // Edge and target counts walk every location and edge, so they are computed
                    // only when diagnostics are collected.
                    if (analysisParameters.CollectDiagnostics)
                    {
                        automatonResults.Add(new AnalysisResult("Edges", automaton.Locations.Sum(loc => loc.Edges.Length)));
                        automatonResults.Add(new AnalysisResult("Targets", automaton.Locations.Sum(loc => loc.Edges.Sum(edge => edge.Branches.Length))));
                    }
                    automatonResults.Add(new AnalysisResult("Time", watch.Elapsed.TotalSeconds, "s"));
                    results.Add(new AnalysisDataSet("Hybrid automaton", automatonResults.ToArray()));
                    
                }            
                else
                {
                    // In input-graph-only mode the automaton stage is skipped, but its progress is
                    // still completed.
                    states[1].Progress = 1;
                    states[1].MarkCompleted();
                }

                // COMMUNICATE WITH PHAVER

                double probability = double.NaN;
                // Each property gets one progress sub-state of equal weight.
                OperationState[] propertyStates = states[2].Bind(properties.Count);
                for (int i = 0; i < properties.Count; i++)
                {
                    // Time-bound partitioning needs a time bound, so untimed properties get a
                    // warning while the option still goes into config.
                    if (config.TimeBoundPartitioning != 0)
                    {
                        if (!properties[i].TimeBound.HasValue)
                            ceh(string.Empty, "Property \"" + properties[i].Name + "\" is not time-bounded, time-bound partitioning has no effect.", Severity.Warning, modelLocation);
                    }

                    // The task asks for the probability of the Goal label, minimised or maximised
                    // according to the property.
                    PropertyAnalysisTask task = PropertyAnalysisTask.Probability(
                        properties[i].Name, null, "Goal", properties[i].MinMax, analysisParameters.CollectDiagnostics);

                    // Value iteration uses the convergence epsilon, its relative or absolute mode,
                    // and the iteration cap from the parameters, where a cap of 0 means unlimited.
                    ValueIteration.AddValueIteration(
                        task, analysisParameters.ConvergenceEpsilon,
                        analysisParameters.IsRelativeEpsilon,
                        analysisParameters.MaximumValueIterationCount,
                        false);

                    // S0 is added when P0 precomputation is on, and also for maximum-probability
                    // properties whenever P1 is on. A P1 run for a maximum therefore has S0 as
                    // well.
                    if (analysisParameters.EnableProb0Precomputation || 
                        properties[i].MinMax == NondeterminismResolution.Maximum && analysisParameters.EnableProb1Precomputation)
                        Precomputations.AddS0Precomputation(task, "S0");

                    if (analysisParameters.EnableProb1Precomputation)
                        Precomputations.AddS1Precomputation(task, "S1");

                    // Restart clears the automaton timing, so each property's Time covers only its
                    // own PHAVer run and analysis.
                    watch.Restart();

                    var resultTuple = InvokePhaverAndCalculateProbability(
                        automaton, properties[i], config, phaverPath,
                        task, experimentStatusString, analysisParameters.OutputModelFile,
                        analysisParameters.OverwriteOutput, analysisParameters.InputGraphFile,
                        modelLocation, propertyStates[i], ceh);
                    
                    watch.Stop();

                    // A failed property stops the remaining ones, but the results gathered so far
                    // are still returned.
                    if (resultTuple == null)
                        break;
                    
                    // Only the first property's probability is returned, and interval refinement
                    // uses it as its measure.
                    if (i == 0)
                        probability = resultTuple.Value.Item2;

                    resultTuple.Value.Item1.AddResult(new AnalysisResult("Time", watch.Elapsed.TotalSeconds, "s"));
                    results.Add(resultTuple.Value.Item1);
                }

                // The result set is named after the experiment, or left unnamed when there is
                // none.
                if (results.Count > 0)
                    return (new AnalysisDataSet(
                        string.IsNullOrEmpty(experimentString) ? String.Empty : "Experiment " + experimentString, null, results), probability);
                return null;
            }
        }

        /// <summary>
        /// Writes the PHAVer model for one property into a fresh temporary folder and optionally
        /// copies it to the output file. It then runs PHAVer to produce the graph, loads that graph
        /// or the given input graph, and computes the probability. Returns the property's data set
        /// and probability, NaN when none was computed (as in output-only mode), or null after a
        /// reported error.
        /// </summary>
        private static (AnalysisDataSet, double)? InvokePhaverAndCalculateProbability(
            SymbolicAutomaton symbolicAutomaton,
            PhaverProperty property,
            PhaverOutputConfiguration config,
            String phaverPath,
            PropertyAnalysisTask task,
            String statusExperimentString,
            FileInfo outputModelFile,
            bool overwriteOutputModelFile,
            FileInfo inputGraphFile,
            ILocation documentLocation,
            OperationState operationState,
            ComponentErrorHandler ceh)
        {
            // The four progress sub-states cover writing the model, running PHAVer, loading the
            // graph and computing, weighted 1, 89, 1 and 9.
            OperationState[] states = operationState.Bind(1f, 89f, 1f, 9f);
            LocationErrorHandler leh = ceh.GetLocationErrorHandler(documentLocation);
            // A fresh GUID-named folder per call keeps repeated runs apart, so the fixed file
            // names below cannot clash with earlier runs.
            string tempFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

            try
            {
                Directory.CreateDirectory(tempFolder);
            }
            catch 
            { 
                ceh(String.Empty, "Error creating temporary folder.", Severity.Error, documentLocation);
                return null;
            }

            try
            {
                AnalysisDataSet dataSet = new AnalysisDataSet(property.Name);

                // The model takes the output file's base name with spaces replaced by underscores,
                // or "model" when there is no output file. The graph file gets the same base name
                // with the .graph extension.
                string modelName = outputModelFile == null ? "model" : Path.GetFileNameWithoutExtension(outputModelFile.FullName).Replace(' ', '_');

                string phaverModelFile = Path.Combine(tempFolder, modelName + ".phaver");
                string phaverGraphFile = Path.Combine(tempFolder, modelName + ".graph");

                // The model file is written whenever the automaton was built, i.e. in every mode
                // except input-graph-only.
                if (outputModelFile != null || inputGraphFile == null)
                {
                    //DONE WITH SYMBOLIC AUTOMATON, AND PREPARING THE INPUT FOR PHAVER
                    
                    states[0].Status = $"Generating PHAVer model for property \"{property.Name}\"{statusExperimentString}...";

                    try
                    {
                        // ToPhaver receives only the graph file's name, not its path. PHAVer runs
                        // with the temporary folder as its working directory, which is where that
                        // graph file is later read from.
                        using (FileStream fileStream = File.Open(phaverModelFile, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
                        {
                            using (var streamWriter = new StreamWriter(fileStream))
                            {
                                var styleTextStream = new StreamWriterTextStream(streamWriter);
                                symbolicAutomaton.ToPhaver(styleTextStream, config,
                                    property.AvoidExpressionIndex, property.TargetExpressionIndex,
                                    property.TimeBound, Path.GetFileName(phaverGraphFile));
                            }
                        }

                        // The copy happens only after writing succeeded, so a failed write leaves
                        // no output file. An existing file is replaced only when OverwriteOutput
                        // is set.
                        if (outputModelFile != null)
                        {
                            // Refresh reloads the file state, since FileInfo caches whether the
                            // file exists.
                            outputModelFile.Refresh();
                            if (outputModelFile.Exists)
                            {
                                if (overwriteOutputModelFile)
                                {
                                    try
                                    {
                                        outputModelFile.Delete();
                                    }
                                    catch (Exception e)
                                    {
                                        leh(String.Empty, "Error deleting existing output model file: " + e.Message, Severity.Error);
                                        return null;
                                    }
                                }
                                else
                                {
                                    leh(String.Empty, "The specified output model file already exists.", Severity.Error);
                                    return null;
                                }
                            }

                            try
                            {
                                File.Copy(phaverModelFile, outputModelFile.FullName);
                            }
                            catch (Exception e)
                            {
                                leh(String.Empty, "Error creating output model file: " + e.Message, Severity.Error);
                                return null;
                            }

                            // The data set records where the model was written, because in
                            // output-only mode it carries no probability.
                            dataSet.AddResult(new AnalysisResult("Output model file", outputModelFile.FullName));
                        }
                        states[0].Progress = 1;
                    }
                    
                    catch (SymbolicErrorException e)
                    {
                        // Errors raised while turning the automaton into PHAVer syntax carry their
                        // own identifier, which is reported as it is.
                        ceh(e.Identifier, e.Message, Severity.Error, documentLocation);
                        return null;
                    }
                    catch (IOException)
                    {
                        ceh(String.Empty, "Error writing PHAVer model to file.", Severity.Error, documentLocation);
                        return null;
                    }
                    finally
                    {
                        // The stage is marked complete on success and failure alike, while
                        // Progress is set to 1 only on success.
                        states[0].MarkCompleted();
                    }
                }
                else
                {
                    states[0].Progress = 1;
                    states[0].MarkCompleted();
                }

                // COMMUNICATE WITH PHAVER AND READ OUTPUT

                AnalysisDataSet reachabilityDataSet = new AnalysisDataSet("Hybrid reachability");

                // PHAVer runs only when neither file is given.
                if (outputModelFile == null && inputGraphFile == null)
                {
                    states[1].Status = $"Running PHAVer for property \"{property.Name}\"{statusExperimentString}...";
                    try
                    {
                        var innerWatch = Stopwatch.StartNew();

                        // The property name and experiment text are escaped so braces in them
                        // survive string.Format. The doubled braces leave a {0} slot that
                        // RunPhaver fills with its progress word or dot count.
                        bool success = RunPhaver(phaverPath, phaverModelFile, $"Running PHAVer for property \"{Utilities.EscapeFormatString(property.Name)}\"{Utilities.EscapeFormatString(statusExperimentString)} ({{0}})...", states[1], leh, out long peakWorkingSet);
                        if (!success)
                            return null;

                        innerWatch.Stop();

                        reachabilityDataSet.AddResult(new AnalysisResult("Time", innerWatch.Elapsed.TotalSeconds, "s"));
                        // The peak working set that RunPhaver sampled during the run is reported
                        // in bytes.
                        reachabilityDataSet.AddResult(new AnalysisResult("Peak memory", peakWorkingSet, "B"));

                        states[1].Progress = 1;
                    }
                    finally
                    {
                        states[1].MarkCompleted();
                    }
                }
                else
                {
                    states[1].Progress = 1;
                    states[1].MarkCompleted();
                }
                // COMPUTE FINAL PROBABILITY

                double probability = double.NaN;
                // A graph is loaded unless this is output-only mode. It is either PHAVer's output
                // from this run or the given input graph file.
                if (outputModelFile == null || inputGraphFile != null)
                {
                    states[2].Status = $"Loading abstraction {(inputGraphFile == null ? "computed by PHAVer" : "from file")} for property \"{property.Name}\"{statusExperimentString}...";

                    // LOAD STATE SPACE GRAPH

                    Pelrifen.StateSpace.StateSpace stateSpace;
                    try
                    {
                        if (inputGraphFile != null)
                        {
                            // The input graph path replaces the path where PHAVer's output would
                            // otherwise have been.
                            phaverGraphFile = inputGraphFile.FullName;
                            reachabilityDataSet.AddResult(new AnalysisResult("Input graph file", phaverGraphFile));
                        }

                        using (FileStream fileStream = File.Open(phaverGraphFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            using (StreamReader streamReader = new StreamReader(fileStream))
                            {
                                // A null from the parser has already been reported through leh.
                                stateSpace = PhaverGraph.Parse(streamReader, leh);
                                if (stateSpace == null) 
                                    return null;
                            }
                        }
                        leh(String.Empty, FormattableString.Invariant($"Obtained abstraction MDP with {stateSpace.StateCount} states, {stateSpace.TransitionCount} transitions and {stateSpace.BranchCount} branches."), Severity.Info);

                        reachabilityDataSet.AddResult(new AnalysisResult("States", stateSpace.StateCount));
                        reachabilityDataSet.AddResult(new AnalysisResult("Transitions", stateSpace.TransitionCount));
                        reachabilityDataSet.AddResult(new AnalysisResult("Branches", stateSpace.BranchCount));

                        states[2].Progress = 1;
                    }
                    catch (IOException)
                    {
                        // The message says which file failed to read: PHAVer's output or the input
                        // graph.
                        ceh(String.Empty, "Error reading " + (inputGraphFile == null ? "PHAVer output" : "input graph") + " file.", Severity.Error, documentLocation);
                        return null;
                    }
                    finally
                    {
                        states[2].MarkCompleted();
                    }

                    if (reachabilityDataSet.Results.Any())
                        dataSet.AddDataSet(reachabilityDataSet);

                    // COMPUTE PROPERTY

                    states[3].Status = $"Calculating probability for property \"{property.Name}\"{statusExperimentString}...";

                    // These are the precomputations the four-argument Analyze registered on the
                    // task; each is null when not enabled.
                    Precomputations.S0PrecomputationConfiguration s0Config = Precomputations.GetS0Precomputation(task);
                    Precomputations.S1PrecomputationConfiguration s1Config = Precomputations.GetS1Precomputation(task);

                    // There is one sub-state per precomputation present plus one for value
                    // iteration; e.g. S0 and S1 both on gives 3.
                    OperationState[] propertyState = states[3].Bind(((s0Config != null) ? 1 : 0) + ((s1Config != null) ? 1 : 0) + 1);
                    string prs = $"Calculating probability for property \"{Utilities.EscapeFormatString(property.Name)}\"{Utilities.EscapeFormatString(statusExperimentString)} ({{0}})...";


                    int propertyStateIndex = 0;
                    AnalysisDataSet precomputationDataSet = null;
                    if (s0Config != null || s1Config != null)
                        dataSet.AddDataSet(precomputationDataSet = new AnalysisDataSet("Precomputations"));

                    bool avoidStatesKeyEmpty = false;
                    if (s0Config != null)
                    {
                        // Marks the probability-0 states under S0Key. If state 0 carries that key,
                        // the answer is 0 and value iteration is skipped. Otherwise those states
                        // become the task's avoid states and the S0 step is removed from the task.
                        Precomputations.ComputeSMax0(task, stateSpace, prs, precomputationDataSet, propertyState[propertyStateIndex++]);
                        avoidStatesKeyEmpty = stateSpace.GetAtomicPropositionValue(s0Config.S0Key, 0);
                        task.AvoidStatesKey = s0Config.S0Key;
                        Precomputations.RemoveS0Precomputation(task);
                    }

                    // The remaining sub-states are completed so that progress still reaches the
                    // end.
                    if (avoidStatesKeyEmpty)
                    {
                        for (int i = propertyStateIndex; i < propertyState.Length; i++)
                        {
                            propertyState[i].Progress = 1;
                            propertyState[i].MarkCompleted();
                        }
                        probability = 0;
                    }
                    else
                    {
                        bool targetStatesKeyFull = false;
                        if (s1Config != null)
                        {
                            // Does the same for probability-1 states: if state 0 carries S1Key,
                            // the answer is 1 and value iteration is skipped. Otherwise those
                            // states become the task's target.
                            Precomputations.ComputeSMax1(task, stateSpace, prs, precomputationDataSet, propertyState[propertyStateIndex++]);
                            targetStatesKeyFull = stateSpace.GetAtomicPropositionValue(s1Config.S1Key, 0);
                            task.TargetStatesKey = s1Config.S1Key;
                            Precomputations.RemoveS1Precomputation(task);
                        }

                        if (targetStatesKeyFull)
                        {
                            for (int i = propertyStateIndex; i < propertyState.Length; i++)
                            {
                                propertyState[i].Progress = 1;
                                propertyState[i].MarkCompleted();
                            }

                            probability = 1;
                        }
                        else
                        {
                            // Value iteration returns an interval, and its lower end is reported;
                            // a null result gives NaN.
                            DoubleInterval? interval = ValueIteration.IterateUnbounded(
                                task, stateSpace, dataSet, prs, leh, propertyState[propertyStateIndex++]);

                            probability = interval.HasValue ? interval.Value.LowerBound.Value : double.NaN;
                        }
                    }

                    // The Probability result is attached only when a number was computed.
                    if (!double.IsNaN(probability))
                        dataSet = dataSet.MakePropertyDataSet(new AnalysisResult("Probability", probability));
                }
                else
                {
                    // In output-only mode, loading and computing are skipped and NaN is returned
                    // as the probability.
                    states[2].Progress = 1;
                    states[2].MarkCompleted();

                    states[3].Progress = 1;
                    states[3].MarkCompleted();
                }

                return (dataSet, probability);
            }
            finally
            {
                // CLEANUP
                try
                {
                    // Removes the temporary folder and its files on every exit after it was
                    // created; a failed deletion is ignored.
                    Directory.Delete(tempFolder, true);
                }
                catch { }

                // operationState is completed here, after every path through the sub-states above.
                operationState.MarkCompleted();
            }
        }


        /// <summary>
        /// Tries to find the location of the PHAVer executable based on the current operating system and
        /// whether it is 32 or 64 bit. Will try to find PHAVer in the working directory and application base
        /// directory.
        /// </summary>
        /// <returns>The location of the PHAVer executable, or null if it was not found, in which case an
        /// error message is reported once via <paramref name="leh"/>.</returns>
        private static String FindPhaver(LocationErrorHandler leh)
        {
            // On Windows PHAVer runs inside WSL, so WSL must respond first. Success sets the
            // process-wide useWsl flag read by TestPhaver and RunPhaver.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                if (!TestWsl())
                {
                    if (!phaverNotFoundReported)
                    {
                        leh(string.Empty, "Running PHAVer on Windows requires a working installation of the Windows Subsystem for Linux.", Severity.Error);
                        phaverNotFoundReported = true;
                    }
                    return null;
                }
                useWsl = true;
            }
            else if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                // Any operating system other than Windows and Linux is rejected.
                if (!phaverNotFoundReported)
                {
                    leh(string.Empty, "PHAVer can only run on Linux or on Windows via the Windows Subsystem for Linux.", Severity.Error);
                    phaverNotFoundReported = true;
                }
                return null;
            }

            try
            {
                // Application base directory
                String appBaseDirectory = AppContext.BaseDirectory;
                // The executable name follows the OS bitness, e.g. phaver-64 on a 64-bit system.
                // The application base directory is searched before the current directory.
                String phaverExe = "phaver-" + (Environment.Is64BitOperatingSystem ? "64" : "32");
                String phaverPath = Path.Combine(appBaseDirectory, phaverExe);
                if (!File.Exists(phaverPath))
                {
                    // Current working directory
                    phaverPath = Path.Combine(Environment.CurrentDirectory, phaverExe);
                }

                if (File.Exists(phaverPath))
                {
                    // The found location is reported once per process through the static flag.
                    if (!phaverLocationReported)
                    {
                        leh(String.Empty, "Found PHAVer at \"" + phaverPath + "\".", Severity.Info);
                        phaverLocationReported = true;
                    }

                    // A found file is returned only if TestPhaver confirms that it runs and is the
                    // expected build.
                    return !TestPhaver(phaverPath, leh) ? null : phaverPath;
                }
            }
            catch { }

            // Exceptions during the search fall through to this not-found report, which, like the
            // others, is shown once per process.
            if (!phaverNotFoundReported)
            {
                leh(String.Empty, "Cannot find PHAVer.", Severity.Error);
                leh(String.Empty, PhaverDownloadMessage, Severity.Info);
                phaverNotFoundReported = true;
            }

            return null;
        }

        //FindPhaver extra checks based on OS
        private static bool TestWsl()
        {
            // Runs echo OK inside WSL and succeeds only if standard output is exactly "OK". Any
            // start failure or other output counts as WSL being unusable. Output lines are
            // appended without separators.
            using (Process process = new Process())
            {
                StringBuilder stdOutBuilder = new StringBuilder();
                StringBuilder stdErrBuilder = new StringBuilder();
                object lockObj = new object();

                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.UseShellExecute = false;

                process.StartInfo.FileName = "wsl.exe";
                process.StartInfo.ArgumentList.Add("--exec");
                process.StartInfo.ArgumentList.Add("echo");
                process.StartInfo.ArgumentList.Add("OK");

                process.StartInfo.RedirectStandardInput = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;
                // Output arrives on pool threads, so the builders are guarded by lockObj.
                process.OutputDataReceived += (sender, e) => { if (e.Data != null) { lock (lockObj) stdOutBuilder.Append(e.Data); } };
                process.ErrorDataReceived += (sender, e) => { if (e.Data != null) { lock (lockObj) stdErrBuilder.Append(e.Data); } };

                try
                {
                    process.Start();
                }
                catch
                {
                    return false;
                }

                process.BeginErrorReadLine();
                process.BeginOutputReadLine();
                // After 10 s the process is killed and reading is cancelled. The unbounded wait
                // that follows lets the process end.
                if (!process.WaitForExit(10 * 1000))
                {
                    try { process.Kill(); }
                    catch { }
                    try { process.CancelOutputRead(); process.CancelErrorRead(); }
                    catch { }
                }
                process.WaitForExit();

                string stdOut;
                string stdErr;
                lock (lockObj)
                {
                    stdOut = stdOutBuilder.ToString();
                    stdErr = stdErrBuilder.ToString();
                }

                return stdOut == "OK";
            }
        }

        private static String TranslatePathToWsl(String path)
        {
            // Asks wslpath inside WSL to map a Windows path to its path as seen from WSL. Returns
            // null only if wsl.exe cannot start. After the 2.5 s timeout, whatever output arrived
            // is returned, which may be empty.
            using (Process process = new Process())
            {
                StringBuilder stdOutBuilder = new StringBuilder();
                StringBuilder stdErrBuilder = new StringBuilder();
                object lockObj = new object();

                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.UseShellExecute = false;

                process.StartInfo.FileName = "wsl.exe";
                process.StartInfo.ArgumentList.Add("--exec");
                process.StartInfo.ArgumentList.Add("wslpath");
                process.StartInfo.ArgumentList.Add(path);

                process.StartInfo.RedirectStandardInput = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;
                process.OutputDataReceived += (sender, e) => { if (e.Data != null) { lock (lockObj) stdOutBuilder.Append(e.Data); } };
                process.ErrorDataReceived += (sender, e) => { if (e.Data != null) { lock (lockObj) stdErrBuilder.Append(e.Data); } };

                try
                {
                    process.Start();
                }
                catch
                {
                    return null;
                }

                process.BeginErrorReadLine();
                process.BeginOutputReadLine();

                if (!process.WaitForExit(2500))
                {
                    try { process.Kill(); }
                    catch { }
                    try { process.CancelOutputRead(); process.CancelErrorRead(); }
                    catch { }
                }
                process.WaitForExit();

                string stdOut;
                string stdErr;
                lock (lockObj)
                {
                    stdOut = stdOutBuilder.ToString();
                    stdErr = stdErrBuilder.ToString();
                }

                return stdOut;
            }
        }

        /// <summary>
        /// Tests if the given PHAVer executable is usable by esentially just calling it with
        /// no parameters.
        /// </summary>
        /// <param name="phaverPath">The location of the PHAVer executable to use</param>
        /// <param name="leh">An error handler to use for error reporting.</param>
        /// <returns>True if PHAVer ran and displayed the usage screen, false otherwise.</returns>
        private static Boolean TestPhaver(String phaverPath, LocationErrorHandler leh, bool retry=true)
        {
            // Under WSL, wsl.exe --exec runs the translated executable path. The working directory
            // is the executable's folder in both cases.
            using (Process process = new Process())
            {
                StringBuilder stdOutBuilder = new StringBuilder();
                StringBuilder stdErrBuilder = new StringBuilder();
                object lockObj = new object();

                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.UseShellExecute = false;

                if (useWsl)
                {
                    process.StartInfo.FileName = "wsl.exe";
                    process.StartInfo.ArgumentList.Add("--exec");

                    String translatedPath = TranslatePathToWsl(phaverPath);
                    if (translatedPath == null)
                    {
                        leh(string.Empty, "Error starting WSL to run PHAVer.", Severity.Error);
                        return false;
                    }
                    process.StartInfo.ArgumentList.Add(translatedPath);
                }
                else
                {
                    process.StartInfo.FileName = phaverPath;
                }

                process.StartInfo.WorkingDirectory = Path.GetDirectoryName(phaverPath);

                process.StartInfo.RedirectStandardInput = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;
                process.OutputDataReceived += (sender, e) => {  if (e.Data != null) {  lock (lockObj) stdOutBuilder.Append(e.Data); } };
                process.ErrorDataReceived += (sender, e) => {  if (e.Data != null) {  lock(lockObj) stdErrBuilder.Append(e.Data); } };
                try
                {
                    process.Start();
                }
                catch (Win32Exception e) when (e.Message.ToLowerInvariant().Contains("access denied") || e.Message.ToLowerInvariant().Contains("permission denied"))
                {
                    // An access or permission denial is treated as a missing execute bit. chmod +x
                    // is tried once and the test repeated with retry off, so it cannot loop.
                    if (retry)
                    {
                        // Wrong permissions, attempt to correct
                        MakeExecutable(phaverPath);
                        return TestPhaver(phaverPath, leh, retry: false);
                    }
                    // The static flag keeps start-up errors to one report per process.
                    if (!testPhaverErrorDisplayed)
                    {
                        leh(String.Empty, "Error starting PHAVer; check file attributes and permissions for \"" + phaverPath + "\".", Severity.Error);
                        testPhaverErrorDisplayed = true;
                    }
                    return false;
                }
                catch
                {
                    if (!testPhaverErrorDisplayed)
                    {
                        leh(String.Empty, "Error starting PHAVer.", Severity.Error);
                        testPhaverErrorDisplayed = true;
                    }
                    return false;
                }

                process.BeginErrorReadLine();
                process.BeginOutputReadLine();
                // PHAVer started with no arguments gets 2.5 s. After that, writing an interrupt
                // character is tried, then up to 1 s more, and finally the process is killed.
                if (!process.WaitForExit(2500))
                {
                    try { process.StandardInput.WriteLine("\u0003"); }
                    catch { }
                    process.WaitForExit(1000);
                    
                    try { process.Kill(); }
                    catch { }
                    try { process.CancelOutputRead(); process.CancelErrorRead();}
                    catch { }
                }
                process.WaitForExit();

                String stdOut;
                String stdErr;
                lock (lockObj)
                {
                    stdOut = stdOutBuilder.ToString();
                    stdErr = stdErrBuilder.ToString();
                }

                // Only this exact banner of one PHAVer build counts as usable; any other banner
                // starting with "PHAVer" is an incompatible version.
                if (stdOut.StartsWith("PHAVer v0.38, last modified Jan. 9, 2007, compiled Oct 13 2010, 12:54:07"))
                    return true;

                if (stdOut.StartsWith("PHAVer"))
                {
                    if (!testPhaverErrorDisplayed)
                    {
                        leh(String.Empty, "Incompatible PHAVer version.", Severity.Error);
                        leh(String.Empty, PhaverDownloadMessage, Severity.Info);
                        testPhaverErrorDisplayed = true;
                    }
                    return false;
                }

                // A missing shared library shows up in standard error, and a hint then names the
                // package to install.
                if(stdErr.Contains("libgmpxx.so.4"))
                {
                    if (!testPhaverErrorDisplayed)
                    {
                        leh(String.Empty, "PHAVer error: \"libgmpxx.so.4\" not found.", Severity.Error);
                        leh(String.Empty, "On Ubuntu and similar systems, install the \"libgmpxx4ldbl\" package for PHAVer to work.", Severity.Info);
                        testPhaverErrorDisplayed = true;
                    }
                    return false;
                }

                // Any other outcome is reported as a generic run failure.
                if (!testPhaverErrorDisplayed)
                {
                    leh(String.Empty, "Error running PHAVer.", Severity.Error);
                    testPhaverErrorDisplayed = true;
                }
                return false;
            }
        }

        /// <summary>
        /// Runs PHAVer on the model file and returns true only if it printed its finishing line and
        /// reported no error on either stream; cancellation counts as an error. peakWorkingSet
        /// stays -1 if the method returns before the process starts.
        /// </summary>
        private static bool RunPhaver(string phaverPath, string phaverModelFile, string statusFormat,
            OperationState operationState, LocationErrorHandler leh, out long peakWorkingSet)
        {
            peakWorkingSet = -1;
            long pws = 0;
            // Progress word for the status callback: -1 means starting, 0 running, a positive
            // value the number of dots printed after the parsing line, and -2 finished.
            int phaverDotCount = -1;
            using (operationState.SetStatusCallback(() => string.Format(statusFormat, phaverDotCount == 0 ? "running" : phaverDotCount == -1 ? "starting" : phaverDotCount == -2 ? "finished" : phaverDotCount.ToString(CultureInfo.InvariantCulture))))
            {
                using (Process process = new Process())
                {
                    bool phaverHasError = false;
                    bool phaverSuccess = false;
                    // Set when the reader thread ends, so the result is read only after standard
                    // output has been drained or a 1 s wait has passed.
                    ManualResetEvent stdOutEndSignal = new ManualResetEvent(false);
                    object lockObj = new object();

                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.UseShellExecute = false;

                    // Under WSL both paths are translated and passed in full. Natively only the
                    // model's file name is passed, which relies on the working directory set
                    // below.
                    if (useWsl)
                    {
                        process.StartInfo.FileName = "wsl.exe";
                        process.StartInfo.ArgumentList.Add("--exec");

                        String translatedPhaverPath = TranslatePathToWsl(phaverPath);
                        String translatedModelFile = TranslatePathToWsl(phaverModelFile);
                        if (translatedPhaverPath == null || translatedModelFile == null)
                        {
                            leh(string.Empty, "Error starting WSL to run PHAVer.", Severity.Error);
                            return false;
                        }
                        process.StartInfo.ArgumentList.Add(translatedPhaverPath);
                        process.StartInfo.ArgumentList.Add(translatedModelFile);
                    }
                    else
                    {
                        process.StartInfo.FileName = phaverPath;
                        process.StartInfo.ArgumentList.Add(Path.GetFileName(phaverModelFile));
                    }

                    // The temporary folder is the working directory in both modes, and that is
                    // where the graph file named in the model is read from afterwards.
                    process.StartInfo.WorkingDirectory = Path.GetDirectoryName(phaverModelFile);

                    process.StartInfo.RedirectStandardInput = false;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.RedirectStandardError = true;
                    // Any line on standard error counts as a failure and is reported.
                    process.ErrorDataReceived += (sender, e) =>
                    {
                        if (e.Data != null)
                        {
                            leh(string.Empty, "PHAVer error: " + e.Data, Severity.Error);
                            lock (lockObj) phaverHasError = true;
                        }
                    };

                    try
                    {
                        process.Start();
                    }
                    catch
                    {
                        leh(string.Empty, "Error starting PHAVer.", Severity.Error);
                        return false;
                    }

                    process.BeginErrorReadLine();
                    // Standard output is read character by character on a separate thread, so dot
                    // progress can show while PHAVer runs.
                    new Thread(() =>
                    {
                        try
                        {
                            // Switching from -1 to 0 changes the status from "starting" to
                            // "running".
                            phaverDotCount = 0;
                            int c;
                            string line = string.Empty;
                            bool countingDots = false;
                            while ((c = process.StandardOutput.Read()) >= 0)
                            {
                                lock (lockObj)
                                {
                                    // After an error, output is still read so the pipe is
                                    // drained, but no further output is reported.
                                    if (phaverHasError)
                                        continue;
                                }

                                // Peak memory is sampled as each character arrives, and failures
                                // to read it are ignored.
                                try { pws = Math.Max(pws, process.WorkingSet64); }
                                catch { }

                                if (c == '\r')
                                    continue;

                                // At each line end, "Parsing file" starts dot counting for the
                                // output that follows, and "Finished. Exiting." marks success. Any
                                // other line containing "error" is reported as a failure.
                                if (c == '\n')
                                {
                                    if (line.Contains("Parsing file"))
                                        countingDots = true;
                                    else if (line.Contains("Finished. Exiting."))
                                    {
                                        lock (lockObj) phaverSuccess = true;
                                    }
                                    else if (line.Contains("error"))
                                    {
                                        leh(string.Empty, "PHAVer error: " + line, Severity.Error);
                                        lock (lockObj) phaverHasError = true;
                                    }
                                    line = string.Empty;
                                }
                                else if (c == ' ' || c == '.' || c == '-')
                                {
                                    // While counting, each dot increments the count with
                                    // Interlocked, because the status callback reads it from
                                    // another thread. Spaces, hyphens and uncounted dots go into
                                    // the line text.
                                    if (countingDots && c == '.')
                                        Interlocked.Increment(ref phaverDotCount);
                                    else
                                        line += (char)c;
                                }
                                else
                                {
                                    // Any other character ends a run of dots.
                                    line += (char)c;
                                    countingDots = false;
                                }
                            }
                        }
                        finally
                        {
                            stdOutEndSignal.Set();
                        }
                    }).Start();

                    // Polls every 250 ms for cancellation. On cancel the run is marked failed,
                    // given 750 ms, then killed, and polling continues until the process exits.
                    while (!process.WaitForExit(250))
                    {
                        if (operationState.CancellationToken.IsCancellationRequested)
                        {
                            try { process.StandardInput.WriteLine("\u0003"); }
                            catch { }
                            lock (lockObj) phaverHasError = true;
                            process.WaitForExit(750);
                            try { process.Kill(); }
                            catch { }
                            try { process.CancelErrorRead(); }
                            catch { }
                        }
                    }
                    process.WaitForExit();
                    // Gives the reader thread up to 1 s to finish, so a success flag set from the
                    // last lines is seen.
                    stdOutEndSignal.WaitOne(1000);
                    phaverDotCount = -2;
                    peakWorkingSet = pws;
                    return !phaverHasError && phaverSuccess;
                }
            }
        }

        private static void MakeExecutable(string path)
        {
            // Runs chmod +x on the file and waits at most 2 s. Any failure is ignored, and
            // TestPhaver's retry then reports the problem if starting still fails.
            try
            {
                using (Process process = new Process())
                {
                    process.StartInfo.CreateNoWindow = true;

                    process.StartInfo.FileName = "chmod";
                    process.StartInfo.ArgumentList.Add("+x");
                    process.StartInfo.ArgumentList.Add(path);

                    process.StartInfo.WorkingDirectory = Path.GetDirectoryName(path);

                    process.StartInfo.RedirectStandardInput = false;
                    process.StartInfo.RedirectStandardOutput = false;
                    process.StartInfo.RedirectStandardError = false;
                    process.StartInfo.UseShellExecute = false;

                    process.Start();
                    if (!process.WaitForExit(2000))
                        process.Kill();
                }
            }
            catch { }
        }

        /// <summary>
        /// These flags are static, so the once-only messages are shared by all analyses in the
        /// process and never reset.
        /// </summary>
        private static bool phaverLocationReported = false;
        private static bool phaverNotFoundReported = false;
        private static bool testPhaverErrorDisplayed = false;

        /// <summary>
        /// This download hint is shown with locating and version errors. Its choice by bitness
        /// matches the executable name FindPhaver looks for.
        /// </summary>
        private static readonly string PhaverDownloadMessage =
            "Download PHAVer from " +
            (Environment.Is64BitOperatingSystem
                ? "http://tools.example/prohver/downloads/phaver-64"
                : "http://tools.example/prohver/downloads/phaver-32") + ".";

        /// <summary>
        /// FindPhaver sets this on Windows once WSL responds, and nothing clears it afterwards.
        /// </summary>
        private static bool useWsl = false;

        /// <summary>
        /// Parameters for the PHAVer analysis engine.
        /// </summary>
        public class AnalysisParams : ParameterObject
        {
            /// <summary>
            /// When set, edge and target counts, interval scores and per-iteration Info messages
            /// are also produced.
            /// </summary>
            [Browsable(true), Category(""), DisplayName("Collect diagnostics"),
            Description("Collect diagnostic information during model checking. May reduce performance."),
            DefaultValue(false)]
            public bool CollectDiagnostics { get; set; }

            /// <summary>
            /// When set, only one property is kept and PHAVer is not started. If InputGraphFile is
            /// also set, the given graph is still analysed.
            /// </summary>
            [Browsable(true), Category("Output"), DisplayName("Output model file"),
            Description("If specified, the PHAVer model will be written to this file and not be analysed."),
            DefaultValue(null)]
            public FileInfo OutputModelFile { get; set; }

            [Browsable(true), Category("Output"), DisplayName("Overwrite output"),
            Description("Overwrite existing output files."),
            DefaultValue(false)]
            public bool OverwriteOutput { get; set; }

            /// <summary>
            /// When set, the automaton is built only if OutputModelFile is also set, and PHAVer is
            /// not started.
            /// </summary>
            [Browsable(true), Category("Input"), DisplayName("Input graph file"),
            Description("If specified, the abstraction MDP will be read from this file instead of being computed by calling PHAVer."),
            DefaultValue(null)]
            public FileInfo InputGraphFile { get; set; }

            [Browsable(true), Category("Input"), DisplayName("Flatten model"),
            Description("Flatten the model, i.e. generate only one module, before compilation."),
            DefaultValue(false)]
            public bool FlattenModel { get; set; }

            /// <summary>
            /// IsValid requires this to be positive.
            /// </summary>
            [Browsable(true), Category(""), DisplayName("Weight precision"),
            Description("The number of digits of precision when converting probabilities to weights in the PHAVer model. Default: 8."),
            DefaultValue(8)]
            public int WeightPrecision { get; set; } = 8;

            [Browsable(true), Category("Intervals"), DisplayName("Per-interval probability"),
            Description("The per-interval probability for automatic interval abstraction of continuous distributions. If not specified, use the explicit intervals specified as part of the experiments."),
            DefaultValue(null)]
            public double? IntervalProbability { get; set; }

            /// <summary>
            /// Compared with the total interval count after each iteration; 0 makes the first
            /// iteration the last.
            /// </summary>
            [Browsable(true), Category("Intervals"), DisplayName("Refinement bound"),
            Description("The maximum number of intervals to refine the explicit intervals into, or 0 (default) to perform no refinement. Cannot be used in combination with automatic interval abstraction."),
            DefaultValue(0)]
            public int IntervalRefinementBound { get; set; } = 0;

            /// <summary>
            /// Each split interval becomes this many equal-width pieces.
            /// </summary>
            [Browsable(true), Category("Intervals"), DisplayName("Refinement factor"),
            Description("The number of new intervals that every refined interval is replaced by. Must be at least 2 (default). Cannot be used in combination with automatic interval abstraction."),
            DefaultValue(2)]
            public int IntervalRefinementFactor { get; set; } = 2;

            /// <summary>
            /// Caps how many intervals are split per iteration, choosing the highest-scoring ones.
            /// </summary>
            [Browsable(true), Category("Intervals"), DisplayName("Refinement step size"),
            Description("The number of intervals selected for refinement in every refinement step. Must be at least 1 (default). Cannot be used in combination with automatic interval abstraction."),
            DefaultValue(1)]
            public int IntervalRefinementStep { get; set; } = 1;

            /// <summary>
            /// Compared with each interval's score, which is the probability change caused by the
            /// split that produced it.
            /// </summary>
            [Browsable(true), Category("Intervals"), DisplayName("Refinement epsilon"),
            Description("The minimum absolute difference in probability caused by a refinement needed to consider the resulting intervals for further refinement. Default: 1e-3. Cannot be used in combination with automatic interval abstraction."),
            DefaultValue(0.001)]
            public double IntervalRefinementEpsilon { get; set; } = 1e-3;

            [Browsable(true), Category("PHAVer options"), DisplayName("Time bound partitioning"),
            Description("Granularity of partitioning over time, or 0 to perform no such partitioning (default)."),
            DefaultValue(0.0)]
            public double TimeBoundPartitioning { get; set; }

            [Browsable(true), Category("PHAVer options"), DisplayName("No PARTITION_CHECK_TIME_RELEVANCE_DURING"),
            Description("Set the PARTITION_CHECK_TIME_RELEVANCE_DURING flag to false."),
            DefaultValue(false)]
            public bool NoPartitionCheckRelevanceDuring { get; set; }

            [Browsable(true), Category("PHAVer options"), DisplayName("No CHEAP_CONTAIN_RETURN_OTHERS"),
            Description("Set the CHEAP_CONTAIN_RETURN_OTHERS flag to false."),
            DefaultValue(false)]
            public bool NoCheapContainReturnOthers { get; set; }

            [Browsable(true), Category("Value iteration"), DisplayName("Convergence epsilon"),
            Description("The threshold to use for detecting convergence in value iteration. Default: 1e-6."),
            DefaultValue(1e-6)]
            public double ConvergenceEpsilon { get; set; } = 1e-6;

            [Browsable(true), Category("Value iteration"), DisplayName("Use relative epsilon"),
            Description("Use the relative error to detect convergence in value iteration instead of the absolute error."),
            DefaultValue(true)]
            public bool IsRelativeEpsilon { get; set; } = true;

            [Browsable(true), Category("Value iteration"), DisplayName("Max. value iterations"),
            Description("The maximum number of iterations for value iteration, or 0 for no upper bound (default)."),
            DefaultValue(0)]
            public int MaximumValueIterationCount { get; set; } = 0;

            [Browsable(true), Category("Value iteration"), DisplayName("P0 precomputation"),
            Description("Enable precomputation of probability 0 states."),
            DefaultValue(false)]
            public bool EnableProb0Precomputation { get; set; } = false;

            [Browsable(true), Category("Value iteration"), DisplayName("P1 precomputation"),
            Description("Enable precomputation of probability 1 states."),
            DefaultValue(false)]
            public bool EnableProb1Precomputation { get; set; } = false;

            /// <summary>
            /// Reports every failed check instead of stopping at the first, and the result also
            /// requires base validity. The refinement checks run only when IntervalRefinementBound
            /// is nonzero and IntervalProbability is unset. Example: WeightPrecision 0 and
            /// ConvergenceEpsilon 0 give two messages and false.
            /// </summary>
            public override bool IsValid(LocationErrorHandler leh)
            {
                bool valid = base.IsValid(leh);
                bool premium = true;

                if (WeightPrecision <= 0)
                {
                    leh(String.Empty, "The weight precision must be positive.");
                    premium = false;
                }

                // The value must lie in (0, 1]; e.g. 0.1 passes, while 0 and 1.5 fail.
                if(IntervalProbability != null)
                    if (IntervalProbability <= 0 || IntervalProbability > 1)
                    {
                        leh(String.Empty, "The per-interval probability must be in (0, 1].");
                        premium = false;
                    }

                // Automatic interval abstraction and refinement are exclusive, and when both are
                // given the refinement-specific checks are skipped.
                if (IntervalProbability != null && IntervalRefinementBound != 0)
                {
                    leh(String.Empty, "Automatic interval abstraction is not compatible with interval refinement.");
                    premium = false;
                }
                else if (IntervalRefinementBound != 0)
                {
                    if (IntervalRefinementBound < 0)
                    {
                        leh(String.Empty, "The number of intervals to refine the explicit intervals into must be non-negative.");
                        premium = false;
                    }
                    if (IntervalRefinementFactor < 2)
                    {
                        leh(String.Empty, "The number of new intervals that every refined interval is replaced by must be at least 2.");
                        premium = false;
                    }
                    if (IntervalRefinementStep < 1)
                    {
                        leh(String.Empty, "The number of intervals selected for refinement in every refinement step must be at least 1.");
                        premium = false;
                    }
                    if (IntervalRefinementEpsilon < 0)
                    {
                        leh(String.Empty, "The refinement epsilon must be non-negative.");
                        premium = false;
                    }
                }

                if (this.MaximumValueIterationCount < 0)
                {
                    leh(String.Empty, "The maximum number of iterations for value iteration must be non-negative.");
                    premium = false;
                }

                if (this.ConvergenceEpsilon <= 0)
                {
                    leh(String.Empty, "The convergence epsilon must be positive.");
                    premium = false;
                }

                return valid && premium;
            }
        }
    }
}
