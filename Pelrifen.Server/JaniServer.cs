using System;
using Pelrifen.Serialization;
using System.Reflection;
using Pelrifen.Modularity;
using System.Collections.Generic;
using System.Linq;

namespace Pelrifen.Server
{
    /// <summary>Represents an instance of the JANI Interaction Server.</summary>
    internal abstract class JaniServer
    {
        /// <summary>The version of this executable.</summary>
        private readonly ToolVersion version;

        /// <summary>The parameters offered by the server.</summary>
        private readonly ParameterDefinition[] parameters;

        /// <summary>The analysis engines offered by the server.</summary>
        private AnalysisEngine[] analysisEngines;

        /// <summary>Starts the server. Returns after the server stopped.</summary>
        public abstract void Run();

        /// <summary>Asynchronously stops the server.</summary>
        public abstract void Stop();

        /// <summary>Initializes a new instance of the <see cref="JaniServer" /> class.</summary>
        protected JaniServer()
        {
            Version assemblyVersion = Assembly.GetExecutingAssembly().GetName().Version;
            this.version = new ToolVersion(assemblyVersion.Major, assemblyVersion.Minor, assemblyVersion.Build);
            // The server currently offers no parameters of its own.
            this.parameters = new ParameterDefinition[0];
        }

        /// <summary>Initializes the server.</summary>
        /// <remarks>
        /// <para>
        /// Populates the list of available analysis engines by asking the component model for all registered types which
        /// implement <see cref="IAnalysisEngine" />. Also uses the default parameters for determining the available
        /// parameter definitions for the analysis and the analysis engine.
        /// </para>
        /// <para>This method needs to be called before the <see cref="Run" /> method in order to initialize the server.</para>
        /// </remarks>
        public void Initialize()
        {
            List<IAnalysisEngine> toolchains = Components.Instance.AvailableComponents.OfType<IAnalysisEngine>().ToList();
            this.analysisEngines = new AnalysisEngine[toolchains.Count];
            for (int i = 0; i < this.analysisEngines.Length; i++)
            {
                IAnalysisEngine toolchain = toolchains[i];
                // The id is formed from the toolchain GUID without dashes ("N" format), so it
                // stays the same between runs.
                string engineId = "pelrifenToolsetEngine" + toolchain.Id.ToString("N");
                ParameterDefinition[] engineParameters = ParameterDefinition.FromParameterObject(
                    toolchain.EngineParameters,
                    engineId + "engine",
                    true);
                IParameterObject analysisParameters = toolchain.GetDefaultAnalysisParameters();
                engineParameters = EnumerableExtensions.Concat(engineParameters, ParameterDefinition.FromParameterObject(analysisParameters, engineId + "analysis", false));
                Version toolchainVersion = toolchain.GetType().Assembly.GetName().Version;
                ToolVersion version = new ToolVersion(toolchainVersion.Major, toolchainVersion.Minor, toolchainVersion.Build);
                this.analysisEngines[i] = new AnalysisEngine(toolchain, engineId, toolchain.Name, version, toolchain.Description, engineParameters);
            }

            // Engines are sorted by name so they are listed in a stable order; the ordinal string
            // comparison depends on the culture.
            Array.Sort(this.analysisEngines, (ae1, ae2) => ae1.Name.CompareTo(ae2.Name));
        }

        /// <summary>Gets the version of the current executable.</summary>
        /// <value>The version.</value>
        public ToolVersion Version
        {
            get { return this.version; }
        }

        /// <summary>Gets the parameters which are offered by the server.</summary>
        /// <value>The parameters.</value>
        public ParameterDefinition[] Parameters
        {
            get { return this.parameters; }
        }

        /// <summary>Gets the analysis engines which the server offers.</summary>
        /// <value>The analysis engines.</value>
        public AnalysisEngine[] AnalysisEngines
        {
            get { return this.analysisEngines; }
        }
    }
}
