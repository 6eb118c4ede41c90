/*
 * Holds an xSADF model as sets of kernels, detectors and channels plus a list of model-checking
 * properties, and exposes them through the base model interface. The Add methods check names
 * before inserting: kernels and detectors share one namespace, while channels and properties each
 * have their own. Name lookups rely on that uniqueness. RemoveProperties builds a fresh model
 * holding the same element objects. Conversion to an automata network goes through a registered
 * xSADF-to-NSTA conversion component, and converting back to a document only reports an error.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Pelrifen.Modularity;

namespace Pelrifen.Xsadf
{
    /// <summary>
    /// A model of an xSADF specification.
    /// </summary>
    public class XsadfModel : Model
    {
        /// <summary>
        /// Gets the name of this model.
        /// </summary>
        public string Name { get; private set; }

        #region Elements

        /// <summary>
        /// Filled through AddKernel, which checks the name against all processes, not just kernels.
        /// </summary>
        public HashSet<Kernel> Kernels { get; private set; }

        public HashSet<Detector> Detectors { get; private set; }

        public HashSet<Channel> Channels { get; private set; }

        /// <summary>
        /// Gets a list of properties in this model.
        /// </summary>
        public readonly List<ModelCheckingProperty> PropertyList = new List<ModelCheckingProperty>();

        /// <summary>
        /// Gets the location of this XsadfModel.
        /// </summary>
        public ILocation Location { get; private set; }

        /// <summary>
        /// Gets a list of all properties that apply to this model.
        /// </summary>
        public override IEnumerable<IProperty> Properties
        {
            // The same list object is returned, so callers see later AddProperty calls.
            get { return PropertyList; }
        }

        /// <summary>
        /// Kernels come first, then detectors, in each set's enumeration order; nothing is cached,
        /// so each enumeration reflects the current sets.
        /// </summary>
        public IEnumerable<Process> Processes
        {
            get
            {
                foreach (var kernel in Kernels)
                {
                    yield return kernel;
                }

                foreach (var detector in Detectors)
                {
                    yield return detector;
                }
            }
        }

        #endregion

        public XsadfModel(string name, IDocument document, IDocument originalDocument, IEnumerable<object> tags)
            : base(document, originalDocument, new[] { Automaton.AutomatonComponents.NoInputEnablingsRestriction }, tags)
        {
            Name = name;
            // Falls back to the original document when document is null, which RemoveProperties
            // relies on when it passes null.
            Location = new DocumentLocation(document ?? originalDocument );
            Kernels = new HashSet<Kernel>();
            Detectors = new HashSet<Detector>();
            Channels = new HashSet<Channel>();
        }

        /// <summary>
        /// Returns a new model without the specified properties.
        /// </summary>
        /// <param name="propertiesToRemove"></param>
        /// <returns></returns>
        public override IModel RemoveProperties(IEnumerable<IProperty> propertiesToRemove)
        {
            // propertiesToRemove is enumerated several times below, so a lazily built sequence is
            // re-evaluated on each pass.
            if (propertiesToRemove == null)
            {
                throw new ArgumentNullException("propertiesToRemove");
            }

            // Check that properties are in this model.
            if (Properties.Where(p => !propertiesToRemove.Contains(p)).ToList().Count() !=
                Properties.Count() - propertiesToRemove.Count())
            {
                // The count check rejects entries that are not in this model or appear twice; e.g.
                // with three properties, removing {a, a} leaves 2 while 3 - 2 = 1.
                throw new ArgumentException();
            }

            // Create new model.
            var model = new XsadfModel(Name, null, OriginalDocument, Tags);
            foreach (var kernel in Kernels)
            {
                // Re-adding goes through the same name checks, and the same kernel objects end up
                // in both models.
                model.AddKernel(kernel);
            }
            foreach (var detector in Detectors)
            {
                model.AddDetector(detector);
            }
            foreach (var channel in Channels)
            {
                model.AddChannel(channel);
            }

            // Add the remaining properties.
            foreach (ModelCheckingProperty property in Properties.Where(p => !propertiesToRemove.Contains(p)))
            {
                model.AddProperty(property);
            }

            return model;
        }

        protected override IModel RemoveProperties(Predicate<IProperty> removeProperty)
        {
            // ToList evaluates the predicate once per property, so the count check in the other
            // overload sees a fixed collection.
            return RemoveProperties(Properties.Where(p => removeProperty(p)).ToList());
        }

        public override IEnumerable<IExperimentParameter> GetBindingParameters()
        {
            // xSADF models take no experiment parameters, so there is nothing to bind.
            return Enumerable.Empty<IExperimentParameter>();
        }

        /// <summary>
        /// Runs the xSADF to NSTA conversion; the model has no parameters, so the binding only
        /// joins the tags when it is not empty.
        /// </summary>
        protected override IModel ToAutomataNetwork(IExperiment binding, OperationState operationState, IErrorHandler errors)
        {
            var conversion = Components.GetRequired<IModelConversion>(XsadfComponents.XsadfToNSTAConversion);
            IModel[] converted = conversion.ConvertChecked(conversion.GetDefaultConversionParameters(), this, operationState, errors);
            // A null result from ConvertChecked means conversion failed; its errors are assumed to
            // have gone to the errors handler.
            if (converted == null)
                return null;
            // Only the first converted model is used, cast to an NSHAModel.
            var nshaModel = (Automaton.NSHAModel)converted[0];
            // A non-empty binding yields a copy that keeps the network, documents and restrictions
            // and appends the binding to the tags.
            return binding.Count == 0 ? nshaModel : new Automaton.NSHAModel(nshaModel.AutomataNetwork, nshaModel.Document, nshaModel.OriginalDocument, nshaModel.Restrictions, nshaModel.Tags.Append(binding));
        }

        #region Add elements

        public void AddKernel(Kernel kernel)
        {
            // GetProcess searches both kernels and detectors, so a kernel may not reuse a
            // detector's name either.
            if (GetProcess(kernel.Name) != null)
            {
                // The error is reported at the kernel's own location, not the model's.
                throw new ErrorException(String.Empty, "Kernel with name " + kernel.Name + " is already defined.", kernel.Location);
            }
            
            Kernels.Add(kernel);
        }

        public void AddDetector(Detector detector) 
        {
            if (GetProcess(detector.Name) != null)
            {
                throw new ErrorException(String.Empty, "Detector with name " + detector.Name + " is already defined.", detector.Location);
            }
            
            Detectors.Add(detector);
        }

        public void AddChannel(Channel channel)
        {
            // Channel names are checked only against other channels, so a channel may share a name
            // with a process.
            if (GetChannel(channel.Name) != null)
            {
                throw new ErrorException(String.Empty, "Channel with name " + channel.Name + " is already defined.", channel.Location);
            }

            Channels.Add(channel);
        }

        public void AddProperty(ModelCheckingProperty property)
        {
            // GetProperty matches on Name, while the message and check use the name field.
            if (GetProperty(property.name) != null)
            {
                throw new ErrorException(String.Empty, "Model checking property with name " + property.name + " is already defined.", property.Location);
            }

            PropertyList.Add(property);
        }

        #endregion

        #region Retrieval methods

        public Process GetProcess(string name)
        {
            // SingleOrDefault returns null when nothing matches and throws on more than one match,
            // which the Add methods prevent.
            return (Kernels.Concat<Process>(Detectors).Where(p => p.Name == name)).SingleOrDefault();
        }

        public Kernel GetKernel(string name)
        {
            return (Kernels.Where(k => k.Name == name)).SingleOrDefault();
        }

        public Detector GetDetector(string name)
        {
            return (Detectors.Where(d => d.Name == name)).SingleOrDefault();
        }

        public ControlChannel GetControlChannel(string name)
        {
            // A channel of the other kind with this name yields null here.
            return (Channels.OfType<ControlChannel>().Where(ch => ch.Name == name)).SingleOrDefault();
        }

        public DataChannel GetDataChannel(string name)
        {
            return (Channels.OfType<DataChannel>().Where(ch => ch.Name == name)).SingleOrDefault();
        }

        public Channel GetChannel(string name)
        {
            return (Channels.Where(ch => ch.Name == name)).SingleOrDefault();
        }

        public IProperty GetProperty(string name)
        {
            return (Properties.Where(pr => pr.Name == name)).SingleOrDefault();
        }

        public List<ControlChannel> GetIncomingControlChannels(Process process)
        {
            // Destination is compared with ==, so the result depends on how Process defines
            // equality.
            return (Channels.OfType<ControlChannel>().Where(ch => ch.Destination == process)).ToList();
        }

        #endregion

        #region Output

        /// <summary>
        /// Returns the document corresponding to this model.
        /// </summary>
        /// <param name="name">The requested name of the document.</param>
        /// <param name="operationState">A progress monitor.</param>
        /// <param name="errors">An error handler.</param>
        /// <remarks>This option is not yet implemented since no suitable input format may exist</remarks>
        public override IDocument ToDocument(string name, OperationState operationState, IErrorHandler errors)
        {
            operationState.Status = "Obtaining document from xSADF model...";
            
            // Converting back is not supported, so the caller gets an error entry and a null
            // document.
            errors.Add(new Error(String.Empty, "The conversion from an xSADF model back to a document is not yet implemented.", Severity.FourStars, Location, ModellingFormalism));

            // The operation is marked completed even though no document was produced.
            operationState.MarkCompleted();
            return null;
        }

        #endregion

        public override Guid ModellingFormalism
        {
            get
            {
                return XsadfComponents.XsadfModellingFormalism;
            }
        }
        
    }
}
