/*
 * Connects the managed model checker to the native library "NativeMC" through P/Invoke. It checks
 * which native features and which CPU vendor are available, runs interval iteration, and computes
 * maximal end components. Both computations gather the state space's arrays with
 * StateSpaceDataAccessor and pack the pointers into a sequential StateSpaceData struct passed by
 * reference. Cancellation works by registering a token callback that sets an int flag the native
 * code receives by reference. Native messages come back through a Cdecl callback that formats
 * UTF-8 strings and hands them to the LocationErrorHandler. Each computation marks its
 * OperationState completed in a finally block, whatever the outcome.
 */
using System;
using System.Threading;
using System.Runtime.InteropServices;
using System.Globalization;
using Pelrifen.StateSpace;
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using UnsafeBitSet = Pelrifen.StateSpace.UnsafeBitSet;

namespace Pelrifen.ModelChecking {
  internal static class Native {
    /// <summary>
    /// Sequential layout keeps the fields in declaration order, and that order is the contract with
    /// the native library. The declaration order differs from the constructor's parameter order, so
    /// reordering or retyping a field changes what the native side reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct StateSpaceData {
      public int UseRationalValues;
      public ulong StateCount;
      public unsafe ulong *AvoidStates;
      public unsafe ulong *GoalStates;
      public unsafe ulong *StateTransitions;
      public ulong TransitionCount;
      public unsafe ulong *TransitionBranches;
      public ulong BranchCount;
      public unsafe ulong *BranchTargetStates;
      /// <summary>
      /// Typed void because it points either to a Rational array or to a double array;
      /// UseRationalValues tells the native side which one.
      /// </summary>
      public unsafe void *BranchProbabilities;

      public unsafe StateSpaceData(ulong stateCount,
                                   State *states,
                                   ulong *avoidStates,
                                   ulong *targetStates,
                                   ulong transitionCount,
                                   Transition *transitions,
                                   ulong branchCount,
                                   Branch *branches,
                                   void *probabilities,
                                   bool useRationalValues) {
        this.StateCount = stateCount;
        // The state, transition and branch arrays are passed as ulong pointers, so their element
        // layout must match what the native library expects.
        this.StateTransitions = (ulong*)states;
        this.AvoidStates = avoidStates;
        this.GoalStates = targetStates;
        this.TransitionCount = transitionCount;
        this.TransitionBranches = (ulong*)transitions;
        this.BranchCount = branchCount;
        this.BranchTargetStates = (ulong*)branches;
        this.BranchProbabilities = probabilities;
        // Stored as an int rather than a bool, so the struct holds a plain 4-byte value.
        this.UseRationalValues = useRationalValues ? 1 : 0;
      }
    }

    /// <summary>
    /// A delegate passed directly as a P/Invoke argument stays reachable for the duration of that
    /// call, which is as long as the native side may invoke it here.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private unsafe delegate void ErrorHandlerCallback(void *identifier, void *message, Severity severity);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int CancellationCallback();

    /// <summary>
    /// Returns the width of the native size type. GetSupport compares it with sizeof(nint) to
    /// reject a library built for another pointer size.
    /// </summary>
    [DllImport("NativeMC", EntryPoint = "GetSizeOfSizeType", CallingConvention = CallingConvention.Cdecl)]
    private static extern int GetSizeOfSizeType();

    [DllImport("NativeMC", EntryPoint = "GetNativeSupportMask", CallingConvention = CallingConvention.Cdecl)]
    private static extern NativeSupport GetNativeSupport();

    [DllImport("NativeMC", EntryPoint = "GetCpuVendor", CallingConvention = CallingConvention.Cdecl)]
    private unsafe static extern nuint GetCpuVendor(void *dest, nuint buf_size);

    /// <summary>
    /// iterationCount and currentWidth are passed by reference so the native code writes progress
    /// into the same variables the status callback reads. Cancel is polled the same way.
    /// </summary>
    [DllImport("NativeMC", EntryPoint = "IntervalIteration", CallingConvention = CallingConvention.Cdecl)]
    private static extern IterationResult NativeIntervalIteration(ref StateSpaceData stateSpace,
                                                                  ref IterationConfiguration config,
                                                                  ref long iterationCount,
                                                                  ref double currentWidth,
                                                                  ref int fpErrorReported,
                                                                  ErrorHandlerCallback error,
                                                                  ref int cancel);

