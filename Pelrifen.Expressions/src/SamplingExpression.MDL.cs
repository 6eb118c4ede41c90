/*
 * Reads and writes a sampling expression as the distribution's name plus an "args" array of
 * parameter expressions. Deserialize checks each attribute in turn and throws an ErrorException at
 * the first problem, with the location set inside the current document part. Errors about one
 * attribute push that attribute's name onto the path, so the message points at "distribution" or
 * "args" rather than at the whole expression.
 */
using System.Linq;
using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.Expressions
{
    public sealed partial class SamplingExpression
    {
        public override void GetObjectData(ISerializer serializer)
        {
            serializer.AddValue("distribution", distribution.Name);
            serializer.AddValue("args", parameters);
        }

        internal static SamplingExpression Deserialize(IDeserializer deserializer, Location location)
        {
            var doc = (IDocumentPart)deserializer.GetContextValue("document-part");
            var sourceLocation = new SerializationLocation(doc, location);
            if (!deserializer.TryGetString("distribution", out var distributionName))
                throw new ErrorException(string.Empty, "Error reading the \"distribution\" attribute of a probability distribution sampling expression.", new SerializationLocation(doc, location.PushOnPath("distribution")));
            if (distributionName == null)
                throw new ErrorException(string.Empty, "The \"distribution\" attribute of a probability distribution sampling expression must not be null.", new SerializationLocation(doc, location.PushOnPath("distribution")));
            // The name must equal a built-in distribution's name exactly. Only the built-in list
            // is searched, so any other name ends in the "Unsupported" error.
            var distribution = ProbabilityDistributionSymbol.BuiltInDistributions.FirstOrDefault(d => d.Name == distributionName);
            if (distribution == null)
                throw new ErrorException(string.Empty, "Unsupported probability distribution \"" + distributionName + "\".", new SerializationLocation(doc, location.PushOnPath("distribution")));
            // HasValue is checked before TryGetValue so that a missing attribute gets its own
            // message, separate from one that is present but unreadable.
            if (!deserializer.HasValue("args"))
                throw new ErrorException(string.Empty, "A probability distribution sampling expression must have an \"args\" attribute.", sourceLocation);
            if (!deserializer.TryGetValue<Expression[]>("args", out var args))
                throw new ErrorException(string.Empty, "Error reading the \"args\" attribute of a probability distribution sampling expression.", new SerializationLocation(doc, location.PushOnPath("args")));
            if (args == null)
                throw new ErrorException(string.Empty, "The \"args\" attribute of a probability distribution sampling expression must not be null.", new SerializationLocation(doc, location.PushOnPath("args")));
            // Null elements are rejected here because the constructor checks only the array
            // itself, not its contents.
            if (args.Any(ae => ae == null))
                throw new ErrorException(string.Empty, "The \"args\" attribute of a probability distribution sampling expression must not contain null.", new SerializationLocation(doc, location.PushOnPath("args")));
            return new SamplingExpression(distribution, args, sourceLocation);
        }
    }
}
