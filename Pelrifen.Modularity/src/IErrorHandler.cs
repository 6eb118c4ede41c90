namespace Pelrifen.Modularity
{
    /// <summary>
    /// Receives <see cref="IError"/>s as they arise during loading, viz. before the <see cref="IModel"/> is exposed to the GUI.
    /// </summary>
    /// <remarks>
    /// More precisely, contains a collection of errors which are assumed to occur during the respective analysis.  It also conveys the fact that there are unrecoverable errors occurring.
    /// </remarks>
    public interface IErrorHandler
    {
        /// <summary>
        /// Adds the specified <see cref="IError"/> to this <see cref="IErrorHandler"/>.
        /// </summary>
        void Add(IError error);
    }
}