    /// <summary>
    /// ecNumbers must point to one int per state, which the native code fills with component
    /// numbers. ecCount receives how many components were found.
    /// </summary>
    [DllImport("NativeMC", EntryPoint = "MaximalEndComponents", CallingConvention = CallingConvention.Cdecl)]
    private unsafe static extern NativeResult NativeMaximalEndComponents(ref StateSpaceData stateSpace,
                                                                         int *ecNumbers,
                                                                         out int ecCount,
                                                                         ErrorHandlerCallback error,
                                                                         ref int cancel);

    /// <summary>
    /// Fetches every array the native algorithms need and holds the matching disposers until the
    /// accessor itself is disposed.
    /// </summary>
    private sealed class StateSpaceDataAccessor : IDisposable {
      public StateSpaceData StateSpaceData;

      /// <summary>
      /// One disposer for each of the six arrays, in the order the constructor obtains them.
      /// </summary>
      private readonly Disposer[] disposers;

      public unsafe StateSpaceDataAccessor(StateSpace.StateSpace stateSpace, string avoidStatesKey, string targetStatesKey) {
        this.disposers = new Disposer[6];
        State *states;
        disposers[0] = stateSpace.GetStates(out states);
        UnsafeBitSet avoidStates;
        disposers[1] = stateSpace.GetAtomicProposition(avoidStatesKey, out avoidStates);
        UnsafeBitSet targetStates;
        disposers[2] = stateSpace.GetAtomicProposition(targetStatesKey, out targetStates);
        Transition *transitions;
        disposers[3] = stateSpace.GetTransitions(out transitions);
        Branch *branches;
        disposers[4] = stateSpace.GetBranches(out branches);
        Rational *rationalProbabilities;
        double *floatingProbabilities;
        // Both probability pointers are fetched, but only the one that matches UseRationalValues
        // is passed on.
        disposers[5] = stateSpace.GetProbabilities(out rationalProbabilities, out floatingProbabilities);

        // The checked casts throw OverflowException on a negative count instead of passing a huge
        // unsigned value to native code.
        this.StateSpaceData = new StateSpaceData(checked((ulong)stateSpace.StateCount), states,
                                                 avoidStates == null ? null : avoidStates.Blocks,    // null if no avoid states are present
                                                 targetStates == null ? null : targetStates.Blocks,  // null if no target states are present
                                                 checked((ulong)stateSpace.TransitionCount), transitions,
                                                 checked((ulong)stateSpace.BranchCount), branches,
                                                 stateSpace.UseRationalValues ? (double*)rationalProbabilities : floatingProbabilities,
                                                 stateSpace.UseRationalValues);
      }

      /// <summary>
      /// Both callers dispose this in a using block, after the native call has returned, because
      /// the pointers in StateSpaceData are used only within that scope.
      /// </summary>
      public void Dispose() {
        foreach (var disposer in disposers) {
          disposer.Dispose();
        }
      }
    }

    /// <summary>
    /// With no handler this returns null, so the native side receives a null function pointer.
    /// Otherwise the native message is treated as a composite format string filled with formatArgs.
    /// For example, IntervalIteration passes the property name, so a "{0}" in a native message
    /// becomes that name.
    /// </summary>
    private unsafe static ErrorHandlerCallback GetErrorHandlerCallback(LocationErrorHandler leh, params string[] formatArgs) {
      if (leh == null) {
        return null;
      }
      return (identifier, message, severity) =>
      {
        var localLeh = leh;
        // A null identifier or message becomes an empty string rather than a null.
        string localId = identifier == null ? string.Empty : Marshal.PtrToStringUTF8((IntPtr)identifier);
        string localMessage;
        if (message == null) {
          localMessage = string.Empty;
        } else {
          var format = Marshal.PtrToStringUTF8((IntPtr)message);
          var args = formatArgs;
          localMessage = string.Format(format, args);
        }
        localLeh(localId, localMessage, severity);
      };
    }

