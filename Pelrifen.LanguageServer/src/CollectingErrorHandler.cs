/*
 * Records every error passed to Add in a list for callers to read afterwards.
 */
using Pelrifen.Language;
using Pelrifen.Modularity;

namespace Pelrifen.LanguageServer;

class CollectingErrorHandler : IErrorHandler
{
	internal readonly List<IError> Errors = [];

	public void Add(IError error)
	{
		this.Errors.Add(error);
	}
}
