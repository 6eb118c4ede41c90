/*
 * Builds a fully connected layer from one flat weight array: each run of Neuron_Size consecutive
 * weights, paired with the matching Bias entry, becomes one neuron. Forward returns one output per
 * neuron in order, with no activation applied.
 */
using System;
using System.Collections;

namespace Pelrifen.Simulation;

internal class Layer
{
    private readonly int Neuron_Number;
    private readonly int Neuron_Size;
    private readonly float[] Weights;
    private readonly float[] Bias;
    private readonly Neuron[] Neurons;

    public Layer(int neuron_number, int neuron_size, ref float[] weights, ref float[] bias)
    {
        Neuron_Number = neuron_number;
        Neuron_Size = neuron_size;
        Weights = weights;
        Bias = bias;
        Neurons = new Neuron[Neuron_Number];
        // The flat array must hold exactly one row per neuron, so a layer of 64 neurons over 15
        // inputs needs 960 weights and 64 biases.
        if (Weights.Length != Neuron_Number * Neuron_Size)
        {
            throw new Exception("Dimensions of weight do not fit (layer)");
        }
        if (Bias.Length != Neuron_Number)
        {
            throw new Exception("Dimensions of bias do not fit (layer)");
        }
        var WeightArray = new ArrayList(Weights);
        for (var i = 0; i < Neuron_Number; i++)
        {
            // The count argument reduces to neuron_size, so with neuron_size 15, neuron 2 receives
            // weights 30 through 44.
            var w = Array.ConvertAll(WeightArray.GetRange(i * neuron_size, (i + 1) * neuron_size - i * neuron_size).ToArray(), item =>
            {
                return Convert.ToSingle(item);
            });
            Neurons[i] = new Neuron(neuron_size, ref w, Bias[i]);
        }
    }

    public float[] Forward(float[] x)
    {
        var ret = new float[Neuron_Number];
        for (var i = 0; i < Neuron_Number; i++)
        {
            ret[i] = Neurons[i].Forward(x);
        }
        return ret;
    }
}
