using System;
using System.Collections.Generic;

namespace Pelrifen.Modularity
{
    /// <summary>
    /// Provides operations checking whether a specified <see cref="IModel"/> fulfils this restriction.  Instances correspond to a marked-up proof that a model has a certain syntactic or semantic property.
    /// </summary>
    public interface IModelRestriction : IComponent
    {
        /// <summary>
        /// Gets the 128 bit IDs of the <see cref="IModellingFormalism">modelling formalisms</see> to which this restriction is applicable.
        /// </summary>
        IEnumerable<Guid> ModellingFormalisms { get; }

        /// <summary>
        /// Checks whether this restriction is fulfilled.
        /// </summary>
        /// <param name="model">
        /// The <see cref="IModel"/> on which this restriction operates.  The type of this <see cref="IModel"/> is guaranteed to belong to one of the entries in <see cref="IModelRestriction.ModellingFormalisms"/>.
        /// </param>
        /// <param name="operationState">An <see cref="OperationState"/> used for reporting progress and allowing cancellation.</param>
        /// <param name="errors">An <see cref="IErrorHandler"/> to whom errors are reported.</param>
        /// <returns><see langword="true"/> if the model qualifies for this restriction, <see langword="false"/> if it contradicts it, and <see langword="null"/> if the model does not belong to any formalism the restriction applies to or if an error occurred during analysis, with possible reasons reported at <paramref name="errors"/>.</returns>
        /// <remarks>
        /// The specified <paramref name="operationState"/> and <paramref name="errors"/> arguments are intended for streamlining this process.  There are no guaranteed that the method itself did not cancel or throw an error, but this method is required to call them appropriately at some point during execution and return <see langword="null"/> if either one happened.
        /// </remarks>
        Nullable<bool> Check(IModel model, OperationState operationState, IErrorHandler errors);
    }
}