    /// <summary>
    /// Reports what the native library can do and which CPU vendor it detects. NativeSupport.None
    /// means the native paths must not be used.
    /// </summary>
    public unsafe static (NativeSupport, CpuVendor) GetSupport() {
      NativeSupport nativeSupport;
      try {
        nativeSupport = GetNativeSupport();
      } catch {
        nativeSupport = NativeSupport.None;
      }

      CpuVendor cpuVendor;
      // Without native support the vendor is not queried at all and is reported as Other.
      if (nativeSupport == NativeSupport.None) {
        cpuVendor = CpuVendor.Other;
      } else {
        string vendorId = null;
        void *bufP = null;
        try {
          // The vendor id is 12 characters, so 13 bytes leave room for the terminating zero.
          bufP = NativeMemory.Alloc(13);  // buffer needs to be 12 bytes + null terminator (13 bytes in total)
          GetCpuVendor(bufP, 13);
          vendorId = Marshal.PtrToStringUTF8((IntPtr)bufP);
        } finally {
          NativeMemory.Free(bufP);
        }
        // Only these two exact vendor strings are recognised. Any other value, including a null,
        // maps to Other.
        cpuVendor = vendorId == "GenuineIntel" ? CpuVendor.Intel :
                    vendorId == "AuthenticAMD" ? CpuVendor.AMD : CpuVendor.Other;

        // A size-type width that differs from nint means the native pointer and size fields would
        // not line up with the managed structs. In that case support is disabled, although the
        // vendor is still returned.
        if (GetSizeOfSizeType() != sizeof(nint)) {
          nativeSupport = NativeSupport.None;
        }
      }
      return (nativeSupport, cpuVendor);
    }

    /// <summary>
    /// Runs native interval iteration for the task and converts the returned IterationResult into
    /// an Interval. If a data set is given, it also records the status, iteration count and elapsed
    /// time.
    /// </summary>
    public static Pelrifen.ModelChecking.Interval IntervalIteration(PropertyAnalysisTask task,
                                                                  Pelrifen.StateSpace.StateSpace stateSpace,
                                                                  Pelrifen.Modularity.AnalysisDataSet dataSet,
                                                                  string statusFormat,
                                                                  Pelrifen.Modularity.LocationErrorHandler leh,
                                                                  Pelrifen.Modularity.OperationState operationState) {
      // -1 makes the status callback show "preparing" until the native code writes its first
      // iteration count.
      long iterationCount = -1;
      double currentWidth = double.PositiveInfinity;
      // The nested format gets two slots, which the status callback later fills with the iteration
      // count and the half width.
      var iterationStatusFormat = Utilities.NestFormatString(statusFormat, "interval iteration ({0}, width {1})", 3);
      IntervalIteration.IntervalIterationConfiguration intervalIteration = ModelChecking.IntervalIteration.GetIntervalIteration(task);

      IterationResult result;
      try {
        System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
        int cancelFlag = 0;
        // The callback reports half of the current width with two significant digits. For example,
        // a width of 0.0004 is shown as "0.0002".
        using (operationState.SetStatusCallback(() => iterationCount == -1 ? string.Format(statusFormat, "preparing") :
                                                        string.Format(iterationStatusFormat, iterationCount.ToString(CultureInfo.InvariantCulture), (currentWidth * 0.5).ToString("G2", CultureInfo.InvariantCulture)))) {
          // Cancelling the token sets cancelFlag, which the native code sees through its ref
          // parameter. The registration is removed when this block ends.
          using var cancelRegistration = operationState.CancellationToken.Register(() => cancelFlag = 1);
          using var stateSpaceData = new StateSpaceDataAccessor(stateSpace, task.AvoidStatesKey, task.TargetStatesKey);
          // The flag goes in and out by reference. The native code can set it, and it is copied
          // back to the task only to become true, never to clear it.
          int fpErrorReported = task.FloatingPointErrorReported ? 1 : 0;
          var config = new IterationConfiguration(task, intervalIteration);
          result = NativeIntervalIteration(ref stateSpaceData.StateSpaceData, ref config, ref iterationCount, ref currentWidth, ref fpErrorReported, GetErrorHandlerCallback(leh, task.PropertyName), ref cancelFlag);
          if (fpErrorReported != 0) {
            task.FloatingPointErrorReported = true;
          }
        }
        // Progress is forced to complete only when the iteration finished or got stuck, not when
        // it was cancelled or failed.
        if (result.Status == IterationStatus.Success || result.Status == IterationStatus.Stuck) {
          operationState.Progress = 1.0f;
        }
        stopwatch.Stop();

        // A status entry is added only for non-success outcomes, while the iteration count and
        // time are always recorded.
        if (dataSet != null) {
          var iterationDataSet = new AnalysisDataSet("Interval iteration");
          if (result.Status == IterationStatus.Cancelled) {
            iterationDataSet.AddResult(new AnalysisResult("Status", "Cancelled"), 0);
          } else if (result.Status == IterationStatus.Stuck) {
            iterationDataSet.AddResult(new AnalysisResult("Status", "Stuck"), 0);
          } else if (result.Status == IterationStatus.Error) {
            iterationDataSet.AddResult(new AnalysisResult("Status", "Error"), 0);
          }

          iterationDataSet.AddResult(new AnalysisResult("Iterations", iterationCount), 0);
#pragma warning disable MA0074 // Avoid implicit or explicit culture-sensitive comparison when a culture-insensitive comparison exists
          iterationDataSet.AddResult(new AnalysisResult("Time", stopwatch.Elapsed.TotalSeconds, "s"), 0);
#pragma warning restore MA0074 // Avoid implicit or explicit culture-sensitive comparison when a culture-insensitive comparison exists
          dataSet.AddDataSet(iterationDataSet);
        }

        return (Pelrifen.ModelChecking.Interval)result;
      } finally {
        // Runs on every path, including exceptions, so the operation never stays open.
        operationState.MarkCompleted();
      }
    }

