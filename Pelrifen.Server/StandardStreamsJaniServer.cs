/*
 * Serves a single JANI session over standard streams: Run blocks in that session's Run, and Stop
 * disposes it, which ends the session's reader and writer tasks.
 */
namespace Pelrifen.Server
{
    internal sealed class StandardStreamsJaniServer : JaniServer
    {
        private StandardStreamsJaniInteraction interaction;
        
        public StandardStreamsJaniServer()
        {
            this.interaction = new StandardStreamsJaniInteraction(this);
        }

        public override void Run()
        {
            interaction.Run();
        }

        public override void Stop()
        {
            interaction.Dispose();
        }
    }
}
