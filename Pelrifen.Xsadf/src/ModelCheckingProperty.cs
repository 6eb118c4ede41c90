/*
 * Turns XML property elements into model-checking queries over the expression model. Each nested
 * subclass constructor reads its attributes (type, and as needed time_bound, tokens, scenario or
 * subscenario) and resolves names against the given Process, Detector or Channel. Every
 * constructor except ChannelProb's also registers an analysis tag on that object. GetExpression
 * later builds either an Eventually probability query or an expected-reward query from those
 * fields, taking scenario numbers from the id dictionaries the caller supplies. ToNSHAProperty
 * wraps that expression in two filtered properties over the initial states, one minimum and one
 * maximum, both under the property's name.
 */
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using System.Xml;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Linq;
using System;

namespace Pelrifen.Xsadf
{
    /// <summary>
    /// Base for the property kinds below: the constructor reads the name attribute and the
    /// element's line, and the nested subclasses supply GetExpression.
    /// </summary>
    public abstract class ModelCheckingProperty : IProperty
    {
        /// <summary>
        /// Selects whether GetExpression builds the maximising or the minimising variant of a
        /// query; each subclass constructor maps the type attribute onto it.
        /// </summary>
        public enum ModelCheckingTypes
        {
            Max,
            Min
        }

        /// <summary>
        /// Read from the name attribute. When that attribute is absent, Attribute returns null and
        /// reading Value throws a NullReferenceException.
        /// </summary>
        public string name { get; }
        /// <summary>
        /// Builds the query for this property. The dictionaries map scenarios and subscenarios to
        /// the numbers compared against the completion variables, and each subclass reads only the
        /// arguments it needs.
        /// </summary>
        public abstract Expression GetExpression(ChannelDataStructure channelDataStructure, Dictionary<ProcessScenario, int> scenarioIds, Dictionary<DetectorSubScenario, int> subScenarioIds);

        public ModelCheckingProperty(XElement element, IDocumentPart documentPart)
        {
            if (element == null)
                throw new ArgumentNullException("element");
            if (documentPart == null)
                throw new ArgumentNullException("documentPart");
            name = element.Attribute("name").Value;
            IXmlLineInfo lineInfo = element;
            // Set here, and because the base constructor runs first, subclass constructors can
            // already pass this.Location to their ErrorExceptions.
            this.Location = new XmlTextLocation(documentPart, lineInfo.LineNumber);
        }

        /// <summary>
        /// Yields the channel-length expression used by ChannelProb and ChannelExp. It is a
        /// reference to the channel's variable, wrapped in the structure's LengthFunction when the
        /// channel is a ControlChannel; for any other channel the bare variable reference is
        /// returned.
        /// </summary>
        private static Expression GetChannelLengthExpression(Channel channel, ChannelDataStructure channelDataStructure)
        {
            Expression exp = new VariableReference(channel.GetVariable(channelDataStructure), channel.Location);
            if (channel is ControlChannel)
            {
                exp = new FunctionCall(channelDataStructure.LengthFunction, new Expression[] { exp }, channel.Location);
            }
            return exp;
        }

        #region IProperty

        public string Name
        {
            get { return name; }
        }

        public ILocation Location { get; }

        public ITypeInfo Type
        {
            get { throw new NotImplementedException(); }
        }

        /// <summary>
        /// Runs lazily as an iterator, so GetExpression and any failed dictionary lookup happen
        /// only when the result is enumerated. Both yielded properties share the name and the one
        /// expression object; the Min filter comes first, then Max.
        /// </summary>
        public IEnumerable<Pelrifen.Expressions.Property> ToNSHAProperty(ChannelDataStructure channelDataStructure, Dictionary<ProcessScenario, int> scenarioIds, Dictionary<DetectorSubScenario, int> subScenarioIds)
        {
            // Both filters range over the initial states; this predicate is built once and shared
            // by the two.
            InitialStatePredicate initial = new InitialStatePredicate(Location);
            Expression propExp = GetExpression(channelDataStructure, scenarioIds, subScenarioIds);
            
            yield return new Pelrifen.Expressions.Property(name, new PropertyFilter(FilterFunction.Min, propExp, initial, Location), Location, null);
            yield return new Pelrifen.Expressions.Property(name, new PropertyFilter(FilterFunction.Max, propExp, initial, Location), Location, null);
        }