    /// <summary>
    /// Returns false for unsupported property kinds, for state spaces that are too large, when the
    /// native library is unavailable, or when the native decomposition fails. On success it stores
    /// renumbered component indices under the task's key and records their count.
    /// </summary>
    public unsafe static bool ComputeEndComponents(PropertyAnalysisTask task,
                                                   Pelrifen.StateSpace.StateSpace stateSpace,
                                                   Pelrifen.Modularity.AnalysisDataSet dataSet,
                                                   string statusFormat,
                                                   Pelrifen.Modularity.LocationErrorHandler leh,
                                                   Pelrifen.Modularity.OperationState operationState) {
      try {
        operationState.Status = string.Format(statusFormat, "end components (preprocessing)");
        // Two child states: s[0] tracks the native decomposition and s[1] tracks the renumbering.
        OperationState[] s = operationState.Bind(0.9f, 0.1f);
        var endComponents = EndComponents.GetEndComponents(task);
        // Expected-reward, reward-bounded and time-bounded properties are rejected before any
        // native call is made.
        if (endComponents.ExpectedRewardIndex != -1 || endComponents.BoundRewardIndex != -1 || endComponents.IsTimeBounded) {
          leh?.Invoke(string.Empty, "The native end component decomposition implementation does not yet support "
                      + (endComponents.ExpectedRewardIndex != -1 ? "expected-reward"
                      : endComponents.BoundRewardIndex != -1 ? "reward-bounded" : "time-bounded") + " properties.", Severity.Error);
          return false;
        }
        // Component numbers are stored as one int per state, which caps the state count at
        // int.MaxValue - 1.
        if (stateSpace.StateCount > int.MaxValue - 1) {
          leh?.Invoke(string.Empty, "End component decomposition is not supported for state spaces with more than " + (int.MaxValue-1).ToString(CultureInfo.InvariantCulture) + " states.",  Severity.Error);
          return false;
        }
        NativeSupport support;
        try {
          support = GetNativeSupport();
        } catch {
          support = NativeSupport.None;
        }
        if (support == NativeSupport.None) {
          leh?.Invoke(string.Empty, "Native library for end component decomposition unavailable.", Severity.Error);
          return false;
        }

        // The per-state int array must exist before GetData can hand its pointer to the native
        // code.
        stateSpace.AllocateData<int>(endComponents.EndComponentsKey, stateSpace.StateCount, false);
        int endComponentCount;
        int cancelFlag = 0;
        using (var cancelRegistration = operationState.CancellationToken.Register(() => cancelFlag = 1)) {
          using (var stateSpaceData = new StateSpaceDataAccessor(stateSpace, task.AvoidStatesKey, task.TargetStatesKey)) {
            int* endComponentIndex;
            using (stateSpace.GetData<int>(endComponents.EndComponentsKey, out endComponentIndex)) {
              operationState.Status = string.Format(statusFormat, "end components (iterating)");
              var result = NativeMaximalEndComponents(ref stateSpaceData.StateSpaceData,
                                                      endComponentIndex,
                                                      out endComponentCount,
                                                      GetErrorHandlerCallback(leh), ref cancelFlag);
              if (result == NativeResult.Success) {
                s[0].Progress = 1.0f;
              }
              s[0].MarkCompleted();
              // A cancelled run raises OperationCanceledException here instead of returning false,
              // and s[0] has already been marked completed.
              operationState.CancellationToken.ThrowIfCancellationRequested();
              if (result != NativeResult.Success) {
                return false;
              }
              if (endComponents.ReportEndComponentNumber) {
                leh?.Invoke(string.Empty, "Identified " + endComponentCount.ToString(CultureInfo.InvariantCulture) + " maximal end components.", Severity.Info);
              }

              // Renumbering works in place on the same per-state array while it is still held,
              // before its disposer runs.
              Pelrifen.ModelChecking.EndComponents.RenumberEndComponents(endComponentIndex, endComponentCount, stateSpace.StateCount, statusFormat, s[1]);
            }
          }
        }

        // Reached only after every using block has released the state space data.
        dataSet?.AddResult(new AnalysisResult("MECs", endComponentCount));
        endComponents.EndComponentCount = endComponentCount;
        return true;
      } finally {
        operationState.MarkCompleted();
      }
    }

