/*
 * Turns XML text describing a scenario-aware dataflow model into an XsadfModel, after validating
 * it against an xsadf.xsd schema that sits next to the executing assembly. Parse validates first
 * and then builds the model in a fixed order: kernels, detectors and channels, then the control
 * token types of each control channel, then per-process and per-channel properties, then optional
 * model-checking properties. Each later step looks up processes and channels that an earlier step
 * added to the model, so the order cannot be changed freely. Validation errors, ErrorException
 * from the build steps and XmlException from parsing are all reported through the caller's handler
 * with a line location, and Parse then returns null.
 */
using Pelrifen.Automaton;
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;

namespace Pelrifen.Xsadf
{
    public class XsadfDocumentParser
    {
        /// <summary>
        /// Every location this parser creates points into this document part, and it is also handed
        /// to the model and to each model-checking property.
        /// </summary>
        readonly IDocumentPart documentPart;

        #region Constants

        /// <summary>
        /// Element and attribute names exactly as they appear in the XML; some constant names
        /// differ from their text, for example COSTIMMED is "token_cost" and MDP is
        /// "markov_process".
        /// </summary>
        const string SDF3 = "sdf3";
        const string SADF = "sadf";
        const string NAME = "name";
        const string STRUCTURE = "structure";
        const string PROPERTIES = "properties";
        const string MODELCHECKING = "model_checking";
        const string KERNEL = "kernel";
        const string DETECTOR = "detector";
        const string CHANNEL = "channel";
        const string SOURCE = "source";
        const string DESTINATION = "destination";
        const string TYPE = "type";
        const string CONTROL = "control";
        const string DATA = "data";
        const string KERNELPROPERTIES = "kernel_properties";
        const string DETECTORPROPERTIES = "detector_properties";
        const string CHANNELPROPERTIES = "channel_properties";
        const string COSTRATE = "cost_rate";
        const string COSTIMMED = "token_cost";
        const string EXECUTIONTIME = "execution_time";
        const string SCENARIO = "scenario";
        const string SUBSCENARIO = "subscenario";
        const string VALUE = "value";
        const string CONSUME = "consume";
        const string PRODUCE = "produce";
        const string TOKENS = "tokens";
        const string MARKOVCHAIN = "markov_chain";
        const string INITIALSTATE = "initial_state";
        const string STATE = "state";
        const string WEIGHT = "weight";
        const string TRANSITION = "transition";
        const string NUMBEROFINITIALTOKENS = "number_of_initial_tokens";
        const string FIRINGPROB = "firing_prob";
        const string FIRINGEXP = "firing_exp";
        const string COSTEXP = "cost_exp";
        const string SCENARIOPROB = "scenario_prob";
        const string SCENARIOEXP = "scenario_exp";
        const string SUBSCENARIOPROB = "subscenario_prob";
        const string SUBSCENARIOEXP = "subscenario_exp";
        const string CHANNELPROB = "channel_prob";
        const string CHANNELEXP = "channel_exp";
        const string PROCESS = "process";
        const string BUFFER_SIZE = "buffer_size";
        const string MDP = "markov_process";
        const string PART = "part";
        const string INITIALLOCATION = "initial_location";
        const string LOCATION = "location";
        const string EDGE = "edge";
        const string PROFILE = "profile";

        #endregion

        public XsadfDocumentParser(IDocumentPart documentPart)
        {
            this.documentPart = documentPart;
        }

