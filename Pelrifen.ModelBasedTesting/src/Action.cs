/*
 * An immutable labelled action tagged with its IoType, compared by value so it can key hash sets
 * and match buffered inputs.
 */
namespace Pelrifen.ModelBasedTesting
{
    public class Action
    {
        public string Label { get; }

        public IoType IoType { get; }

        public bool IsOutputAction() => IoType == IoType.Output;

        public bool IsInputAction() => IoType == IoType.Input;

        public bool IsInternalAction() => IoType == IoType.Internal;

        public Action(string label, IoType ioType)
        {
            Label = label;
            IoType = ioType;
        }

        public Action Copy() => new Action(Label, IoType);

        /// <summary>
        /// Folds in the same two fields Equals compares, so equal actions hash alike.
        /// </summary>
        public override int GetHashCode() => ((17 * 23) + Label.GetHashCode()) * 23 +  IoType.GetHashCode();

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (!(obj is Action))
            {
                return false;
            }

            // Equality needs matching IoType and Label; subclasses such as Quiescence compare by
            // these fields too.
            return (obj as Action).IoType == IoType && (obj as Action).Label == Label;
        }
    }
}
