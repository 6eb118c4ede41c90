/*
 * Declares the handler signature for events that report a JANI interaction.
 */
namespace Pelrifen.Server
{
    internal delegate void JaniInteractionEventHandler(object source, JaniInteractionEventArgs e);
}
