namespace Pelrifen.QComp
{
  /// <summary>
  /// The type of the stochastic model of a benchmark.
  /// </summary>
  public enum BenchmarkType
    : byte
  {
    /// <summary>
    /// Discrete-time Markov chain.
    /// </summary>
    Dtmc = 0,

    /// <summary>
    /// Continuous-time Markov chain.
    /// </summary>
    Ctmc = 1,

    /// <summary>
    /// Markov decision process.
    /// </summary>
    Mdp = 2,

    /// <summary>
    /// Markov automaton.
    /// </summary>
    Ma = 3,

    /// <summary>
    /// Probabilistic timed automaton.
    /// </summary>
    Pta = 4
  }
}
