/*
 * Holds the option flags and storage settings that configure an exploration, and the figures
 * recorded about one: elapsed time, rate, partition iterations, and peak and final memory. Both
 * nested classes are plain mutable field bags with no logic.
 */
using System;
using System.Runtime.CompilerServices;
using Pelrifen.Serialization;

namespace Pelrifen.StateSpace {
  public static class StateSpaceExploration {

    public sealed class Configuration {
      public bool CollectDiagnostics;
      public bool FixDeadlocks = false;
      public bool IgnoreDeadlocks = false;
      public bool UseDtmcSemantics = false;
      public bool CompressStateChains = false;
      public bool RejectNegativeRewards = false;
      public bool IsContinuousTimeMarkovModel = false;
      public bool UseRationalValues = false;
      public System.IO.DirectoryInfo StorageLocation = null;
      public StorageMode StorageMode;
      public ICompressionAlgorithm Compression;
    }

    public sealed class Diagnostics {
      public TimeSpan Time;
      public double Rate;
      public int PartitionIterations;
      public long PeakMemory;
      public long FinalMemory;
    }
  }
}
