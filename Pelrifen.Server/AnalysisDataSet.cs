using System;
using System.Linq;
using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.Server
{
    /// <summary>
    /// Result tree for the client. Each node has either a label or a property name, never both, and
    /// holds plain results plus child data sets.
    /// </summary>
    internal sealed class AnalysisDataSet : ISerializable
    {
        /// <summary>The label of the <see cref="AnalysisDataSet" />.</summary>
        private readonly string label;
        
        /// <summary>The property the grouping object represents.</summary>
        private readonly string property;

        /// <summary>The results which belong to no <see cref="JaniProperty" />.</summary>
        private readonly AnalysisResult[] results;

        /// <summary>The results arranged by <see cref="JaniProperty" />.</summary>
        private readonly AnalysisDataSet[] dataSets;

        /// <summary>Initializes a new instance of the <see cref="AnalysisDataSet" /> class.</summary>
        /// <param name="label">THe label of the <see cref="AnalysisDataSet" />.</param>
        /// <param name="property">The property the grouping object represents.</param>
        /// <param name="results">The results which belong to no <see cref="JaniProperty" />.</param>
        /// <param name="dataSets">The results arranged by <see cref="JaniProperty" />.</param>
        /// <exception cref="ArgumentException">Neither <paramref name="label" /> nor <paramref name="property" /> are <c>null</c>.</exception>
        public AnalysisDataSet(string label, string property, AnalysisResult[] results, AnalysisDataSet[] dataSets)
        {
            // Exactly one of label and property must be non-null. The check throws when both are
            // null and also when both are set.
            if (label == null == (property == null))
                throw new ArgumentException();

            this.label = label;
            this.property = property;
            this.dataSets = dataSets;
            this.results = results;
        }

        /// <summary>Initializes a new instance of the <see cref="AnalysisDataSet" /> class.</summary>
        /// <param name="dataSet">The data set to use to create a new <see cref="AnalysisDataSet" />.</param>
        /// <param name="overrideLabel">A label to use instead of the given <paramref name="dataSet" />s label.</param>
        public AnalysisDataSet(Modularity.AnalysisDataSet dataSet, string overrideLabel = null)
        {
            // An override label replaces a grouping property too, so property stays null and only
            // the label is serialized.
            if (overrideLabel != null)
                this.label = overrideLabel;
            else
            {
                this.label = dataSet.Label;
                this.property = dataSet.Property;
            }
            this.results = dataSet.Results.Select(r => new AnalysisResult(r.Label, r.Type, r.Value, r.FormattedValue)).ToArray();
            // Child data sets never receive an override label.
            this.dataSets = dataSet.DataSets.Select(ds => new AnalysisDataSet(ds)).ToArray();
        }

        /// <summary>Initializes a new instance of the <see cref="AnalysisDataSet" /> class.</summary>
        /// <param name="deserializer">The <see cref="IDeserializer" /> to deserialize from.</param>
        /// <param name="location">The <see cref="Location" /> with the indents of the current scope.</param>
        /// <exception cref="SerializationException">
        /// <para>The is no or an invalid value for the key <c>label</c> and the key <c>property</c> is missing.</para>
        /// <para>- or -</para>
        /// <para>The value for the key <c>results</c> could not be deserialized as an array of <see cref="AnalysisResult" />s.</para>
        /// <para>- or -</para>
        /// <para>The value for the key <c>data-sets</c> could not be deserialized as an array of <see cref="AnalysisDataSet" />s.</para>
        /// </exception>
        public AnalysisDataSet(IDeserializer deserializer, Location location)
        {
            // Determining the label.
            if (deserializer.HasValue("label"))
            {
                this.label = deserializer.GetString("label");
                if (this.label == null)
                    throw new SerializationException();
            }
            else
            {
                // When "label" is absent, "property" is required instead, which keeps the same
                // one-of-two rule as the other constructor.
                this.property = deserializer.GetString("property");
                if (this.property == null)
                    throw new SerializationException();
            }

            // Get results.
            if (deserializer.HasValue("results"))
            {
                this.results = deserializer.GetValue<AnalysisResult[]>("results");
                if (this.results == null)
                    throw new SerializationException();
            }

            // Get data sets.
            if (deserializer.HasValue("data-sets"))
            {
                this.dataSets = deserializer.GetValue<AnalysisDataSet[]>("data-sets");
                if (this.dataSets == null)
                    throw new SerializationException();
            }
        }

        /// <summary>Gets the type of this object when serialized.</summary>
        /// <value>The type.</value>
        Type ISerializable.SerializationType
        {
            get { return null; }
        }

        /// <summary>Populates the specified <see cref="ISerializer" /> with the data needed to serialize the current object.</summary>
        /// <param name="serializer">The target <see cref="ISerializer" />.</param>
        public void GetObjectData(ISerializer serializer)
        {
            // Only one of "label" and "property" is written, matching the constructor rule.
            if (this.label != null)
                serializer.AddValue("label", this.label);
            else
                serializer.AddValue("property", this.property);
            if (this.results != null)
                serializer.AddValue("results", this.results);
            if (this.dataSets != null)
                serializer.AddValue("data-sets", this.dataSets);
        }

        /// <summary>Raises an exception. This method is not implemented.</summary>
        /// <exception cref="InvalidOperationException">Always thrown.</exception>
        object ISerializable.GetObjectData(ContextHandler handler)
        {
            throw new InvalidOperationException();
        }
    }
}