        /// <summary>
        /// Returns the built model, or null once any error has been passed to reportError; tags are
        /// handed unchanged to the model's constructor.
        /// </summary>
        public XsadfModel Parse(string text, IEnumerable<object> tags, ComponentErrorHandler reportError)
        {
            try
            {
                XmlSchemaSet schemaSet = new XmlSchemaSet();
                // The schema is added with an empty target namespace, so the document's elements
                // are validated as unqualified names, which also matches the plain string names
                // used in the lookups below.
                schemaSet.Add(string.Empty, System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "xsadf.xsd"));

                XDocument doc = XDocument.Parse(text, LoadOptions.SetLineInfo);

                bool error = false;
                // The handler records each validation problem instead of throwing, so every schema
                // error in the document is reported before Parse gives up.
                doc.Validate(schemaSet, (object sender, ValidationEventArgs info) =>
                {
                    reportError.Invoke(string.Empty, info.Message, Severity.Error, new XmlTextLocation(documentPart, info.Exception.LineNumber));
                    error = true;
                });
                // The build steps below call .Value on attributes and elements without null
                // checks, so they only run on a document that passed validation.
                if (error)
                    return null;

                // The model lives in the sadf element under the sdf3 root.
                XElement sadf = doc.Element(SDF3).Element(SADF);

                XsadfModel graph = new XsadfModel(sadf.Attribute(NAME).Value, documentPart.Document, documentPart.Document, tags);
                GenerateStructure(sadf.Element(STRUCTURE), graph);
                // Must follow GenerateStructure because it walks graph.Channels, and must precede
                // GenerateProperties because detector produce entries resolve control tokens with
                // GetTokenType, which finds only the token types registered here.
                InitializeChannels(sadf, graph);
                GenerateProperties(sadf.Element(PROPERTIES), graph);
                // The model_checking element may be absent; GenerateModelChecking returns at once
                // when it receives null.
                GenerateModelChecking(sadf.Element(MODELCHECKING), graph);

                return graph;
            }
            catch (ErrorException ex)
            {
                // An ErrorException already carries its message and location, so it reports itself
                // through the same handler.
                ex.RaiseComponentError(reportError);

                return null;
            }
            catch (XmlException ex)
            {
                // Malformed XML is reported at the line where the XML reader stopped.
                reportError.Invoke(string.Empty, ex.Message, Severity.Error, new XmlTextLocation(documentPart, ex.LineNumber));

                return null;
            }
        }

        /// <summary>
        /// Adds kernels, then detectors, then channels; channels come last because their source and
        /// destination names must resolve to processes already in the model.
        /// </summary>
        void GenerateStructure(XElement structure, XsadfModel graph)
        {
            foreach (XElement kernel in structure.Elements(KERNEL))
            {
                Kernel k = new Kernel(kernel.Attribute(NAME).Value, GenerateLocation(kernel));
                graph.AddKernel(k);
            }

            foreach (XElement detector in structure.Elements(DETECTOR))
            {
                Detector d = new Detector(detector.Attribute(NAME).Value, GenerateLocation(detector));
                graph.AddDetector(d);
            }

            // Checked after both process loops, so a structure with only kernels or only detectors
            // is accepted as long as at least one process exists.
            if (!graph.Processes.Any())
                throw new ErrorException(string.Empty, "At least one kernel or detector must be defined.", GenerateLocation(structure));

            foreach (XElement channel in structure.Elements(CHANNEL))
            {
                Channel c = null;
                string source = channel.Attribute(SOURCE).Value;
                string destination = channel.Attribute(DESTINATION).Value;
                string type = channel.Attribute(TYPE).Value;
                // A control channel must start at a detector but may end at any process; a data
                // channel may connect any two processes. A missing endpoint throws, with the
                // location pointing at the offending attribute.
                switch (type)
                {
                    case CONTROL:
                        Detector detectorSource = graph.GetDetector(source);
                        if (detectorSource == null)
                            throw new ErrorException(string.Empty, "No source detector " + source + " was defined.", GenerateLocation(channel, SOURCE));

                        Process processDestination = graph.GetProcess(destination);
                        if (processDestination == null)
                            throw new ErrorException(string.Empty, "No destination process " + destination + " was defined.", GenerateLocation(channel, DESTINATION));
                        
                        c = new ControlChannel(channel.Attribute(NAME).Value, detectorSource, processDestination, GenerateLocation(channel));
                        break;
                    case DATA:
                        Process processSource = graph.GetProcess(source);
                        if (processSource == null)
                            throw new ErrorException(string.Empty, "No source process " + source + " was defined.", GenerateLocation(channel, SOURCE));
                        Process processToDes = graph.GetProcess(destination);
                        if (processToDes == null)
                            throw new ErrorException(string.Empty, "No destination process " + destination + " was defined.", GenerateLocation(channel, DESTINATION));
                        c = new DataChannel(channel.Attribute(NAME).Value, processSource, processToDes, GenerateLocation(channel)); ;
                        break;
                }

                graph.AddChannel(c);
            }
        }

