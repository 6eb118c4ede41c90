/*
 * Chains Layer objects into a feed-forward network. The constructor cuts one flat weight array and
 * one flat bias array into consecutive per-layer slices. Forward passes the input through each
 * layer in turn, applying ReLU between layers but leaving the last layer's output raw.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Pelrifen.Simulation;
internal class NeuralNetwork
{
    public Layer[] Layers;
    public List<Pair<int, int>> Dimensions;
    public int[] Layer_Sizes;
    public int Layer_Number;

    public NeuralNetwork(int layer_number, int[] layer_sizes, ref float[] weights, ref float[] bias)
    {
        Layer_Number = layer_number;
        Layer_Sizes = layer_sizes;
        Layers = new Layer[Layer_Number];
        Dimensions = new List<Pair<int, int>>();
        // layer_sizes lists the input width followed by each layer's output width, so it needs
        // exactly one more entry than there are layers.
        if (Layer_Number != Layer_Sizes.Length - 1)
        {
            throw new Exception("Dimensions of layer_sizes does not fit layer number");
        }
        
        for (var i = 0; i < Layer_Number; i++)
        {
            var in_dim = Layer_Sizes[i];
            var out_dim = Layer_Sizes[i + 1];
            // Each pair is stored as (outputs, inputs), which is the neuron count and neuron size
            // that the Layer constructor expects.
            Dimensions.Add(new Pair<int, int>(out_dim, in_dim));
        }

        var weightIndizes = new List<int> {0};
        var biasIndizes = new List<int> {0};
        // These are running offsets into the flat arrays: for sizes {15, 64, 64, 9} the weight
        // offsets are 0, 960, 5056, 5632 and the bias offsets are 0, 64, 128, 137.
        for (var i = 0; i < Layer_Number; i++)
        {
            weightIndizes.Add(weightIndizes[i] + Layer_Sizes[i] * Layer_Sizes[i + 1]);
            biasIndizes.Add(biasIndizes[i] + Dimensions[i].Item1);
        }

        for (var i = 0; i < Layer_Number; i++)
        {
            var weightStart = weightIndizes[i];
            var weightEnd = weightIndizes[i + 1];
            var w = Array.ConvertAll(new ArrayList(weights).GetRange(weightStart, weightEnd - weightStart).ToArray(), item => { return Convert.ToSingle(item); });
            var biasStart = biasIndizes[i];
            var biasEnd = biasIndizes[i + 1];
            var b = Array.ConvertAll(new ArrayList(bias).GetRange(biasStart, biasEnd - biasStart).ToArray(), item => { return Convert.ToSingle(item); });
            Layers[i] = new Layer(Dimensions[i].Item1, Dimensions[i].Item2, ref w, ref b);
        }
    }

    public float[] Forward(float[] x)
    {
        for (var i = 0; i < Layers.Length; i++)
        {
            x = Layers[i].Forward(x);
            if (i != Layers.Length - 1)
            {
                for (var j = 0; j < x.Length; j++)
                {
                    x[j] = Math.Max(x[j], 0f);
                }
            }
        }
        return x;
    }
}
