/*
 * Computes one neuron's output as the dot product of the input with its weights plus its bias, and
 * throws when the input length differs from the configured input size.
 */
using System;

namespace Pelrifen.Simulation;

internal class Neuron
{
    private readonly int Inputsize;
    private readonly float[] Weights;
    private readonly float Bias;

    public Neuron(int inputsize, ref float[] weights, float bias)
    {
        Inputsize = inputsize;
        Weights = weights;
        Bias = bias;
    }

    public float Forward(float[] x)
    {
        if (x.Length != Inputsize)
        {
            throw new Exception("Dimensions do not fit (neuron)");
        }
        var ret = 0f;
        for (var i = 0; i < Weights.Length; i++)
        {
            ret += x[i] * Weights[i];
        }
        return ret + Bias;
    }
}
