using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Pelrifen.Exploration;

/// <summary>
/// Names one transition per network component under a label, with -1 for an uninvolved component.
/// Label -1 prints as 𝛿.
/// </summary>
public sealed class Synchronisation : IEquatable<Synchronisation>
{
    public static readonly Synchronisation Delay = new(-1, 0);

    private int label;
    private readonly int[] transitions;

    /// <summary>
    /// Creates an empty synchronisation with the specified label and length, in which no component is involved.
    /// </summary>
    public Synchronisation(int label, int length)
    {
        this.label = label;
        this.transitions = new int[length];

        for(var i = 0; i < this.transitions.Length; i++)
            this.transitions[i] = -1;
    }

    /// <summary>
    /// Creates a synchronisation with the specified label and array of transitions.
    /// </summary>
    internal Synchronisation(int label, int[] transitions)
    {
        // The array is stored, not copied, so later writes by the caller change this
        // synchronisation.
        this.label = label;
        this.transitions = transitions;
    }


    /// <summary>
    /// Sets the specified transition in the synchronisation.
    /// </summary>
    /// <param name="componentIndex">The index of the component (generally the index within a network).</param>
    /// <param name="transition">The index of the transition.</param>
    internal void SetTransition(int componentIndex, int transition)
    {
        this.transitions[componentIndex] = transition;
    }


    public int Label
    {
        get { return this.label; }
        internal set { this.label = value; }
    }

    /// <summary>
    /// Gets the collection of transitions of the synchronisation, represented as signed integers. A non-negative integer
    /// indicates the index of the transition within the component.
    /// Each element of the array references the transition of a component at the same index in the network.
    /// The array is zero-indexed. A value of -1 for an element in the array indicates that the corresponding component
    /// is not involved.
    /// </summary>
    /// <value>
    /// The transitions.
    /// </value>
    public int[] Transitions => this.transitions;

    /// <summary>
    /// Gets the length of the synchronisation. This property returns the number of elements in the internal transitions array.
    /// </summary>
    /// <value>
    /// The length of the synchronisation.
    /// </value>
    public int Length => this.transitions.Length;


    public override bool Equals(object? obj)
    {
        return obj is Synchronisation syn && this.Equals(syn);
    }

    public bool Equals(Synchronisation? other)
    {
        if(ReferenceEquals(this, other))
            return true;

        if(this is null || other is null)
            return false;

        return label == other.label && transitions.SequenceEqual(other.transitions);
    }

    /// <summary>
    /// The hash is the sum of label and transitions, so it ignores order: [0,1] and [1,0] with the
    /// same label hash alike and only Equals tells them apart. Label and the Transitions array are
    /// both mutable, so an instance must not change while stored in a hash-based collection.
    /// </summary>
    public override int GetHashCode()
    {
        unchecked
        {
            var hash = -886992505;

            hash += label;

            foreach(var t in transitions)
            {
                hash += t;
            }

            return hash * 31;
        }
    }

    public override string ToString()
    {
        StringBuilder builder = new();
        builder.Append(label == -1 ? "𝛿" : label.ToString(CultureInfo.InvariantCulture)).Append(" {");

        for(var i = 0; i < this.Length; i++)
        {
            builder.Append(this.transitions[i] == -1 ? "–" : this.transitions[i].ToString(CultureInfo.InvariantCulture))
                .Append(", ");
        }

        // Drops the trailing ", ", so label 3 with transitions [2,-1] prints as 3 {2, –}.
        builder.Remove(builder.Length - 2, 2);
        builder.Append("}");

        return builder.ToString();
    }
}
