/*
 * Records each scheduler decision as a binary entry on a stream and, on Dispose, appends an end
 * marker with the decision count. The BinaryWriter writes UTF-16 strings and leaves the stream
 * open, so Dispose closes the stream itself after the writer.
 */
using System.Buffers;
using System.Text;

using Pelrifen.Exploration;
using Pelrifen.Modularity;
using Pelrifen.Schedulers;

namespace Pelrifen.Simulation;

sealed class StrategyTraceStreamObserver<T> : StrategyObserver<T> where T : struct, IState<T>
{
    private readonly Network<T> network;
    private readonly Stream stream;
    private readonly BinaryWriter writer;
    private long count;

    public StrategyTraceStreamObserver(Network<T> network, Stream stream)
    {
        this.network = network;
        this.stream = stream;
        writer = new BinaryWriter(stream, Encoding.Unicode, true);
    }

    /// <summary>
    /// Each decision is one entry: marker byte 1, the state, then the label of the chosen
    /// transition (StrategyFile reads them back).
    /// </summary>
    public override void OnDecision(ref T state, Synchronisation transition, bool isNonProbabilisticDecision = true, double[]? continuousState = null)
    {
        writer.Write((byte)1);
        state.Serialize(writer);
        // Delay decisions are written as "𝛿" and edges without a label as "τ".
        writer.Write(ReferenceEquals(transition, Synchronisation.Delay) ? "𝛿" : (network.EdgeLabels[transition.Label] ?? "τ"));
        count++;
    }

    public override void Dispose()
    {
        // End marker 2, followed by the 64-bit count of decisions written.
        writer.Write((byte)2);
        writer.Write(count);
        writer.Dispose();
        stream.Dispose();
    }
}
