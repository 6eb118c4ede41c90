using System.Linq;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Xsadf
{
    /// <summary>
    /// Control channel whose source is always a detector; it carries tokens from a known set of
    /// token types rather than integer counts.
    /// </summary>
    public sealed class ControlChannel : Channel
    {

        private VariableSymbol variable;
        private readonly System.Collections.Generic.HashSet<ControlToken> tokenTypes = new System.Collections.Generic.HashSet<ControlToken>();

        /// <summary>
        /// Constructs a new control channel object associated to the given source
        /// and destination.
        /// </summary>
        /// <param name="name">Name of the channel</param>
        /// <param name="source">Source of the channel</param>
        /// <param name="destination">Destination of the channel</param>
        /// <param name="location">Location where the channel was defined</param>
        public ControlChannel(string name, Detector source, Process destination, ILocation location)
            : base(name, source, destination, location)
        {
        }

        /// <summary>
        /// Gets the source of this channel
        /// </summary>
        public Detector Source
        {
            get { return (Detector)base.Source; }
        }

        /// <summary>
        /// Gets the variable used to identify the values sent over this channel.
        /// </summary>
        public override VariableSymbol GetVariable(ChannelDataStructure channelDataStructure)
        {
            // The variable is created on the first call and cached, so the data structure passed
            // on later calls is ignored.
            return variable ?? (variable = new VariableSymbol(Name, channelDataStructure.ControlChannelType, false, Location, null));
        }

        internal void AddTokenType(ControlToken ct)
        {
            tokenTypes.Add(ct);
        }

        public ControlToken GetTokenType(string name)
        {
            // Throws if more than one token type has this name; returns null when none matches.
            return tokenTypes.SingleOrDefault(ct => ct.Name == name);
        }

        public System.Collections.Generic.IEnumerable<ControlToken> TokenTypes
        {
            get { return tokenTypes; }
        }

    }

}