        #endregion


        #region ModelCheckingProperties



        /// <summary>
        /// Probability that the process's scenario-completion variable ever holds a value other
        /// than -1, optionally within time_bound.
        /// </summary>
        public class FiringProb : ModelCheckingProperty
        {
            Process process;
            double? bound;
            ModelCheckingTypes type;

            public FiringProb(XElement element, IDocumentPart documentPart, Process process) : base(element, documentPart)
            {
                this.process = process;
                // Registers the ScenarioCompletion tag on the process; GetExpression later reads
                // process.ScenarioCompletion.
                process.AddAnalysisTag(AnalyzingTag.ScenarioCompletion);
                // The explicit XAttribute conversion to double? gives null when time_bound is
                // absent and throws FormatException when it is not a number. A null bound selects
                // the unbounded case in GetExpression.
                this.bound = (double?)element.Attribute("time_bound");
                // Matching is case-sensitive: only "max" and "min" pass. Any other value raises
                // ErrorException at this element's line, and a missing type attribute throws when
                // Value is read.
                switch (element.Attribute("type").Value)
                {
                    case "max":
                        type = ModelCheckingTypes.Max;
                        break;
                    case "min":
                        type = ModelCheckingTypes.Min;
                        break;
                    default:
                        throw new ErrorException(String.Empty, "Invalid type declaration. Only max or min is allowed.", this.Location);
                }
            }

            public override Expression GetExpression(ChannelDataStructure channelDataStructure, Dictionary<ProcessScenario, int> scenarioIds, Dictionary<DetectorSubScenario, int> subScenarioIds)
            {
                // True once the completion variable differs from -1, so whichever scenario number
                // it takes satisfies the condition.
                Expression anyScenario = new NotEqual(new VariableReference(process.ScenarioCompletion, Location), new NumericValue(new Rational(-1), Location), Location);

                ExpressionInterval t;

                // With a bound, the interval has no lower end and the bound as its upper end; for
                // time_bound="2.5" the upper end is ExecutionTimeParser.ToRational(2.5). Without a
                // bound, the whole real line is used.
                if (bound.HasValue)
                {
                    t = new ExpressionInterval(null, false, new NumericValue(ExecutionTimeParser.ToRational(bound.Value), Location), true);
                }
                else
                {
                    t = ExpressionInterval.RealLine;
                }
                // The first interval is always the real line; only the second one, t, carries the
                // time bound, and no reward bounds are given.
                Expression evt = new Eventually(anyScenario, ExpressionInterval.RealLine, t, new PathOperator.RewardBound[] { }, Location);
                // The default branch is not reached from parsed input, since the constructor
                // stores only Max or Min or throws.
                switch (type)
                {
                    case ModelCheckingTypes.Max:
                        return new MaximumProbabilityValue(evt, Location);
                    case ModelCheckingTypes.Min:
                        return new MinimumProbabilityValue(evt, Location);
                    default:
                        throw new InvalidOperationException();
                }
            }
        }

        /// <summary>
        /// Expected-value query with a constant reward of 1 accumulated per step. The any-scenario
        /// condition (completion variable not -1) is passed as the third argument, the next two
        /// arguments stay null, and there is no time bound.
        /// </summary>
        public class FiringExp : ModelCheckingProperty
        {
            Process process;
            ModelCheckingTypes type;
            public FiringExp(XElement element, IDocumentPart documentPart, Process process) : base(element, documentPart)
            {
                this.process = process;
                process.AddAnalysisTag(AnalyzingTag.ScenarioCompletion);
                switch (element.Attribute("type").Value)
                {
                    case "max":
                        type = ModelCheckingTypes.Max;
                        break;
                    case "min":
                        type = ModelCheckingTypes.Min;
                        break;
                    default:
                        throw new ErrorException(String.Empty, "Invalid type declaration. Only max or min is allowed.", this.Location);
                }
            }

