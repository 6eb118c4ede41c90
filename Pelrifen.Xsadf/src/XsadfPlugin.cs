using System;
using System.Collections.Generic;
using Pelrifen.Modularity;

namespace Pelrifen.Xsadf
{
    /// <summary>
    /// The plug-in that provides the xSADF formalisms, toolchain and conversion; their ids are in
    /// <see cref="XsadfComponents"/>.
    /// </summary>
    public sealed class XsadfPlugin : IPlugin
    {
        public static readonly IPlugin Plugin = new XsadfPlugin();

        private XsadfPlugin()
        {
        }

        public Guid Id
        {
            get { return new Guid("76D79702-A81A-47DE-91C3-1DFFFC594D66"); }
        }

        public IEnumerable<IComponent> Components
        {
            get
            {
                yield return new XsadfModellingFormalism();
                yield return new XsadfInputFormalism();
                yield return new XsadfInputToolchain();
                yield return new XsadfToNSTAConversion();
            }
        }
    }
}
