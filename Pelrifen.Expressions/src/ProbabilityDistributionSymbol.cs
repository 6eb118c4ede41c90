/*
 * Defines a fixed catalogue of built-in probability distributions, each a function symbol with a
 * full name, an optional short name, a result type, a parameter list and three support flags.
 * Instances are created only by the private constructor in the static field initializers.
 * BuiltInDistributions yields them in declaration order. In this table the discrete entries return
 * IntegerType and the others RealType. The parameter array fixes both how many arguments a
 * distribution takes and whether each one is integer or real.
 */
namespace Pelrifen.Expressions {
    public sealed class ProbabilityDistributionSymbol : FunctionSymbol {
        /// <summary>
        /// The arguments after the parameter array are, in order, isDiscrete, isFiniteSupport and
        /// isBoundedSupport; here all three are true. The two integer parameters make this a
        /// two-argument integer distribution, and the null short name means it has only its full
        /// name.
        /// </summary>
        public static readonly ProbabilityDistributionSymbol DiscreteUniform = new ProbabilityDistributionSymbol("DiscreteUniform", null, IntegerType.Instance,
            new NamedParameter[] { GetIntegerParameter(), GetIntegerParameter() }, true, true, true);
        public static readonly ProbabilityDistributionSymbol Bernoulli = new ProbabilityDistributionSymbol("Bernoulli", null, IntegerType.Instance,
            new NamedParameter[] { GetRealParameter() }, true, true, true);
        public static readonly ProbabilityDistributionSymbol Binomial = new ProbabilityDistributionSymbol("Binomial", "Binom", IntegerType.Instance,
            new NamedParameter[] { GetRealParameter(), GetIntegerParameter() }, true, true, true);
        /// <summary>
        /// Discrete but neither finite nor bounded, unlike the first three entries. Poisson,
        /// Geometric and ConwayMaxwellPoisson share this flag pattern.
        /// </summary>
        public static readonly ProbabilityDistributionSymbol NegativeBinomial = new ProbabilityDistributionSymbol("NegativeBinomial", "NegBinom", IntegerType.Instance,
            new NamedParameter[] { GetRealParameter(), GetRealParameter() }, true, false, false);
        public static readonly ProbabilityDistributionSymbol Poisson = new ProbabilityDistributionSymbol("Poisson", null, IntegerType.Instance,
            new NamedParameter[] { GetRealParameter() }, true, false, false);
        public static readonly ProbabilityDistributionSymbol Geometric = new ProbabilityDistributionSymbol("Geometric", "Geo", IntegerType.Instance,
            new NamedParameter[] { GetRealParameter() }, true, false, false);
        /// <summary>
        /// Three integer parameters, the most of any discrete entry.
        /// </summary>
        public static readonly ProbabilityDistributionSymbol Hypergeometric = new ProbabilityDistributionSymbol("Hypergeometric", "Hypergeo", IntegerType.Instance,
            new NamedParameter[] { GetIntegerParameter(), GetIntegerParameter(), GetIntegerParameter() }, true, true, true);
        public static readonly ProbabilityDistributionSymbol ConwayMaxwellPoisson = new ProbabilityDistributionSymbol("ConwayMaxwellPoisson", "CMP", IntegerType.Instance,
            new NamedParameter[] { GetRealParameter(), GetRealParameter() }, true, false, false);
        public static readonly ProbabilityDistributionSymbol Zipf = new ProbabilityDistributionSymbol("Zipf", null, IntegerType.Instance,
            new NamedParameter[] { GetRealParameter(), GetIntegerParameter() }, true, true, true);
        /// <summary>
        /// First continuous entry, with a real result and isDiscrete false. It still has
        /// isBoundedSupport true with isFiniteSupport false, a combination that in this table also
        /// appears for Beta and Triangular.
        /// </summary>
        public static readonly ProbabilityDistributionSymbol Uniform = new ProbabilityDistributionSymbol("Uniform", "Uni", RealType.Instance,
            new NamedParameter[] { GetRealParameter(), GetRealParameter() }, false, false, true);
        public static ProbabilityDistributionSymbol Normal = new ProbabilityDistributionSymbol("Normal", "Norm", RealType.Instance,
            new NamedParameter[] { GetRealParameter(), GetRealParameter() }, false, false, false);
        /// <summary>
        /// The absolute value of a normal sample; its parameters are those of the normal.
        /// </summary>
        public static ProbabilityDistributionSymbol FoldedNormal = new ProbabilityDistributionSymbol("FoldedNormal", null, RealType.Instance,
            new NamedParameter[] { GetRealParameter(), GetRealParameter() }, false, false, false);
        public static ProbabilityDistributionSymbol LogNormal = new ProbabilityDistributionSymbol("LogNormal", "LogNorm", RealType.Instance,
            new NamedParameter[] { GetRealParameter(), GetRealParameter() }, false, false, false);
        public static ProbabilityDistributionSymbol Beta = new ProbabilityDistributionSymbol("Beta", null, RealType.Instance,
            new NamedParameter[] { GetRealParameter(), GetRealParameter() }, false, false, true);
        public static ProbabilityDistributionSymbol Cauchy = new ProbabilityDistributionSymbol("Cauchy", null, RealType.Instance,
            new NamedParameter[] { GetRealParameter(), GetRealParameter() }, false, false, false);
        /// <summary>
        /// Chi and ChiSquared take a single integer parameter although their results are real, so
        /// parameter kinds are set per distribution and not by the result type.
        /// </summary>
        public static ProbabilityDistributionSymbol Chi = new ProbabilityDistributionSymbol("Chi", null, RealType.Instance,
            new NamedParameter[] { GetIntegerParameter() }, false, false, false);
        public static ProbabilityDistributionSymbol ChiSquared = new ProbabilityDistributionSymbol("ChiSquared", "Chi2", RealType.Instance,
            new NamedParameter[] { GetIntegerParameter() }, false, false, false);
        /// <summary>
        /// Mixes parameter kinds, an integer first and then a real one, so arguments must follow
        /// that order.
        /// </summary>
        public static ProbabilityDistributionSymbol Erlang = new ProbabilityDistributionSymbol("Erlang", "Erl", RealType.Instance,
            new NamedParameter[] { GetIntegerParameter(), GetRealParameter() }, false, false, false);
        public static readonly ProbabilityDistributionSymbol Exponential = new ProbabilityDistributionSymbol("Exponential", "Exp", RealType.Instance,
            new NamedParameter[] { GetRealParameter() }, false, false, false);
        public static ProbabilityDistributionSymbol FisherSnedecor = new ProbabilityDistributionSymbol("FisherSnedecor", null, RealType.Instance,
            new NamedParameter[] { GetRealParameter(), GetRealParameter() }, false, false, false);
        public static ProbabilityDistributionSymbol Gamma = new ProbabilityDistributionSymbol("Gamma", null, RealType.Instance,
            new NamedParameter[] { GetRealParameter(), GetRealParameter() }, false, false, false);
        public static ProbabilityDistributionSymbol InverseGamma = new ProbabilityDistributionSymbol("InverseGamma", "InvGamma", RealType.Instance,
            new NamedParameter[] { GetRealParameter(), GetRealParameter() }, false, false, false);
        public static ProbabilityDistributionSymbol Laplace = new ProbabilityDistributionSymbol("Laplace", null, RealType.Instance,
            new NamedParameter[] { GetRealParameter(), GetRealParameter() }, false, false, false);
        public static ProbabilityDistributionSymbol Pareto = new ProbabilityDistributionSymbol("Pareto", null, RealType.Instance,
            new NamedParameter[] { GetRealParameter(), GetRealParameter() }, false, false, false);
        public static ProbabilityDistributionSymbol Rayleigh = new ProbabilityDistributionSymbol("Rayleigh", null, RealType.Instance,
            new NamedParameter[] { GetRealParameter() }, false, false, false);
        /// <summary>
        /// The only entry with four parameters, all of them real.
        /// </summary>
        public static ProbabilityDistributionSymbol Stable = new ProbabilityDistributionSymbol("Stable", null, RealType.Instance,
            new NamedParameter[] { GetRealParameter(), GetRealParameter(), GetRealParameter(), GetRealParameter() }, false, false, false);
        public static ProbabilityDistributionSymbol StudentT = new ProbabilityDistributionSymbol("StudentT", null, RealType.Instance,
            new NamedParameter[] { GetRealParameter(), GetRealParameter(), GetRealParameter() }, false, false, false);
        public static ProbabilityDistributionSymbol Weibull = new ProbabilityDistributionSymbol("Weibull", null, RealType.Instance,
            new NamedParameter[] { GetRealParameter(), GetRealParameter() }, false, false, false);
        public static ProbabilityDistributionSymbol Triangular = new ProbabilityDistributionSymbol("Triangular", null, RealType.Instance,
            new NamedParameter[] { GetRealParameter(), GetRealParameter(), GetRealParameter() }, false, false, true);

