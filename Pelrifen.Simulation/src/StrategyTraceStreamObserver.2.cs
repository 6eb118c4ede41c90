/*
 * Writes a strategy trace as binary records to a stream and counts them. Dispose ends the trace by
 * writing a marker byte of 2 followed by the record count.
 */
using System.IO;

using System.Text;
using Pelrifen.Serialization;
using Pelrifen.Serialization.Compression;
using Pelrifen.Serialization.Buffer;
using Pelrifen.Serialization.Threading;

namespace Pelrifen.Simulation
{
    using Exploration;
    using Pelrifen.Schedulers;

    internal sealed class StrategyTraceStreamObserver<T> : StrategyObserver<T> where T : struct, IState<T>
    {
        private readonly Network<T> network;
        private readonly Stream stream;
        private readonly BinaryWriter writer;

        private long count = 0;

        public StrategyTraceStreamObserver(Network<T> network, Stream stream)
        {
            this.network = network;
            this.stream = stream;

            // Strings use UTF-16 (Encoding.Unicode). leaveOpen is true, so disposing writer leaves
            // the stream open and Dispose closes it separately.
            this.writer = new BinaryWriter(stream, Encoding.Unicode, true);
        }

        /// <summary>
        /// The trailer must be written before the writer and then the stream are disposed.
        /// </summary>
        public override void Dispose()
        {
            writer.Write((byte)2);
            writer.Write(count);

            writer.Dispose();

            stream.Dispose();
        }
    }
}