            public override Expression GetExpression(ChannelDataStructure channelDataStructure, Dictionary<ProcessScenario, int> scenarioIds, Dictionary<DetectorSubScenario, int> subScenarioIds)
            {
                NumericValue one = new NumericValue(new Rational(1), Location);
                Expression anyScenario = new NotEqual(new VariableReference(process.ScenarioCompletion, Location), new NumericValue(new Rational(-1), Location), Location);

                switch (type)
                {
                    case ModelCheckingTypes.Max:
                        return new MaximumExpectedValue(one, RewardAccumulations.Steps, anyScenario, null, null, new ExpectedValue.RewardInstant[] { }, Location);
                    case ModelCheckingTypes.Min:
                        return new MinimumExpectedValue(one, RewardAccumulations.Steps, anyScenario, null, null, new ExpectedValue.RewardInstant[] { }, Location);
                    default:
                        throw new InvalidOperationException();
                }
            }
        }

        /// <summary>
        /// Probability that the completion variable equals one named scenario's number within
        /// time_bound.
        /// </summary>
        public class ScenarioProb : ModelCheckingProperty
        {
            Process process;
            ProcessScenario scenario;
            double? bound;
            ModelCheckingTypes type;

            public ScenarioProb(XElement element, IDocumentPart documentPart, Process process) : base(element, documentPart)
            {
                this.process = process;
                // A missing scenario attribute throws when Value is read. A name unknown to the
                // process gives null and the ErrorException below.
                var processScenario = element.Attribute("scenario").Value;
                this.scenario = process.GetScenario(processScenario);
                if (this.scenario == null)
                {
                    throw new ErrorException(String.Empty, "Scenario " + processScenario + " is not defined for Process " + process.Name + ".", this.Location);
                }
                process.AddAnalysisTag(AnalyzingTag.ScenarioCompletion);
                // time_bound is required for this kind, even though it is stored as nullable.
                // GetExpression casts it to double, so an absent bound throws
                // InvalidOperationException when the expression is built, not at parse time.
                this.bound = (double?)element.Attribute("time_bound");
                switch (element.Attribute("type").Value)
                {
                    case "max":
                        type = ModelCheckingTypes.Max;
                        break;
                    case "min":
                        type = ModelCheckingTypes.Min;
                        break;
                    default:
                        throw new ErrorException(String.Empty, "Invalid type declaration. Only max or min is allowed.", this.Location);
                }
            }

            public override Expression GetExpression(ChannelDataStructure channelDataStructure, Dictionary<ProcessScenario, int> scenarioIds, Dictionary<DetectorSubScenario, int> subScenarioIds)
            {
                Expression it = new VariableReference(process.ScenarioCompletion, Location);
                // The scenario's number comes from the caller's scenarioIds; for id 3 the
                // condition is ScenarioCompletion == 3. A scenario missing from the dictionary
                // throws KeyNotFoundException.
                Expression set = new NumericValue(new Rational(scenarioIds[scenario]), Location);
                Expression selScenario = new Equal(it, set, Location);
                ExpressionInterval t = new ExpressionInterval(null, false, new NumericValue(ExecutionTimeParser.ToRational((double)bound), Location), true);
                var expression = new Eventually(selScenario, ExpressionInterval.RealLine, t, new PathOperator.RewardBound[] { }, Location);
                switch (type)
                {
                    case ModelCheckingTypes.Max:
                        return new MaximumProbabilityValue(expression, Location);
                    case ModelCheckingTypes.Min:
                        return new MinimumProbabilityValue(expression, Location);
                    default:
                        throw new InvalidOperationException();
                }
            }
        }

        /// <summary>
        /// Expected-value counterpart of ScenarioProb: a reward of 1 per step, the chosen-scenario
        /// condition as the third argument, and no time bound.
        /// </summary>
        public class ScenarioExp : ModelCheckingProperty
        {
            Process process;
            ProcessScenario scenario;
            ModelCheckingTypes type;
            public ScenarioExp(XElement element, IDocumentPart documentPart, Process process) : base(element, documentPart)
            {
                this.process = process;
                var processScenario = element.Attribute("scenario").Value;
                this.scenario = process.GetScenario(processScenario);
                if (this.scenario == null)
                {
                    throw new ErrorException(String.Empty, "Scenario " + processScenario + " is not defined for Kernel " + process.Name + ".", this.Location);
                }
                process.AddAnalysisTag(AnalyzingTag.ScenarioCompletion);
                switch (element.Attribute("type").Value)
                {
                    case "max":
                        type = ModelCheckingTypes.Max;
                        break;
                    case "min":
                        type = ModelCheckingTypes.Min;
                        break;
                    default:
                        throw new ErrorException(String.Empty, "Invalid type declaration. Only max or min is allowed.", this.Location);
                }
            }