    /// <summary>
    /// Mirrors the native iteration settings. Flags are single bytes so their size is fixed, and
    /// the order and sizes of the enum fields are part of the layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct IterationConfiguration {
      public double HalfWidth;
      public int MaximumIterationCount;
      public byte Maximize;
      public byte IsRelativeWidth;
      public byte ReportCancellation;
      public byte ReturnPartialResults;
      public Fpu Fpu;
      public FpPrecision FpPrecision;
      public FpRounding FpRounding;
      public byte UseSequentialAlgorithm;

      /// <summary>
      /// Throws ArgumentNullException when either argument is null. Maximize is 1 only for
      /// NondeterminismResolution.Maximize, and every other resolution yields 0.
      /// </summary>
      public IterationConfiguration(PropertyAnalysisTask task, IntervalIteration.IntervalIterationConfiguration taskConfig) {
        if (task == null) {
          throw new ArgumentNullException(nameof(task));
        }
        if (taskConfig == null) {
          throw new ArgumentNullException(nameof(taskConfig));
        }

        this.HalfWidth = taskConfig.HalfWidth;
        this.MaximumIterationCount = taskConfig.MaximumIterationCount;
        this.Maximize = (byte)(task.NondeterminismResolution == NondeterminismResolution.Maximize ? 1 : 0);
        this.IsRelativeWidth = (byte)(taskConfig.IsRelativeWidth ? 1 : 0);
        this.ReportCancellation = (byte)(taskConfig.ReportCancellation ? 1 : 0);
        this.ReturnPartialResults = (byte)(taskConfig.ReturnPartialResults ? 1 : 0);
        this.Fpu = taskConfig.Fpu;
        this.FpPrecision = taskConfig.FpPrecision;
        this.FpRounding = taskConfig.FpRounding;
        this.UseSequentialAlgorithm = (byte)(taskConfig.UseSequentialAlgorithm ? 1 : 0);
      }

      /// <summary>
      /// Fills the same fields from explicit values, for callers that have no task or task
      /// configuration.
      /// </summary>
      public IterationConfiguration(bool maximize, double halfWidth, bool isRelativeWidth,
                                    int maximumIterationCount, bool reportCancellation, bool returnPartialResults,
                                    Fpu fpu, FpPrecision fpPrecision, FpRounding fpRounding, bool useSequentialAlgorithm) {
        HalfWidth = halfWidth;
        MaximumIterationCount = maximumIterationCount;
        Maximize = (byte)(maximize ? 1 : 0);
        IsRelativeWidth = (byte)(isRelativeWidth ? 1 : 0);
        ReportCancellation = (byte)(reportCancellation ? 1 : 0);
        ReturnPartialResults = (byte)(returnPartialResults ? 1 : 0);
        Fpu = fpu;
        FpPrecision = fpPrecision;
        FpRounding = fpRounding;
        UseSequentialAlgorithm = (byte)(useSequentialAlgorithm ? 1 : 0);
      }
    }
  }
}
