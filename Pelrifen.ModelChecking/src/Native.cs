using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;

using Pelrifen.Modularity;
using Pelrifen.Expressions;
using Pelrifen.StateSpace;

namespace Pelrifen.ModelChecking
{
    /// <summary>
    /// Provides access to native code for memory- and time-efficient computation of various queries.
    /// </summary>
    internal static class Native
    {
        /// <summary>
        /// State space data in the format used by the native implementation.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct StateSpaceData
        {
            /// <summary>
            /// The number of states.
            /// </summary>
            public UInt64 StateCount;
            /// <summary>
            /// Pointer to an array of state structs of the layout expected by the native implementation.
            /// </summary>
            public unsafe Pelrifen.StateSpace.State* States;
            /// <summary>
            /// Pointer to an array of block of bits for fast look-up.
            /// </summary>
            public unsafe UInt64* AvoidStates;
            /// <summary>
            /// Pointer to an array of block of bits for fast look-up.
            /// </summary>
            public unsafe UInt64* TargetStates;
            /// <summary>
            /// The number of transitions.
            /// </summary>
            public UInt64 TransitionCount;
            /// <summary>
            /// Pointer to an array of transition structs of the layout expected by the native implementation.
            /// </summary>
            public unsafe Pelrifen.StateSpace.Transition* Transitions;
            /// <summary>
            /// The number of branches.
            /// </summary>
            public UInt64 BranchCount;
            /// <summary>
            /// Pointer to an array of branch structs of the layout expected by the native implementation.
            /// </summary>
            public unsafe Pelrifen.StateSpace.Branch* Branches;
            /// <summary>
            /// Pointer to an array of either double or rational probabilities of the layout expected by the native implementation.
            /// </summary>
            public unsafe void* Probabilities;
            /// <summary>
            /// Specifies whether probabilities are stored using double or rational values.
            /// </summary>
            /// <remarks>
            /// In order to allow marshalling into unmanaged memory this field uses the type <see cref="Int32"/>
            /// even though it encodes a boolean value (with a zero value representing <see langword="false"/>
            /// and a non-zero value representing <see langword="true"/>).
            /// </remarks>
            public Int32 UseRationalValues;

            /// <summary>
            /// Initializes a new instance.
            /// </summary>
            public unsafe StateSpaceData(UInt64 stateCount, Pelrifen.StateSpace.State* states, UInt64* avoidStates, UInt64* targetStates, UInt64 transitionCount, Pelrifen.StateSpace.Transition* transitions, UInt64 branchCount, Pelrifen.StateSpace.Branch* branches, void* probabilities, Boolean useRationalValues)
            {
                this.StateCount = stateCount;
                this.States = states;
                this.AvoidStates = avoidStates;
                this.TargetStates = targetStates;
                this.TransitionCount = transitionCount;
                this.Transitions = transitions;
                this.BranchCount = branchCount;
                this.Branches = branches;
                this.Probabilities = probabilities;
                // Native code reads fields at fixed offsets, so field order and types must match
                // its struct. LayoutKind.Sequential keeps the declaration order.
                this.UseRationalValues = useRationalValues ? 1 : 0;
            }
        }

        /// <summary>
        /// Helper class: grants access to the raw content of a <see cref="StateSpace"/> in the format expected by the native implementation.
        /// </summary>
        private sealed class StateSpaceDataAccessor : IDisposable
        {
            /// <summary>
            /// Content of the state space.
            /// </summary>
            public StateSpaceData StateSpaceData;
            /// <summary>
            /// State space element accessors.
            /// </summary>
            private readonly Disposer[] disposers;