            public override Expression GetExpression(ChannelDataStructure channelDataStructure, Dictionary<ProcessScenario, int> scenarioIds, Dictionary<DetectorSubScenario, int> subScenarioIds)
            {
                NumericValue one = new NumericValue(new Rational(1), Location);
                Expression it = new VariableReference(process.ScenarioCompletion, Location);
                Expression set = new NumericValue(new Rational(scenarioIds[scenario]), Location);
                Expression selScenario = new Equal(it, set, Location);
                switch (type)
                {
                    case ModelCheckingTypes.Max:
                        return new MaximumExpectedValue(one, RewardAccumulations.Steps, selScenario, null, null, new ExpectedValue.RewardInstant[] { }, Location);
                    case ModelCheckingTypes.Min:
                        return new MinimumExpectedValue(one, RewardAccumulations.Steps, selScenario, null, null, new ExpectedValue.RewardInstant[] { }, Location);
                    default:
                        throw new InvalidOperationException();
                }
            }
        }

        /// <summary>
        /// Probability that a detector's subscenario-completion variable equals one named
        /// subscenario's number within time_bound.
        /// </summary>
        public class SubscenarioProb : ModelCheckingProperty
        {
            Detector process;
            DetectorSubScenario subscenario;
            double? bound;
            ModelCheckingTypes type;
            public SubscenarioProb(XElement element, IDocumentPart documentPart, Process pro) : base(element, documentPart)
            {
                // Only a Detector is accepted; any other Process, or null, raises ErrorException.
                var det = pro as Detector;
                if (det == null)
                {
                    throw new ErrorException(String.Empty, "Subscenario properties are only available for Detectors.", this.Location);
                }
                this.process = det;
                var detectorSubscenario = element.Attribute("subscenario").Value;
                this.subscenario = process.GetSubScenario(detectorSubscenario);
                if (this.subscenario == null)
                {
                    throw new ErrorException(String.Empty, "Subscenario " + detectorSubscenario + " is not defined for Detector " + process.Name + ".", this.Location);
                }
                // Tags the detector with SubscenarioCompletion rather than ScenarioCompletion,
                // because GetExpression reads process.SubscenarioCompletion.
                process.AddAnalysisTag(AnalyzingTag.SubscenarioCompletion);
                // As in ScenarioProb, time_bound must be present, because GetExpression casts it
                // to double.
                this.bound = (double?)element.Attribute("time_bound");
                switch (element.Attribute("type").Value)
                {
                    case "max":
                        type = ModelCheckingTypes.Max;
                        break;
                    case "min":
                        type = ModelCheckingTypes.Min;
                        break;
                    default:
                        throw new ErrorException(String.Empty, "Invalid type declaration. Only max or min is allowed.", this.Location);
                }
            }
            public override Expression GetExpression(ChannelDataStructure channelDataStructure, Dictionary<ProcessScenario, int> scenarioIds, Dictionary<DetectorSubScenario, int> subScenarioIds)
            {
                Expression subScenario = new VariableReference(process.SubscenarioCompletion, Location);
                // The number comes from subScenarioIds, and a subscenario absent from it throws
                // KeyNotFoundException. For id 2 the condition is SubscenarioCompletion == 2.
                Expression setScenario = new NumericValue(subScenarioIds[subscenario], Location);
                Expression selSubscenario = new Equal(subScenario, setScenario, Location);
                ExpressionInterval t = new ExpressionInterval(null, false, new NumericValue(ExecutionTimeParser.ToRational((double)bound), Location), true);
                var expression = new Eventually(selSubscenario, ExpressionInterval.RealLine, t, new PathOperator.RewardBound[] { }, Location);
                switch (type)
                {
                    case ModelCheckingTypes.Max:
                        return new MaximumProbabilityValue(expression, Location);
                    case ModelCheckingTypes.Min:
                        return new MinimumProbabilityValue(expression, Location);
                    default:
                        throw new InvalidOperationException();
                }
            }

        }
        /// <summary>
        /// Expected-value counterpart of SubscenarioProb: a reward of 1 per step, the
        /// chosen-subscenario condition as the third argument, and no time bound. It follows the
        /// same Detector-only rule.
        /// </summary>
        public class SubscenarioExp : ModelCheckingProperty
        {
            Detector process;
            DetectorSubScenario subscenario;
            ModelCheckingTypes type;
            public SubscenarioExp(XElement element, IDocumentPart documentPart, Process pro) : base(element, documentPart)
            {
                var det = pro as Detector;
                if (det == null)
                {
                    throw new ErrorException(String.Empty, "Subscenario properties are only available for Detectors.", this.Location);
                }
                this.process = det;
                var detectorSubscenario = element.Attribute("subscenario").Value;
                this.subscenario = process.GetSubScenario(detectorSubscenario);
                if (this.subscenario == null)
                {
                    throw new ErrorException(String.Empty, "Subscenario " + detectorSubscenario + " is not defined for Detector " + process.Name + ".", this.Location);
                }
                process.AddAnalysisTag(AnalyzingTag.SubscenarioCompletion);
                switch (element.Attribute("type").Value)
                {
                    case "max":
                        type = ModelCheckingTypes.Max;
                        break;
                    case "min":
                        type = ModelCheckingTypes.Min;
                        break;
                    default:
                        throw new ErrorException(String.Empty, "Invalid type declaration. Only max or min is allowed.", this.Location);
                }
            }

