using System.Collections.Generic;

namespace Pelrifen.Modularity
{
    /// <summary>
    /// Represents an output toolchain for Pelrifen.  Instances convert an <see cref="IModel"/> with a specific <see cref="IModellingFormalism"/> to one or more new <see cref="IModel"/>s for the output.  The two phases can be seen as a combination of <see cref="IModelConversion"/> and an equally specified conversion procedure.  The number of models output for one input model is determined by the number of properties in the model.
    /// </summary>
    public interface IOutputToolchain : IComponent
    {
        /// <summary>
        /// Gets a string that describes this output toolchain to the user.
        /// </summary>
        string Description { get; }

        /// <summary>
        /// Gets the 128 bit ID of the <see cref="IModellingFormalism"/> that this <see cref="IOutputToolchain"/> accepts as input.
        /// </summary>
        System.Guid ModellingFormalism { get; }

        /// <summary>
        /// Gets an instance of the <see cref="IParameterObject"/> available to Convert.
        /// </summary>
        IParameterObject GetDefaultOutputParameters();

        /// <summary>
        /// Gets all restrictions the given <paramref name="outputParameters" /> induce on the input.
        /// </summary>
        /// <param name="outputParameters">An instance of the <see cref="IParameterObject"/> used to control the behaviour of Output.</param>
        IEnumerable<System.Guid> GetRestrictions(IParameterObject outputParameters);

        /// <summary>
        /// Gets all experiments the given <paramref name="outputParameters" /> and <paramref name="model"/> induce on the output conversion.
        /// </summary>
        /// <param name="outputParameters">An instance of the <see cref="IParameterObject"/> used to control the behaviour of Output.</param>
        /// <param name="model">The input <see cref="IModel"/>.</param>
        IEnumerable<IExperimentParameter> GetExperimentParameters(IParameterObject outputParameters, IModel model);

        /// <summary>
        /// Converts the input toolchain's output format to an <see cref="IModel"/> again.  This method expects that the input passes the <see cref="GetRestrictions"/>, but it is always allowed to break into case distinction regardless of whether these tests return <c>true</c>.
        /// </summary>
        /// <param name="model">The input <see cref="IModel"/>.  This instance is guaranteed to have <see cref="ModellingFormalism"/> equal to the one implementation returned by <see cref="IOutputToolchain.ModellingFormalism"/>.</param>
        /// <param name="outputParameters">An instance of the <see cref="IParameterObject"/> used to control the behaviour of the Convert.</param>
        /// <param name="operationState">An <see cref="OperationState"/> used for reporting progress and allowing cancellation.</param>
        /// <param name="errors">An <see cref="IErrorHandler"/> to whom errors are reported.</param>
        /// <remarks>
        /// The specified <paramref name="operationState"/> and <paramref name="errors"/> arguments are intended for streamlining this process.  There are no guaranteed that the method did not cancel or throw an error, but these method is required to call them appropriately at some point during execution and return <see langword="null"/> if either one happened.
        /// </remarks>
        /// <returns>A model that is the result of converting the input <see cref="IModel"/>.  This model is guaranteed to contain all <see cref="ITag"/>s of the input model, and its collection of <see cref="IProperty"/>s is guaranteed to be equal the input one.</returns>
        IModel Convert(IModel model, IParameterObject outputParameters, OperationState operationState, IErrorHandler errors);
    }
}
