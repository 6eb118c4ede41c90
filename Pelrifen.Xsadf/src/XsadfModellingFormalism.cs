/*
 * MEF-exported descriptor of the xSADF modelling formalism, named "Xsadf". Its Id and
 * InputFormalism hold the same two ids that XsadfInputFormalism returns the other way round.
 */
using System;
using System.ComponentModel.Composition;
using Pelrifen.Modularity;
using Pelrifen.Expressions;

namespace Pelrifen.Xsadf
{
    [Export(typeof(IComponent))]
    public sealed class XsadfModellingFormalism : IModellingFormalism
    {
        private const string name = "Xsadf";

        public Guid InputFormalism
        {
            get { return XsadfComponents.XsadfInputFormalism; }
        }

        public Guid Id
        {
            get { return XsadfComponents.XsadfModellingFormalism; }
        }

        public string Name
        {
            get { return name; }
        }
    }
}