            /// <summary>
            /// Initializes a new instance.
            /// </summary>
            /// <param name="stateSpace">The state space.</param>
            /// <param name="avoidStatesKey">The avoid states to use.</param>
            /// <param name="targetStatesKey">The target states to use.</param>
            public StateSpaceDataAccessor(StateSpace.StateSpace stateSpace, string avoidStatesKey, string targetStatesKey)
            {
                unsafe
                {
                    UnsafeBitSet avoidBitmap = null;
                    UnsafeBitSet targetBitmap = null;
                    // There is one slot per accessor. Slots 1 and 2 stay default when no key is
                    // given, and Dispose still visits them.
                    this.disposers = new Disposer[8];

                    State* states;
                    this.disposers[0] = stateSpace.GetStates(out states);
                    this.disposers[1] = avoidStatesKey == null ? default : stateSpace.GetBitmap(avoidStatesKey, out avoidBitmap);
                    this.disposers[2] = targetStatesKey == null ? default : stateSpace.GetBitmap(targetStatesKey, out targetBitmap);
                    Transition* transitions;
                    this.disposers[3] = stateSpace.GetTransitions(out transitions);
                    Branch* branches;
                    this.disposers[4] = stateSpace.GetBranches(out branches);
                    Rational* rationalProbabilities;
                    Double* preprocessedProbabilities;
                    // Both probability arrays are requested, but only the one selected by
                    // UseRationalValues is handed to native code.
                    this.disposers[5] = stateSpace.GetProbabilities(out rationalProbabilities, out preprocessedProbabilities);
                    // The checked casts throw OverflowException for a negative count instead of
                    // passing a huge unsigned value.
                    this.StateSpaceData = new StateSpaceData(
                            checked((UInt64)stateSpace.StateCount),
                            states,
                            avoidBitmap == null ? null : BlocksOf(stateSpace, avoidBitmap, out this.disposers[6]),
                            targetBitmap == null ? null : BlocksOf(stateSpace, targetBitmap, out this.disposers[7]),
                            checked((UInt64)stateSpace.TransitionCount),
                            transitions,
                            checked((UInt64)stateSpace.BranchCount),
                            branches,
                            stateSpace.UseRationalValues ? rationalProbabilities : preprocessedProbabilities,
                            stateSpace.UseRationalValues);
                }
            }

            /// <summary>
            /// UnsafeBitSet keeps its blocks private, so native code gets a copy of the bitmap in
            /// temporary state space data, released with the other accessors (slots 6 and 7).
            /// </summary>
            private static unsafe UInt64* BlocksOf(StateSpace.StateSpace stateSpace, UnsafeBitSet bitmap, out Disposer disposer)
            {
                disposer = stateSpace.GetTemporaryData<UInt64>(Math.Max((stateSpace.StateCount + 63) / 64, 1), out UInt64* blocks, true);
                bitmap.CopyTo(new UnsafeBitSet((byte*)blocks, stateSpace.StateCount), 0, stateSpace.StateCount);
                return blocks;
            }

            /// <summary>
            /// Disposes of all accessors.
            /// </summary>
            public void Dispose()
            {
                // The pointers in StateSpaceData are only valid until this runs, so callers keep
                // the accessor alive for the whole native call.
                foreach (var d in this.disposers)
                    d.Dispose();
            }
        }

        /// <summary>
        /// Provides information about the native library.
        /// </summary>
        /// <returns>
        /// <para>
        /// Returns the level of support (<see cref="NativeSupport.None"/> for fail-over) and vendor.
        /// </para>
        /// </returns>
        public static unsafe (NativeSupport Support, CpuVendor Vendor) GetSupport()
        {
            NativeSupport support;
            try
            {
                // The P/Invoke throws when the library or entry point cannot be loaded. Any
                // failure counts as no native support.
                support = GetNativeSupport();
            }
            catch
            {
                support = NativeSupport.None;
            }
            CpuVendor vendor;
            if (support == NativeSupport.None)
            {
                vendor = CpuVendor.Other;
            }
            else
            {
                string vendorString = null;
                void* buffer = null;
                try
                {
                    // The compared vendor names are 12 characters, so 13 bytes leave room for the
                    // terminating zero that PtrToStringUTF8 reads up to.
                    buffer = NativeMemory.Alloc(13);
                    GetCpuVendor(buffer, 13);
                    vendorString = Marshal.PtrToStringUTF8((IntPtr)buffer);
                }
                finally
                {
                    // NativeMemory.Free accepts null, which covers a failed allocation.
                    NativeMemory.Free(buffer);
                }
                // An empty or unknown vendor string maps to Other.
                vendor = vendorString switch
                {
                    "GenuineIntel" => CpuVendor.Intel,
                    "AuthenticAMD" => CpuVendor.AMD,
                    _ => CpuVendor.Other
                };
                // UIntPtr parameters stand in for the native size type. If its width differs from
                // the managed pointer width, native support is turned off.
                if (GetSizeOfSizeType() != sizeof(IntPtr))
                    support = NativeSupport.None;
            }
            return (support, vendor);
        }

