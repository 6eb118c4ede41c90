/*
 * Carries the result set of the analysis with the given id. The results are written under
 * "results" with the type tag "analysis-results".
 */
namespace Pelrifen.Server
{
    using Pelrifen.Serialization;

    internal sealed class ProvideAnalysisResultsMessage : JaniMessage
    {
        private readonly AnalysisDataSet results;

        public ProvideAnalysisResultsMessage(long id, AnalysisDataSet results)
            : base(id)
        {
            // The value is stored without a null check, and a null is passed through to the
            // serializer unchanged.
            this.results = results;
        }

        public ProvideAnalysisResultsMessage(IDeserializer deserializer)
            : base(deserializer.GetInt64("id"))
        {
            this.results = deserializer.GetValue<AnalysisDataSet>("results");
        }

        public override void GetObjectData(ISerializer serializer)
        {
            base.GetObjectData(serializer);
            serializer.AddValue("type", "analysis-results");
            serializer.AddValue("results", this.results);
        }

        public AnalysisDataSet Results
        {
            get { return this.results; }
        }
    }
}
