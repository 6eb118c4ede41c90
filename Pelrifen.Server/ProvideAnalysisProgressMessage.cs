/*
 * Carries the progress of the analysis with the given id as a fraction, where 0.5 means half done.
 */
namespace Pelrifen.Server
{
    using System;
    using Pelrifen.Serialization;

    internal sealed class ProvideAnalysisProgressMessage : JaniMessage
    {
        private readonly float progress;

        public ProvideAnalysisProgressMessage(long id, float progress)
            : base(id)
        {
            // The bounds are inclusive: 0 and 1 are accepted, and values such as -0.1 or 1.5 are
            // rejected.
            if (progress < 0 || progress > 1)
                throw new ArgumentOutOfRangeException("progress");

            this.progress = progress;
        }

        public ProvideAnalysisProgressMessage(IDeserializer deserializer)
            : base(deserializer.GetInt64("id"))
        {
            // This constructor reads the value without checking its range.
            this.progress = deserializer.GetFloat("progress");
        }

        public override void GetObjectData(ISerializer serializer)
        {
            base.GetObjectData(serializer);
            serializer.AddValue("type", "analysis-progress");
            serializer.AddValue("progress", this.progress);
        }

        public float Progress
        {
            get { return this.progress; }
        }
    }
}
