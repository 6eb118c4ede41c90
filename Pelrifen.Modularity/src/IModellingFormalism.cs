namespace Pelrifen.Modularity
{
    /// <summary>
    /// Identifies the modelling formalism of an <see cref="IModel"/>.
    /// </summary>
    /// <remarks>
    /// \refi{Modelling formalismss} are the primary means to classify the type of a <see cref="IModel"/>, and instances of this interfaces are the canonical format for each formalism exposed by Pelrifen.  The <see cref="IModellingFormalism"/> for a <see cref="IModel"/> induces the type of analyses that may be performed.  See the <see cref="IModellingFormalism.InputFormalism"/> property for an account of the relation between <see cref="IModellingFormalism"/>, <see cref="IInputFormalism"/>, and  and <see cref="IInputToolchain"/>.
    /// </remarks>
    public interface IModellingFormalism : IComponent
    {
        /// <summary>
        /// Gets the 128 bit ID of the <see cref="IInputFormalism"/> that this <see cref="IModellingFormalism"/> canonically relates to.
        /// </summary>
        /// <remarks>
        /// This bridges the gap between <see cref="IInputFormalism"/> and <see cref="IInputToolchain"/>: The two are conceptually equivalent, yet property of an <see cref="IModel"/> is its underlying <see cref="IModellingFormalism"/>.  Instances of the <see cref="IInputFormalism"/> and <see cref="IInputToolchain"/> do not state their logical classification via the <see cref="IModellingFormalism"/> is most commonly specified via subclasses.  Hence, this property allows to identify such a relation.  There is no guarantee that this relation, i.e. a 128 bit ID from <see cref="IInputFormalism.ModellingFormalism"/> for some <see cref="IInputFormalism"/> instance <i>i</i> or <see cref="IInputToolchain.InputFormalism"/> for some <see cref="IInputToolchain"/> instance <i>t</i>, is as specific as possible.
        /// </remarks>
        System.Guid InputFormalism { get; }
    }
}