        void GenerateProperties(XElement properties, XsadfModel graph)
        {
            foreach (XElement kernel in properties.Elements(KERNELPROPERTIES))
            {
                GenerateKernelProperties(kernel, graph);
            }

            foreach (XElement detector in properties.Elements(DETECTORPROPERTIES))
            {
                GenerateDetectorProperties(detector, graph);
            }

            foreach (XElement channel in properties.Elements(CHANNELPROPERTIES))
            {
                GenerateChannelProperties(channel, graph);
            }
        }

        /// <summary>
        /// Reads a kernel's idle cost and scenarios. The number of control channels entering the
        /// kernel decides how each scenario is bound to control tokens: with none only one scenario
        /// is allowed; with one, the scenario's name is the token expected on that channel; with
        /// more, each scenario lists its control elements explicitly.
        /// </summary>
        void GenerateKernelProperties(XElement kernel, XsadfModel graph)
        {
            // The kernel_properties element refers to its kernel through an attribute named
            // kernel.
            Kernel k = graph.GetKernel(kernel.Attribute(KERNEL).Value);
            if (k == null)
                throw new ErrorException(string.Empty, "No kernel " + kernel.Attribute(KERNEL).Value + " was defined.", GenerateLocation(kernel, KERNEL));

            // Counted once, because all channels already exist at this point and no channel is
            // added here.
            int numberOfIncomingControlChannel = graph.GetIncomingControlChannels(k).Count;

            // A missing cost_rate means 0, and the invariant culture makes "1.5" parse the same
            // way on any machine locale.
            double costRate = kernel.Attribute(COSTRATE) == null ? 0 : double.Parse(kernel.Attribute(COSTRATE).Value, System.Globalization.CultureInfo.InvariantCulture);
            k.Idle = new IdleState(costRate, GenerateLocation(kernel, COSTRATE));

            // Marks the first scenario element, so the kernel-without-control case can reject a
            // second one.
            bool first = true;
            foreach (XElement scenario in kernel.Elements(SCENARIO))
            {
                string name = scenario.Attribute(NAME).Value;
                List<Pair<Expression, double>> timeProfile = new List<Pair<Expression, double>>();
                foreach (XElement profile in scenario.Elements(PROFILE))
                {
                    Expression exprTimeProfile = ExecutionTimeParser.Parse(profile.Attribute(EXECUTIONTIME).Value, GenerateLocation(profile, EXECUTIONTIME));
                    // The nullable double cast of XAttribute yields null when the weight attribute
                    // is missing, so an unweighted profile counts with weight 1.
                    timeProfile.Add(Pair.Create(exprTimeProfile, (double?)profile.Attribute(WEIGHT) ?? 1));
                }
                // A scenario without profile elements gets a single execution time of 0 with
                // weight 1, so later code always sees at least one profile entry.
                if (timeProfile.Count == 0)
                    timeProfile.Add(Pair.Create((Expression)new NumericValue(0, GenerateLocation(scenario)), 1.0));

                double scenarioCostRate = scenario.Attribute(COSTRATE) == null ? 0 : double.Parse(scenario.Attribute(COSTRATE).Value, System.Globalization.CultureInfo.InvariantCulture);
                ProcessScenario processScenario = new ProcessScenario(name, timeProfile.ToArray(), scenarioCostRate, GenerateLocation(scenario));
                k.AddScenario(processScenario);

                // Binds the scenario just added to control tokens according to how many control
                // channels enter the kernel.
                switch (numberOfIncomingControlChannel)
                {
                    case 0:
                        // For example, a kernel with no incoming control channel and two scenario
                        // elements is accepted at the first and throws at the second.
                        if (!first)
                            throw new ErrorException(string.Empty, "Only one scenario is allowed for kernels without incoming control channels.", GenerateLocation(scenario));
                        break;
                    case 1:
                        // With exactly one control input, a scenario named "high" is selected by
                        // token "high" on that channel, with no token cost.
                        ControlChannel cch = graph.GetIncomingControlChannels(k)[0];
                        ControlToken ct = new ControlToken(name, GenerateLocation(scenario));
                        processScenario.ControlChannels.Add(cch, Pair.Create(ct, 0.0));
                        break;
                    default:
                        // With several control inputs, each control child names one channel, the
                        // token value expected on it and an optional token_cost that defaults to
                        // 0.
                        foreach (XElement control in scenario.Elements(CONTROL))
                        {
                            ControlChannel cc = graph.GetControlChannel(control.Attribute(CHANNEL).Value);
                            ControlToken token = new ControlToken(control.Attribute(VALUE).Value, GenerateLocation(control, VALUE)); ;
                            double cost = control.Attribute(COSTIMMED) == null ? 0 : double.Parse(control.Attribute(COSTIMMED).Value, System.Globalization.CultureInfo.InvariantCulture);
                            processScenario.ControlChannels.Add(cc, Pair.Create(token, cost));
                        }
                        break;
                }

                // Each consume entry stores the token count and optional token_cost of one data
                // channel read in this scenario.
                foreach (XElement consume in scenario.Elements(CONSUME))
                {
                    DataChannel c = graph.GetDataChannel(consume.Attribute(CHANNEL).Value);
                    // The explicit int cast parses the attribute text as an XML integer.
                    int tokens = (int)consume.Attribute(TOKENS);
                    double cost = consume.Attribute(COSTIMMED) == null ? 0 : double.Parse(consume.Attribute(COSTIMMED).Value, System.Globalization.CultureInfo.InvariantCulture);
                    processScenario.ConsumingChannels.Add(c, Pair.Create(tokens, cost));
                }

                // Produce entries mirror the consume entries, recording what the scenario writes
                // to each data channel.
                foreach (XElement produce in scenario.Elements(PRODUCE))
                {
                    DataChannel c = graph.GetDataChannel(produce.Attribute(CHANNEL).Value);
                    int tokens = (int)produce.Attribute(TOKENS);
                    double cost = produce.Attribute(COSTIMMED) == null ? 0 : double.Parse(produce.Attribute(COSTIMMED).Value, System.Globalization.CultureInfo.InvariantCulture);
                    processScenario.ProducingChannels.Add(c, Pair.Create(tokens, cost));
                }

                // Cleared only after the whole scenario is processed, so the check at the top of
                // the switch sees the first scenario as first.
                first = false;
            }
        }