        /// <summary>
        /// May be null, as for Bernoulli or Poisson, so callers reading ShortName must allow for
        /// that.
        /// </summary>
        private readonly string shortName;
        private readonly bool isDiscrete;
        /// <summary>
        /// In this table every entry with isFiniteSupport true also has isBoundedSupport true, but
        /// not the other way round.
        /// </summary>
        private readonly bool isFiniteSupport;
        private readonly bool isBoundedSupport;

        /// <summary>
        /// Private, so the static fields are the only instances. The base receives a null location,
        /// so built-in distributions carry no source position.
        /// </summary>
        private ProbabilityDistributionSymbol(string name, string shortName, ValueSymbolType type, NamedParameter[] parameters, bool isDiscrete, bool isFiniteSupport, bool isBoundedSupport)
            : base(name, type, parameters, null) {
            this.shortName = shortName;
            this.isDiscrete = isDiscrete;
            this.isFiniteSupport = isFiniteSupport;
            this.isBoundedSupport = isBoundedSupport;
        }

        public string ShortName {
            get { return shortName; }
        }

        /// <summary>
        /// True exactly for the integer-valued entries in this table.
        /// </summary>
        public bool IsDiscrete {
            get { return isDiscrete; }
        }

        public bool IsFiniteSupport {
            get { return isFiniteSupport; }
        }

        public bool IsBoundedSupport {
            get { return isBoundedSupport; }
        }

        /// <summary>
        /// An iterator, so nothing is built here. Each enumeration reads the current values of the
        /// static fields and yields 29 entries in declaration order, the nine discrete ones first.
        /// A new distribution field must also be added here to be listed.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<ProbabilityDistributionSymbol> BuiltInDistributions {
            get {
                yield return DiscreteUniform;
                yield return Bernoulli;
                yield return Binomial;
                yield return NegativeBinomial;
                yield return Poisson;
                yield return Geometric;
                yield return Hypergeometric;
                yield return ConwayMaxwellPoisson;
                yield return Zipf;
                yield return Uniform;
                yield return Normal;
                yield return FoldedNormal;
                yield return LogNormal;
                yield return Beta;
                yield return Cauchy;
                yield return Chi;
                yield return ChiSquared;
                yield return Erlang;
                yield return Exponential;
                yield return FisherSnedecor;
                yield return Gamma;
                yield return InverseGamma;
                yield return Laplace;
                yield return Pareto;
                yield return Rayleigh;
                yield return Stable;
                yield return StudentT;
                yield return Weibull;
                yield return Triangular;
            }
        }
    }
}
