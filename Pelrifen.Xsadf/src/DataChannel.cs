using System;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Xsadf
{

    /// <summary>
    /// Dataflow channel between two processes whose variable holds an integer token count.
    /// </summary>
    public sealed class DataChannel : Channel
    {

        private int initialTokenCount;
        private VariableSymbol variable;

        /// <summary>
        /// Constructs a new dataflow channel associated to the given source
        /// and destination.
        /// </summary>
        /// <param name="name">Name of the channel</param>
        /// <param name="source">Source of the channel</param>
        /// <param name="destination">Destination of the channel</param>
        /// <param name="location">Location where the channel was defined</param>
        public DataChannel(string name, Process source, Process destination, ILocation location)
            : base(name, source, destination, location)
        {
        }

        /// <summary>
        /// Gets or sets the number of initial tokens in this channel
        /// </summary>
        public int InitialTokenCount
        {
            get { return initialTokenCount; }
            internal set
            {
                // Only a zero count can be replaced, so a count of zero may be set again, while
                // any nonzero count is fixed once set.
                if (initialTokenCount != 0)
                    throw new InvalidOperationException();
                initialTokenCount = value;
            }
        }

        /// <summary>
        /// Gets the variable used to identify the values sent over this channel.
        /// </summary>
        public override VariableSymbol GetVariable(ChannelDataStructure channelDataStructure)
        {
            // Created on the first call and cached; the data structure argument is not used here.
            return variable ?? (variable = new VariableSymbol(Name, IntegerType.Instance, false, Location, null));
        }

    }

}
