using System;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Xsadf
{

    /// <summary>
    /// Base for data and control channels; the name, endpoints and location are fixed at
    /// construction.
    /// </summary>
    public abstract class Channel
    {

        #region Fields

        private readonly string name;
        private readonly Process source;
        private readonly Process destination;
        private readonly ILocation location;
        private AnalyzingTag analyze;
        /// <summary>
        /// A value of -1 means no buffer size has been set yet.
        /// </summary>
        private int bufferSize = -1;

        #endregion
        #region Constructors

        protected Channel(string name, Process source, Process destination, ILocation location)
        {
            if (name == null)
                throw new ArgumentNullException("name");
            if (name.Length == 0)
                throw new ArgumentException();
            if (source == null)
                throw new ArgumentNullException("source");
            if (destination == null)
                throw new ArgumentNullException("destination");
            if (location == null)
                throw new ArgumentNullException("location");
            this.name = name;
            this.source = source;
            this.destination = destination;
            this.location = location;
        }

        #endregion
        #region Public properties

        /// <summary>
        /// Gets the name of this channel.
        /// </summary>
        public string Name
        {
            get { return name; }
        }

        /// <summary>
        /// Gets the source of this channel.
        /// </summary>
        public Process Source
        {
            get { return source; }
        }

        /// <summary>
        /// Gets the destination of this channel.
        /// </summary>
        public Process Destination
        {
            get { return destination; }
        }

        /// <summary>
        /// Gets a collection of analysis objectives assigned to this particular channel.
        /// </summary>
        public AnalyzingTag Analyze
        {
            get { return analyze; }
        }

        /// <summary>
        /// Gets or sets the size of this channel buffer.
        /// </summary>
        public int BufferSize
        {
            get { return bufferSize; }
            internal set
            {
                // The size may be set only once; a second set throws even when the value is the
                // same.
                if (bufferSize != -1)
                    throw new InvalidOperationException();
                bufferSize = value;
            }
        }

        /// <summary>
        /// Gets the location where this channel object was defined.
        /// </summary>
        public ILocation Location
        {
            get { return location; }
        }

        #endregion

        internal void AddAnalysisTag(AnalyzingTag tag)
        {
            // Tags accumulate as bit flags and can never be removed.
            analyze |= tag;
        }

        /// <summary>
        /// Each subclass picks the type of the variable that represents the channel in the
        /// generated model.
        /// </summary>
        public abstract VariableSymbol GetVariable(ChannelDataStructure channelDataStructure);
    }

}