        /// <summary>
        /// Delegates passed to native code use Cdecl to match the DllImport declarations.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private unsafe delegate void ErrorHandlerCallback(void* identifier, void* message, Severity severity);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate Int32 CancellationCallback();

        [DllImport("NativeMC", EntryPoint = "GetSizeOfSizeType", CallingConvention = CallingConvention.Cdecl)]
        private static extern Int32 GetSizeOfSizeType();

        [DllImport("NativeMC", EntryPoint = "GetNativeSupportMask", CallingConvention = CallingConvention.Cdecl)]
        private static extern NativeSupport GetNativeSupport();

        [DllImport("NativeMC", EntryPoint = "GetCpuVendor", CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe UIntPtr GetCpuVendor(void* dest, UIntPtr buf_size);

        [DllImport("NativeMC", EntryPoint = "IntervalIteration", CallingConvention = CallingConvention.Cdecl)]
        private static extern IterationResult NativeIntervalIteration(
            ref StateSpaceData stateSpace,
            ref IterationConfiguration config,
            ref Int64 iterationCount,
            ref Double currentWidth,
            ref Int32 fpErrorReported,
            ErrorHandlerCallback error,
            ref Int32 cancel);

        /// <summary>
        /// Performs interval iteration.
        /// </summary>
        /// <param name="task">The property analysis task.</param>
        /// <param name="stateSpace">The state space.</param>
        /// <param name="dataSet">A data set for analysis results.</param>
        /// <param name="statusFormat">A format string for operation status reports.</param>
        /// <param name="leh">A location error handler.</param>
        /// <param name="operationState">An operation state.</param>
        /// <returns>The interval resulting from the iteration.</returns>
        public static unsafe Interval IntervalIteration(PropertyAnalysisTask task, StateSpace.StateSpace stateSpace,
            AnalysisDataSet dataSet, String statusFormat, LocationErrorHandler leh, OperationState operationState)
        {
            IntervalIteration.IntervalIterationConfiguration icfg = Pelrifen.ModelChecking.IntervalIteration.GetIntervalIteration(task);
            try
            {
                var sw = Stopwatch.StartNew();
                // -1 means native code has not yet reported an iteration, and the status callback
                // shows "preparing" until then.
                Int64 iterationCount = -1;
                String iterationStatusFormat = Utilities.NestFormatString(statusFormat, "interval iteration ({0}, width {1})", 3);
                Double currentWidth = Double.PositiveInfinity;

                IterationResult result;

                // The flag is an Int32 so it can be passed by reference as a native int. The
                // cancellation registration sets it, and native code can read it while the call
                // runs.
                Int32 cancelFlag = 0;
                using (operationState.SetStatusCallback(() =>
                {
                    if (iterationCount != -1)
                        return String.Format(iterationStatusFormat, iterationCount.ToString(CultureInfo.InvariantCulture), (currentWidth * 0.5).ToString("G2", CultureInfo.InvariantCulture));
                    else
                        return String.Format(statusFormat, "preparing");
                }))
                using (operationState.CancellationToken.Register(() => cancelFlag = 1))
                using (StateSpaceDataAccessor ssdata = new(stateSpace, task.AvoidStatesKey, task.TargetStatesKey))
                {
                    // The flag is passed in and out, so a floating-point error already reported
                    // for this task is known to native code. The flag is only ever set here, never
                    // cleared.
                    Int32 fpErrorReportedFlag = task.FloatingPointErrorReported ? 1 : 0;
                    IterationConfiguration config = new(task, icfg);
                    result = NativeIntervalIteration(ref ssdata.StateSpaceData, ref config, ref iterationCount,
                        ref currentWidth, ref fpErrorReportedFlag, GetErrorHandlerCallback(leh, task.PropertyName),
                        ref cancelFlag);
                    if (fpErrorReportedFlag != 0)
                        task.FloatingPointErrorReported = true;
                }

                // Progress is completed only for Success and Stuck. A cancelled or failed run
                // leaves progress where it was.
                if (result.Status == IterationStatus.Finished || result.Status == IterationStatus.Stuck)
                    operationState.Progress = 1;
                sw.Stop();

                if (dataSet != null)
                {
                    AnalysisDataSet ds = new("Interval iteration");
                    // Success adds no Status row; only the abnormal outcomes are recorded.
                    if (result.Status == IterationStatus.Cancelled)
                        ds.AddResult(new AnalysisResult("Status", "Cancelled"));
                    else if (result.Status == IterationStatus.Stuck)
                        ds.AddResult(new AnalysisResult("Status", "Stuck"));
                    else if (result.Status == IterationStatus.Error)
                        ds.AddResult(new AnalysisResult("Status", "Error"));
                    ds.AddResult(new AnalysisResult("Iterations", iterationCount));
                    ds.AddResult(new AnalysisResult("Time", sw.Elapsed.TotalSeconds, "s"));
                    dataSet.AddDataSet(ds);
                }

                return (Interval)result;
            }
            finally
            {
                // The finally block marks the operation completed even when the accessor or the
                // native call throws.
                operationState.MarkCompleted();
            }
        }

        /// <summary>
        /// Helper method for wrapping an error handler delegate for passing it to native code. 
        /// </summary>
        /// <param name="leh">The error handler.</param>
        /// <param name="formatArgs">An array of replacement arguments for formatting messages.</param> 
        /// <returns>A value which may be passed into native code.</returns>
        private static unsafe ErrorHandlerCallback GetErrorHandlerCallback(LocationErrorHandler leh, params String[] formatArgs)
        {
            // A null delegate reaches native code as a null function pointer.
            if (leh == null)
                return null;
            // The marshaller keeps this delegate alive only for the duration of the P/Invoke call,
            // so native code must not call it after returning.
            return (identifier, message, severity) =>
            {
                // Native messages are used as format strings with formatArgs. In interval
                // iteration, {0} becomes the property name, and literal braces in a message must
                // be doubled.
                leh(identifier == null ? string.Empty : Marshal.PtrToStringUTF8((IntPtr)identifier),
                    message == null ? string.Empty : string.Format(Marshal.PtrToStringUTF8((IntPtr)message), formatArgs),
                    severity);
            };
        }

        /// <summary>
        /// Configuration for native interval iteration.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct IterationConfiguration
        {
            /// <summary>
            /// The target half width. Interval iteration stops once this width is reached or the interval is abnormal.
            /// </summary>
            public Double HalfWidth;
            /// <summary>
            /// The maximum number of iterations to perform (in each direction).
            /// </summary>
            public Int32 MaximumIterationCount;
            /// <summary>
            /// Specifies whether to maximize (non-zero) or minimize (zero).
            /// </summary>
            public Byte Maximize;
            /// <summary>
            /// Specifies whether <see cref="HalfWidth"/> refers to the absolute (zero) or the relative (non-zero) width of the interval.
            /// </summary>
            public Byte IsRelativeWidth;
            /// <summary>
            /// Non-zero means true, as for the other Byte flags.
            /// </summary>
            public Byte ReportCancellation;
            public Byte ReturnPartialResults;
            /// <summary>
            /// Specifies the floating-point unit to use. Use the enumeration values from <see cref="Fpu"/> for assignment.
            /// </summary>
            public Fpu Fpu;
            /// <summary>
            /// Specifies the floating-point precision to use. Use the enumeration values from <see cref="FpPrecision"/> for assignment.
            /// </summary>
            public FpPrecision FpPrecision;
            /// <summary>
            /// Specifies the floating-point rounding behavior. Use the enumeration values from <see cref="FpRounding"/> for assignment.
            /// </summary>
            public FpRounding FpRounding;
            /// <summary>
            /// Specifies whether the sequential interval iteration algorithm is used (non-zero) or the simultaneous one (zero).
            /// </summary>
            public Byte UseSequentialAlgorithm;

            /// <summary>
            /// Initializes a new instance.
            /// </summary>
            public IterationConfiguration(PropertyAnalysisTask task, IntervalIteration.IntervalIterationConfiguration taskConfig)
            {
                if (task == null)
                    throw new ArgumentNullException(nameof(task));
                if (taskConfig == null)
                    throw new ArgumentNullException(nameof(taskConfig));
                this.HalfWidth = taskConfig.HalfWidth;
                this.MaximumIterationCount = (taskConfig.MaximumIterationCount);
                this.Maximize = (Byte)(task.NondeterminismResolution == NondeterminismResolution.Maximum ? 1 : 0);
                this.IsRelativeWidth = (Byte)(taskConfig.IsRelativeWidth ? 1 : 0);
                this.ReportCancellation = (Byte)(taskConfig.ReportCancellation ? 1 : 0);
                this.ReturnPartialResults = (Byte)(taskConfig.ReturnPartialResults ? 1 : 0);
                this.Fpu = taskConfig.Fpu;
                this.FpPrecision = taskConfig.FpPrecision;
                this.FpRounding = taskConfig.FpRounding;
                this.UseSequentialAlgorithm = (Byte)(taskConfig.UseSequentialAlgorithm ? 1 : 0);
            }

            /// <summary>
            /// Initializes a new instance.
            /// </summary>
            public IterationConfiguration(Boolean maximize, Double halfWidth, Boolean isRelativeWidth, Int32 maximumIterationCount,
                Boolean reportCancellation, Boolean returnPartialResults, Fpu fpu, FpPrecision fpPrecision, FpRounding fpRounding, Boolean useSequentialAlgorithm)
            {
                this.HalfWidth = halfWidth;
                this.MaximumIterationCount = (maximumIterationCount);
                this.Maximize = (Byte)(maximize ? 1 : 0);
                this.IsRelativeWidth = (Byte)(isRelativeWidth ? 1 : 0);
                this.ReportCancellation = (Byte)(reportCancellation ? 1 : 0);
                this.ReturnPartialResults = (Byte)(returnPartialResults ? 1 : 0);
                this.Fpu = fpu;
                this.FpPrecision = fpPrecision;
                this.FpRounding = fpRounding;
                this.UseSequentialAlgorithm = (Byte)(useSequentialAlgorithm ? 1 : 0);
            }
        }

        [DllImport("NativeMC", EntryPoint = "MaximalEndComponents", CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe NativeResult NativeMaximalEndComponents(
            ref StateSpaceData stateSpace,
            Int32* ecNumbers,
            out Int32 ecCount,
            ErrorHandlerCallback error,
            ref Int32 cancel);

        /// <summary>
        /// Computes maximal end components.
        /// </summary>
        /// <param name="task">The property analysis task.</param>
        /// <param name="stateSpace">The state space.</param>
        /// <param name="dataSet">A data set for analysis results.</param>
        /// <param name="statusFormat">A format string for operation status reports.</param>
        /// <param name="leh">A location error handler.</param>
        /// <param name="operationState">An operation state.</param>
        /// <returns>True on successual execution, false on errors.</returns>
        public static unsafe Boolean ComputeEndComponents(PropertyAnalysisTask task, StateSpace.StateSpace stateSpace,
            AnalysisDataSet dataSet, String statusFormat, LocationErrorHandler leh, OperationState operationState)
        {
            try
            {
                operationState.Status = String.Format(statusFormat, "end components (preprocessing)");
                // subStates[0] tracks the native decomposition and subStates[1] the renumbering,
                // bound with 0.9 and 0.1.
                OperationState[] subStates = operationState.Bind(0.9f, 0.1f);

                EndComponents.EndComponentsConfiguration ecfg = EndComponents.GetEndComponents(task);
                // Unsupported property kinds are rejected before any per-state data is allocated.
                if (ecfg.ExpectedRewardIndex != -1 || ecfg.BoundRewardIndex != -1 || ecfg.IsTimeBounded)
                {
                    leh?.Invoke(String.Empty, "The native end component decomposition implementation does not yet support " +
                        (ecfg.ExpectedRewardIndex != -1 ? "expected-reward" : (ecfg.BoundRewardIndex != -1 ? "reward-bounded" : "time-bounded")) + " properties.", Severity.Error);
                    return false;
                }
                // End component numbers and the count are Int32, so at most 2,147,483,646 states
                // are accepted.
                if (stateSpace.StateCount > Int32.MaxValue - 1)
                {
                    leh?.Invoke(String.Empty, "End component decomposition is not supported for state spaces with more than " +
                            (Int32.MaxValue - 1).ToString(CultureInfo.InvariantCulture) + " states.", Severity.Error);
                    return false;
                }
                NativeSupport support;
                try
                {
                    support = GetNativeSupport();
                }
                catch
                {
                    support = NativeSupport.None;
                }
                if (support == NativeSupport.None)
                {
                    leh?.Invoke(String.Empty, "Native library for end component decomposition unavailable.", Severity.Error);
                    return false;
                }

                // There is one Int32 per state, allocated before the accessor so GetData can
                // expose it to native code, which fills it.
                stateSpace.AllocateData<Int32>(ecfg.EndComponentsKey, stateSpace.StateCount, false);

                Int32 cancelFlag = 0;

                using (operationState.CancellationToken.Register(() => cancelFlag = 1))
                using (StateSpaceDataAccessor ssdata = new(stateSpace, task.AvoidStatesKey, task.TargetStatesKey))
                {
                    Int32* ecNumbers;
                    using (Disposer ecdisp = stateSpace.GetData<Int32>(ecfg.EndComponentsKey, out ecNumbers))
                    {
                        operationState.Status = String.Format(statusFormat, "end components (iterating)");
                        NativeResult result = NativeMaximalEndComponents(ref ssdata.StateSpaceData,
                            ecNumbers, out Int32 ecCount, GetErrorHandlerCallback(leh), ref cancelFlag);
                        // Progress is completed only on success, but the sub-state is always
                        // marked completed before a possible throw.
                        if (result == NativeResult.Finished)
                            subStates[0].Progress = 1;
                        subStates[0].MarkCompleted();
                        // A requested cancellation surfaces as OperationCanceledException rather
                        // than false, even if the native call finished.
                        operationState.CancellationToken.ThrowIfCancellationRequested();
                        if (result != NativeResult.Finished)
                            return false;
                        if (ecfg.ReportEndComponentNumber)
                            leh?.Invoke(String.Empty, "Identified " + ecCount.ToString(CultureInfo.InvariantCulture) + " maximal end components.", Severity.Info);
                        // The native numbering is renumbered in place before the count is
                        // published.
                        EndComponents.RenumberEndComponents(ecNumbers, ecCount, stateSpace.StateCount, statusFormat, subStates[1]);
                        dataSet?.AddResult(new("MECs", ecCount));
                        // EndComponentCount is set only on the successful path.
                        ecfg.EndComponentCount = ecCount;
                    }
                }

                return true;
            }
            finally
            {
                // The finally block marks the operation completed on every exit, including the
                // early returns and exceptions.
                operationState.MarkCompleted();
            }
        }
    }
}