            public override Expression GetExpression(ChannelDataStructure channelDataStructure, Dictionary<ProcessScenario, int> scenarioIds, Dictionary<DetectorSubScenario, int> subScenarioIds)
            {
                NumericValue one = new NumericValue(new Rational(1), Location);
                Expression subScenario = new VariableReference(process.SubscenarioCompletion, Location);
                Expression setScenario = new NumericValue(subScenarioIds[subscenario], Location);
                Expression selSubscenario = new Equal(subScenario, setScenario, Location);
                switch (type)
                {
                    case ModelCheckingTypes.Max:
                        return new MaximumExpectedValue(one, RewardAccumulations.Steps, selSubscenario, null, null, new ExpectedValue.RewardInstant[] { }, Location);
                    case ModelCheckingTypes.Min:
                        return new MinimumExpectedValue(one, RewardAccumulations.Steps, selSubscenario, null, null, new ExpectedValue.RewardInstant[] { }, Location);
                    default:
                        throw new InvalidOperationException();
                }
            }
        }

        /// <summary>
        /// Expected value of the process's cost variable accumulated over time up to time_bound.
        /// The bound is passed as the fifth argument and the condition slot is left null.
        /// </summary>
        public class EnergyExp : ModelCheckingProperty
        {
            Process process;
            ModelCheckingTypes type;
            double timeBound;
            public EnergyExp(XElement element, IDocumentPart documentPart, Process process) : base(element, documentPart)
            {
                this.process = process;
                // Tags the process with EnergyConsumption, because GetExpression reads
                // process.CostVariable.
                process.AddAnalysisTag(AnalyzingTag.EnergyConsumption);
                // The non-nullable cast makes time_bound mandatory: a missing attribute throws
                // ArgumentNullException here at parse time, and a non-numeric one throws
                // FormatException.
                this.timeBound = (double)element.Attribute("time_bound");
                switch (element.Attribute("type").Value)
                {
                    case "max":
                        type = ModelCheckingTypes.Max;
                        break;
                    case "min":
                        type = ModelCheckingTypes.Min;
                        break;
                    default:
                        throw new ErrorException(String.Empty, "Invalid type declaration. Only max or min is allowed.", this.Location);
                }
            }
            public override Expression GetExpression(ChannelDataStructure channelDataStructure, Dictionary<ProcessScenario, int> scenarioIds, Dictionary<DetectorSubScenario, int> subScenarioIds)
            {
                VariableReference cost = new VariableReference(process.CostVariable, Location);
                NumericValue bound = new NumericValue(ExecutionTimeParser.ToRational(timeBound), Location);
                switch (type)
                {
                    case ModelCheckingTypes.Max:
                        return new MaximumExpectedValue(cost, RewardAccumulations.Time, null, null, bound, new ExpectedValue.RewardInstant[] { }, Location);
                    case ModelCheckingTypes.Min:
                        return new MinimumExpectedValue(cost, RewardAccumulations.Time, null, null, bound, new ExpectedValue.RewardInstant[] { }, Location);
                    default:
                        throw new InvalidOperationException();
                }
            }
        }