        /// <summary>
        /// Reads a detector's idle cost, scenarios, subscenarios and Markov chains or Markov
        /// processes. The switch jumps with goto so every case reaches the code under case 1: with
        /// no control input a default scenario is added first; with several, explicit scenarios are
        /// read first; with exactly one, scenarios come from the chains below.
        /// </summary>
        void GenerateDetectorProperties(XElement detector, XsadfModel graph)
        {
            Detector d = graph.GetDetector(detector.Attribute(DETECTOR).Value);
            if (d == null)
                throw new ErrorException(string.Empty, "No detecot " + detector.Attribute(DETECTOR).Value + " was defined.", GenerateLocation(detector, DETECTOR));

            // This count decides both how scenarios are created here and how each chain below
            // finds or creates its scenario.
            int numberIncomingControlChannels = graph.GetIncomingControlChannels(d).Count;

            double costRate = detector.Attribute(COSTRATE) == null ? 0 : double.Parse(detector.Attribute(COSTRATE).Value, System.Globalization.CultureInfo.InvariantCulture);
            d.Idle = new IdleState(costRate, GenerateLocation(detector, COSTRATE));

            switch (numberIncomingControlChannels)
            {
                case 0:
                    // The default scenario has no XML element of its own, so its location is the
                    // whole document part; the chains below fetch it by ProcessScenario.DEFAULT.
                    d.AddScenario(ProcessScenario.DefaultScenario(new DocumentPartLocation(documentPart)));
                    goto case 1;
                default:
                    foreach (XElement scenario in detector.Elements(SCENARIO))
                    {
                        // Scenarios built here carry only a name and control bindings; execution
                        // times and costs belong to subscenarios.
                        ProcessScenario ps = new ProcessScenario(scenario.Attribute(NAME).Value, GenerateLocation(scenario));
                        d.AddScenario(ps);

                        // Each control child maps one incoming control channel to the token that
                        // selects this scenario, with an optional token_cost defaulting to 0.
                        foreach (XElement control in scenario.Elements(CONTROL))
                        {
                            ControlChannel cc = graph.GetControlChannel(control.Attribute(CHANNEL).Value);
                            ControlToken ct = new ControlToken(control.Attribute(VALUE).Value, GenerateLocation(control, VALUE));;
                            double cost = control.Attribute(COSTIMMED) == null ? 0 : double.Parse(control.Attribute(COSTIMMED).Value, System.Globalization.CultureInfo.InvariantCulture);
                            ps.ControlChannels.Add(cc, Pair.Create(ct, cost));
                        }
                    }
                    // Continues into the subscenario and chain parsing shared with the other
                    // cases.
                    goto case 1;
                case 1:
                    // Subscenarios are read for every detector whatever its control inputs, and
                    // must exist before the chains below refer to them by name.
                    foreach (XElement subscenario in detector.Elements(SUBSCENARIO))
                    {
                        string name = subscenario.Attribute(NAME).Value;
                        List<Pair<Expression, double>> timeProfile = new List<Pair<Expression, double>>();
                        foreach (XElement profile in subscenario.Elements(PROFILE))
                        {
                            Expression exprTimeProfile = ExecutionTimeParser.Parse(profile.Attribute(EXECUTIONTIME).Value, GenerateLocation(profile, EXECUTIONTIME));
                            timeProfile.Add(Pair.Create(exprTimeProfile, (double?)profile.Attribute(WEIGHT) ?? 1));
                        }

                        // As for kernel scenarios, a subscenario without profiles gets one
                        // execution time of 0 with weight 1.
                        if (timeProfile.Count == 0)
                            timeProfile.Add(Pair.Create((Expression)new NumericValue(0, GenerateLocation(subscenario)), 1.0));

                        double subscenarioCostRate = subscenario.Attribute(COSTRATE) == null ? 0 : double.Parse(subscenario.Attribute(COSTRATE).Value, System.Globalization.CultureInfo.InvariantCulture);
                        DetectorSubScenario dss = new DetectorSubScenario(name, timeProfile.ToArray(), subscenarioCostRate, GenerateLocation(subscenario));
                        d.AddSubScenario(dss);

                        foreach (XElement consume in subscenario.Elements(CONSUME))
                        {
                            DataChannel c = graph.GetDataChannel(consume.Attribute(CHANNEL).Value);
                            int tokens = (int)consume.Attribute(TOKENS);
                            double cost = consume.Attribute(COSTIMMED) == null ? 0 : double.Parse(consume.Attribute(COSTIMMED).Value, System.Globalization.CultureInfo.InvariantCulture);
                            dss.ConsumingDataChannels.Add(c, Pair.Create(tokens, cost));
                        }

                        // A detector subscenario may produce on data channels or on control
                        // channels, so the channel is fetched by the general lookup and sorted by
                        // its runtime type.
                        foreach (XElement produce in subscenario.Elements(PRODUCE))
                        {
                            Channel c = graph.GetChannel(produce.Attribute(CHANNEL).Value);
                            int tokens = (int)produce.Attribute(TOKENS);
                            double cost = produce.Attribute(COSTIMMED) == null ? 0 : double.Parse(produce.Attribute(COSTIMMED).Value, System.Globalization.CultureInfo.InvariantCulture);

                            ControlChannel cc = c as ControlChannel;
                            if (cc != null)
                            {
                                // Without a value attribute, the token sent is the subscenario's
                                // own name. For example, subscenario "s1" producing on a control
                                // channel sends token "s1", which InitializeChannels registered
                                // under the same rule, so GetTokenType finds it.
                                string valueString = (string)produce.Attribute(VALUE) ?? name;
                                ControlToken ct = cc.GetTokenType(valueString);

                                dss.ProducingControlChannels.Add(cc, Tuple.Create(tokens, ct, cost));
                            }
                            else
                            {
                                // Any produced channel that is not a control channel is assumed to
                                // be a data channel here.
                                DataChannel dc = (DataChannel)c;
                                dss.ProducingDataChannels.Add(dc, Pair.Create(tokens, cost));
                            }
                        }
                    }

                    // Each markov_chain element is attached to one scenario: the default scenario
                    // when there is no control input; a new scenario named by its scenario
                    // attribute, selected by a token of that name on the single control channel,
                    // when there is one; or an already declared scenario when there are several.
                    foreach (XElement markovChain in detector.Elements(MARKOVCHAIN))
                    {
                        MarkovProcess chain = new MarkovProcess(GenerateLocation(markovChain));
                        string initialState = markovChain.Attribute(INITIALSTATE).Value;
                        ProcessScenario ps;
                        switch (numberIncomingControlChannels)
                        {
                            case 0:
                                ps = d.GetScenario(ProcessScenario.DEFAULT);
                                break;
                            case 1:
                                string psname = markovChain.Attribute(SCENARIO).Value;
                                ps = new ProcessScenario(psname, GenerateLocation(markovChain));
                                d.AddScenario(ps);

                                ControlChannel cc = graph.GetIncomingControlChannels(d)[0];
                                ControlToken ct = new ControlToken(psname, GenerateLocation(markovChain));
                                ps.ControlChannels.Add(cc, Pair.Create(ct, 0.0));
                                break;
                            default:
                                string scenarioname = markovChain.Attribute(SCENARIO).Value;
                                ps = d.GetScenario(scenarioname);
                                break;
                        }

                        ps.MarkovProcess = chain;
                        // States are created in a first pass and linked in a second, so a
                        // transition can name a state that appears later in the chain.
                        foreach (XElement state in markovChain.Elements(STATE))
                        {
                            string name = state.Attribute(NAME).Value;
                            DetectorSubScenario dss = d.GetSubScenario(state.Attribute(SUBSCENARIO).Value);

                            State s = new State(name, dss, GenerateLocation(state));
                            chain.AddState(s);

                            // The initial state is picked by name match; when no state carries the
                            // initial_state name, this loop leaves InitialState untouched.
                            if (name == initialState)
                                chain.InitialState = s;
                        }

                        // Second pass: all transitions of one state go to AddTransition as a
                        // single array, forming one weighted choice over destination states.
                        foreach (XElement state in markovChain.Elements(STATE))
                        {
                            State s = chain.GetState(state.Attribute(NAME).Value);
                            List<Transition> stateTransitions = new List<Transition>();
                            foreach (XElement transition in state.Elements(TRANSITION))
                            {
                                State destinationState = chain.GetState(transition.Attribute(DESTINATION).Value);
                                // The explicit double cast parses the weight attribute as an XML
                                // number.
                                Transition t = new Transition((double)transition.Attribute(WEIGHT), destinationState, GenerateLocation(transition));
                                stateTransitions.Add(t);
                            }

                            s.AddTransition(stateTransitions.ToArray());
                        }
                    }

                    // A markov_process is bound to a scenario exactly like a markov_chain, but its
                    // states are location elements and its transitions are grouped by edge.
                    foreach (XElement lts in detector.Elements(MDP))
                    {
                        MarkovProcess chain = new MarkovProcess(GenerateLocation(lts));
                        string initialState = lts.Attribute(INITIALLOCATION).Value;
                        ProcessScenario ps;
                        switch (numberIncomingControlChannels)
                        {
                            case 0:
                                ps = d.GetScenario(ProcessScenario.DEFAULT);
                                break;
                            case 1:
                                string psname = lts.Attribute(SCENARIO).Value;
                                ps = new ProcessScenario(psname, GenerateLocation(lts));
                                d.AddScenario(ps);

                                ControlChannel cc = graph.GetIncomingControlChannels(d)[0];
                                ControlToken ct = new ControlToken(psname, GenerateLocation(lts));
                                ps.ControlChannels.Add(cc, Pair.Create(ct, 0.0));
                                break;
                            default:
                                string scenarioname = lts.Attribute(SCENARIO).Value;
                                ps = d.GetScenario(scenarioname);
                                break;
                        }

                        ps.MarkovProcess = chain;
                        foreach (XElement state in lts.Elements(LOCATION))
                        {
                            string name = state.Attribute(NAME).Value;
                            DetectorSubScenario dss = d.GetSubScenario(state.Attribute(SUBSCENARIO).Value);

                            State s = new State(name, dss, GenerateLocation(state));
                            chain.AddState(s);

                            if (name == initialState)
                                chain.InitialState = s;
                        }

                        // Each edge becomes its own AddTransition call. For example, a location
                        // with two edges of two parts each gives two calls, each with a
                        // two-transition array.
                        foreach (XElement state in lts.Elements(LOCATION))
                        {
                            State s = chain.GetState(state.Attribute(NAME).Value);
                            foreach (XElement edge in state.Elements(EDGE))
                            {
                                List<Transition> stateTransitions = new List<Transition>();
                                foreach (XElement transition in edge.Elements(PART))
                                {
                                    State destinationState = chain.GetState(transition.Attribute(DESTINATION).Value);
                                    Transition t = new Transition((double)transition.Attribute(WEIGHT), destinationState, GenerateLocation(transition));
                                    stateTransitions.Add(t);
                                }

                                s.AddTransition(stateTransitions.ToArray());
                            }
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Applies per-channel settings: an initial token count for data channels only, and a
        /// buffer size for any channel.
        /// </summary>
        void GenerateChannelProperties(XElement channel, XsadfModel graph)
        {
            Channel c = graph.GetChannel(channel.Attribute(CHANNEL).Value);
            if (c == null)
                throw new ErrorException(string.Empty, "No channel " + channel.Attribute(CHANNEL).Value + " was defined.", GenerateLocation(channel, CHANNEL));

            DataChannel dc = c as DataChannel;
            // number_of_initial_tokens is ignored on control channels, and a data channel without
            // it keeps whatever InitialTokenCount it already had.
            if (dc != null && channel.Attribute(NUMBEROFINITIALTOKENS) != null)
            {
                int initialTokens = (int)channel.Attribute(NUMBEROFINITIALTOKENS);
                dc.InitialTokenCount = initialTokens;
            }

            int? bufferSize = (int?)channel.Attribute(BUFFER_SIZE);
            // -1 stands for a missing buffer_size attribute.
            c.BufferSize = bufferSize ?? -1;
        }

        /// <summary>
        /// Turns each child of model_checking into a property whose kind is chosen by the element
        /// name. The optional channel and process attributes are resolved and checked first;
        /// process-based kinds receive the process and channel-based kinds receive the channel,
        /// either of which may be null when its attribute is absent.
        /// </summary>
        void GenerateModelChecking(XElement modelChecking, XsadfModel graph)
        {
            if (modelChecking == null)
                return;

            // Elements() yields every child regardless of name, so an unknown property element
            // reaches the default case and throws.
            foreach (XElement pr in modelChecking.Elements())
            {
                Channel q = null;
                if (pr.Attribute(CHANNEL) != null)
                {
                    q = graph.GetChannel(pr.Attribute(CHANNEL).Value);
                    if (q == null)
                        throw new ErrorException(string.Empty, "No channel with name " + pr.Attribute(CHANNEL).Value + " was defined.", GenerateLocation(pr));
                }
                Process p = null;
                if (pr.Attribute(PROCESS) != null)
                {
                    p = graph.GetProcess(pr.Attribute(PROCESS).Value);
                    if (p == null)
                        throw new ErrorException(string.Empty, "No process with name " + pr.Attribute(PROCESS).Value + " was defined.", GenerateLocation(pr));
                }

                ModelCheckingProperty property = null;
                // With unqualified element names, Name.ToString() is just the local name compared
                // against the constants.
                switch (pr.Name.ToString())
                {
                    case FIRINGPROB:
                        property = new ModelCheckingProperty.FiringProb(pr, documentPart, p);
                        break;
                    case FIRINGEXP:
                        property = new ModelCheckingProperty.FiringExp(pr, documentPart, p);
                        break;
                    case COSTEXP:
                        property = new ModelCheckingProperty.EnergyExp(pr, documentPart, p);
                        break;
                    case SCENARIOPROB:
                        property = new ModelCheckingProperty.ScenarioProb(pr, documentPart, p);
                        break;
                    case SCENARIOEXP:
                        property = new ModelCheckingProperty.ScenarioExp(pr, documentPart, p);
                        break;
                    case SUBSCENARIOPROB:
                        property = new ModelCheckingProperty.SubscenarioProb(pr, documentPart, p);
                        break;
                    case SUBSCENARIOEXP:
                        property = new ModelCheckingProperty.SubscenarioExp(pr, documentPart, p);
                        break;
                    case CHANNELPROB:
                        property = new ModelCheckingProperty.ChannelProb(pr, documentPart, q);
                        break;
                    case CHANNELEXP:
                        property = new ModelCheckingProperty.ChannelExp(pr, documentPart, q);
                        break;
                    default:
                        throw new ErrorException(string.Empty, "No property with name " + pr.Name.ToString() + " is available.", GenerateLocation(pr));
                }

                graph.AddProperty(property);
            }
        }

        #region Helper methods

        /// <summary>
        /// Location of one attribute of an element; the line comes from line info recorded by the
        /// SetLineInfo option in Parse.
        /// </summary>
        public ILocation GenerateLocation(XElement element, string attribute)
        {
            int line = ((IXmlLineInfo)element).LineNumber;
            return new XmlTextLocation(documentPart, line, attribute);
        }

        /// <summary>
        /// Location of the element's own line, used when no single attribute is at fault.
        /// </summary>
        public ILocation GenerateLocation(XElement element)
        {
            return new XmlTextLocation(documentPart, ((IXmlLineInfo)element).LineNumber);
        }
        /// <summary>
        /// Registers on each control channel every token value that may travel over it, gathered
        /// from the whole sadf element so that kernel and detector properties are both covered.
        /// Runs before property parsing so that GetTokenType can resolve the tokens detectors
        /// produce.
        /// </summary>
        void InitializeChannels(XElement sadf, XsadfModel graph)
        {
            foreach (Channel channel in graph.Channels)
            {
                if (channel is ControlChannel)
                {
                    // Search all control usages for the current control channel in order to determine the control tokens and add them.
                    foreach (XElement control in sadf.Descendants(CONTROL).Where(el => (string)el.Attribute(CHANNEL) == channel.Name))
                    {
                        if (control.Attribute(CHANNEL) != null && control.Attribute(CHANNEL).Value == ((ControlChannel)channel).Name)
                        {
                            ((ControlChannel)channel).AddTokenType(new ControlToken(control.Attribute(VALUE).Value, GenerateLocation(control)));
                        }
                    }
                    // control tokens should added for the corresponding channel when the detector produces tokens.
                    foreach (XElement produce in sadf.Descendants(PRODUCE).Where(el => (string)el.Attribute(CHANNEL) == channel.Name))
                    {
                        // A produce with a value registers that value; one inside a subscenario
                        // without a value registers the subscenario's name, matching the default
                        // used in GenerateDetectorProperties. Other produce entries without a
                        // value add nothing.
                        if (produce.Attribute(VALUE) != null)
                            ((ControlChannel)channel).AddTokenType(new ControlToken(produce.Attribute(VALUE).Value, GenerateLocation(produce)));
                        else if (produce.Parent.Name.LocalName == SUBSCENARIO)
                            // control token value should be the subscenario name.
                            ((ControlChannel)channel).AddTokenType(new ControlToken(produce.Parent.Attribute(NAME).Value, GenerateLocation(produce)));
                    }
                }
            }
        }
        #endregion
    }
}
