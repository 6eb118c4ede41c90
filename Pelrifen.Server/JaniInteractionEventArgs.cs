using System;

namespace Pelrifen.Server
{
    /// <summary>Provides data for events which occur during a <see cref="JaniInteraction" />.</summary>
    internal class JaniInteractionEventArgs : EventArgs
    {
        /// <summary>The interaction about which an event occurred.</summary>
        private readonly JaniInteraction interaction;

        /// <summary>Initializes a new instance of the <see cref="JaniInteractionEventArgs" /> class.</summary>
        /// <param name="interaction">The interaction about which an event occurred.</param>
        /// <exception cref="System.ArgumentNullException"><paramref name="interaction" /> is <c>null</c>.</exception>
        public JaniInteractionEventArgs(JaniInteraction interaction)
        {
            if (interaction == null)
                throw new ArgumentNullException("interaction");
            this.interaction = interaction;
        }

        /// <summary>Gets the interaction about which an event occurred.</summary>
        /// <value>The interaction.</value>
        /// <remarks>Event handlers should not try to interact with the client. This responsibility lies in the server.</remarks>
        public JaniInteraction Interaction { get { return this.interaction; } }
    }
}