        /// <summary>
        /// Probability that the channel's length equals the tokens attribute within time_bound.
        /// Unlike the other kinds, this constructor registers no analysis tag.
        /// </summary>
        public class ChannelProb : ModelCheckingProperty
        {
            Channel channel;
            ModelCheckingTypes type;
            double? timeBound;
            double tokens;
            public ChannelProb(XElement element, IDocumentPart documentPart, Channel channel) : base(element, documentPart)
            {
                this.channel = channel;
                this.timeBound = (double?)element.Attribute("time_bound");
                // tokens is mandatory, since a missing attribute throws ArgumentNullException.
                // time_bound is read as nullable, but it must be present by the time GetExpression
                // casts it.
                this.tokens = (double)element.Attribute("tokens");
                switch (element.Attribute("type").Value)
                {
                    case "max":
                        type = ModelCheckingTypes.Max;
                        break;
                    case "min":
                        type = ModelCheckingTypes.Min;
                        break;
                    default:
                        throw new ErrorException(String.Empty, "Invalid type declaration. Only max or min is allowed.", this.Location);
                }
            }

            public override Expression GetExpression(ChannelDataStructure channelDataStructure, Dictionary<ProcessScenario, int> scenarioIds, Dictionary<DetectorSubScenario, int> subScenarioIds)
            {
                Expression var = GetChannelLengthExpression(channel, channelDataStructure);
                Expression cap = new NumericValue(ExecutionTimeParser.ToRational(tokens), Location);
                // Exact equality, not a threshold: with tokens="4" the condition is length == 4,
                // and a length of 5 does not satisfy it.
                Expression maxFilled = new Equal(var, cap, Location);
                ExpressionInterval t = new ExpressionInterval(null, false, new NumericValue(ExecutionTimeParser.ToRational((double)timeBound), Location), true);
                var expression = new Eventually(maxFilled, ExpressionInterval.RealLine, t, new PathOperator.RewardBound[] { }, Location);
                switch (type)
                {
                    case ModelCheckingTypes.Max:
                        return new MaximumProbabilityValue(expression, Location);
                    case ModelCheckingTypes.Min:
                        return new MinimumProbabilityValue(expression, Location);
                    default:
                        throw new InvalidOperationException();
                }
            }
        }

        /// <summary>
        /// Expected value of the channel length accumulated per step up to time_bound, with the
        /// bound as the fifth argument. time_bound is mandatory here, and the constructor tags the
        /// channel with ChannelOccupancy.
        /// </summary>
        public class ChannelExp : ModelCheckingProperty
        {
            Channel channel;
            ModelCheckingTypes type;
            double timeBound;
            public ChannelExp(XElement element, IDocumentPart documentPart, Channel channel) : base(element, documentPart)
            {
                this.channel = channel;
                channel.AddAnalysisTag(AnalyzingTag.ChannelOccupancy);
                this.timeBound = (double)element.Attribute("time_bound");
                switch (element.Attribute("type").Value)
                {
                    case "max":
                        type = ModelCheckingTypes.Max;
                        break;
                    case "min":
                        type = ModelCheckingTypes.Min;
                        break;
                    default:
                        throw new ErrorException(String.Empty, "Invalid type declaration. Only max or min is allowed.", this.Location);
                }
            }

            public override Expression GetExpression(ChannelDataStructure channelDataStructure, Dictionary<ProcessScenario, int> scenarioIds, Dictionary<DetectorSubScenario, int> subScenarioIds)
            {
                // For a ControlChannel this is LengthFunction applied to the variable; for any
                // other channel it is the variable itself.
                Expression var = GetChannelLengthExpression(channel, channelDataStructure);
                NumericValue bound = new NumericValue(ExecutionTimeParser.ToRational(timeBound), Location);
                switch (type)
                {
                    case ModelCheckingTypes.Max:
                        return new MaximumExpectedValue(var, RewardAccumulations.Steps, null, null, bound, new ExpectedValue.RewardInstant[] { }, Location);
                    case ModelCheckingTypes.Min:
                        return new MinimumExpectedValue(var, RewardAccumulations.Steps, null, null, bound, new ExpectedValue.RewardInstant[] { }, Location);
                    default:
                        throw new InvalidOperationException();
                }
            }
        }
        #endregion
    }
}
