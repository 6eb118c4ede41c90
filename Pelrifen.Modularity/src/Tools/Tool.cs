using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using JetBrains.Annotations;

namespace Pelrifen.Modularity.Tools
{
    /// <summary>
    /// Tools add some functionality to the front-end, e.g. a curve fitting engine. The <see cref="T:Tool"/>
    /// type represents the base class for command-line tools. Command-line tools are executed in batches, i.e. while
    /// a given tool is run the application is barred from initiating other computations.
    /// </summary>
    /// <remarks>Creating a new <see cref="T:Tool"/> is done by specifying:
    /// <list type="bullet">
    /// <item><description>A command word used to invoke the tool</description></item>
    /// <item><description>A friendly name that appears in the tools menu</description></item>
    /// <item><description>A parameters type that gets a command-line parser and a UI editor. The type must implement <see cref="T:IParameterObject"/></description></item>
    /// </list>
    /// Finally the class must implement <see cref="M:Run"/>. It takes a parameter object and
    /// provides an output handler. The output handler's <see cref="M:WriteMessage(string)"/> method will be
    /// invoked with each message to display in the tool window. In addition, the
    /// <see cref="M:WriteErrorMessage(string,string,Severity,string)"/> will be invoked to display errors
    /// that are registered in the error panel. If <see cref="M:Run"/> finishes without
    /// problems, the status bar displays a completion message.</remarks>
    [PublicAPI]
    public abstract class Tool
    {
        /// <summary>
        /// This method is called by the host when a tool must be executed. 
        /// </summary>
        /// <param name="parameters">The tool parameters.</param>
        /// <param name="time">A stopwatch timing the execution.</param>
        /// <param name="outputHandler">The output handler.</param>
        /// <param name="cancellationToken">The cancellation token indicating when an operation on a tool should stop.</param>
        public abstract void Run(IParameterObject parameters, Stopwatch time, IOutputHandler outputHandler, CancellationToken cancellationToken);

        /// <summary>
        /// The type of the parameter object taken as input by this tool.
        /// </summary>
        public abstract Type ParameterType { get; }

        /// <summary>
        /// An iterable of all plugins that are required for the tool to work.
        /// </summary>
        public abstract IEnumerable<IPlugin> RequiredPlugins { get; }
        
        /// <summary>
        /// The name of the tool for working in command-line mode.
        /// </summary>
        public abstract string ToolCommandName { get; }
        
        /// <summary>
        /// The name of the tool for working in the GUI.
        /// </summary>
        public abstract string ToolFriendlyName { get; }
    }
}
