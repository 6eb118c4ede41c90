/*
 * Tracks the progress and status of an operation that can be split into weighted sub-operations.
 * Bind turns a node into a tree of children, and every child shares the root's lock and
 * cancellation token. A leaf gets its values from the setters or from polled callbacks, while a
 * bound parent sums its children's progress and reports the status of the child that appears to be
 * running. A root with a nonzero update period raises PropertyChanged on a timer, and
 * MarkCompleted stops that timer with one last notification.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;

namespace Pelrifen.Modularity;

/// <summary>
/// Encapsulates state information for an asynchronous operation.
/// </summary>
public sealed class OperationState : INotifyPropertyChanged
{
    private readonly CancellationToken cancellationToken;
    private readonly OperationState parent;
    /// <summary>
    /// Created by the root and passed to every child, so one monitor guards the whole tree;
    /// Progress and Status recurse into children while holding it, which works because Monitor
    /// locks are reentrant.
    /// </summary>
    private readonly object lockObj;
    private string status;
    /// <summary>
    /// NaN marks a node whose progress comes from its children; Bind sets it, and a later set of
    /// Progress replaces it, after which the children are no longer read.
    /// </summary>
    private float progress;
    private bool isCompleted;
    private float[] childWeights;
    private OperationState[] children;
    private Timer statusPollingTimer;
    private Func<string> statusCallback;
    private Func<float> progressCallback;
    public event PropertyChangedEventHandler? PropertyChanged;

    public OperationState(CancellationToken cancellationToken, int updatePeriod = 500)
    {
        this.cancellationToken = cancellationToken;
        // The timer first fires after updatePeriod milliseconds and then repeats at that period;
        // an updatePeriod of 0 creates no timer, so this node never raises PropertyChanged.
        this.statusPollingTimer = (updatePeriod == 0)? null :
            new Timer(this.OnStatusOrProgressChanged, null, updatePeriod, updatePeriod);
        this.lockObj = new object();
    }

    /// <summary>
    /// Called only by Bind; children get no polling timer, so they raise no PropertyChanged events
    /// of their own.
    /// </summary>
    private OperationState(OperationState parent, CancellationToken cancellationToken)
    {
        this.cancellationToken = cancellationToken;
        this.parent = parent;
        this.lockObj = parent.lockObj;
    }

    /// <summary>
    /// A second Bind, or a Bind after a callback was set, throws InvalidOperationException.
    /// </summary>
    public OperationState[] Bind(params float[] childWeights)
    {
        ArgumentNullException.ThrowIfNull(childWeights, nameof(childWeights));
        if (childWeights.Length == 0)
        {
            throw new ArgumentException("childWeights must not be empty.", nameof(childWeights));
        }

        lock (this.lockObj)
        {
            if (this.children is not null || this.progressCallback is not null || this.statusCallback is not null)
                throw new InvalidOperationException();

            this.childWeights = childWeights;
            this.children = new OperationState[childWeights.Length];

            var weightSum = childWeights.Sum();
            for (var i = 0; i < this.children.Length; ++i)
            {
                this.children[i] = new OperationState(this, this.cancellationToken);
                // Normalizes in place, so the array passed in is changed too: weights 1 and 3 (sum
                // 4) become 0.25 and 0.75.
                childWeights[i] /= weightSum;
            }

            // A status set before binding moves to the first child, so Status still reports it
            // until a later child takes over.
            this.children[0].status = this.status;
            this.status = null;
            this.progress = float.NaN;

            return this.children;
        }
    }

    public OperationState[] Bind(int childCount)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(childCount, nameof(childCount));

        lock (this.lockObj)
        {
            if (this.children is not null || this.progressCallback is not null || this.statusCallback is not null)
                throw new InvalidOperationException();

            this.children = new OperationState[childCount];
            this.childWeights = new float[childCount];

            for (var i = 0; i < this.children.Length; ++i)
            {
                this.children[i] = new OperationState(this, this.cancellationToken);
                this.childWeights[i] = 1f / childCount;
            }

            this.children[0].status = this.status;
            this.status = null;
            this.progress = float.NaN;

            return this.children;
        }
    }

    public float Progress
    {
        get
        {
            lock (this.lockObj)
            {
                var callback = this.progressCallback;
                if (callback is not null)
                {
                    this.progress = callback();
                    return this.progress;
                }

                if (!float.IsNaN(this.progress))
                    return this.progress;

                // Weighted sum of the children: weights 0.25 and 0.75 with child progress 1 and
                // 0.5 give 0.25 + 0.375 = 0.625, clamped so the result does not exceed 1.
                var p = 0f;
                for (var i = 0; i < this.children.Length; ++i)
                    p += this.children[i].Progress * this.childWeights[i];

                p = Math.Min(p, 1f);
                return p;
            }
        }
        set
        {
            lock (this.lockObj)
            {
                if (this.isCompleted || this.progressCallback is not null)
                    throw new InvalidOperationException();
                this.progress = value;
            }
        }
    }

    public IDisposable SetProgressCallback(Func<float> progressCallback)
    {
        lock (this.lockObj)
        {
            if (this.children is not null || this.isCompleted)
                throw new InvalidOperationException();
            this.progressCallback = progressCallback;

            // Disposing removes the callback and stores the result of one final call, so Progress
            // keeps the last reported value afterwards.
            return new CallbackDisposer(() =>
            {
                lock (this.lockObj)
                {
                    var callback = this.progressCallback;
                    this.progressCallback = null;
                    this.progress = callback();
                }
            });
        }
    }

    public string Status
    {
        get
        {
            lock (this.lockObj)
            {
                var callback = this.statusCallback;
                if (callback is not null)
                {
                    this.status = callback(); // Cache last result in case of exceptions
                    return this.status;
                }

                var s = this.status;
                if (s is not null)
                    return s;
                // Walks back to the latest child whose predecessor is completed: with three
                // children where only the first is completed, index 2 is skipped and index 1
                // returns the second child's status, and if that is null the first child's status
                // is returned.
                if (this.children is not null)
                {
                    // Search in backwards for the child that is increasing progress; propagate its status.
                    // If all children completed, propagate the last child.
                    if (this.children[^1].isCompleted)
                        return this.children[^1].Status;

                    for (var i = this.children.Length - 1; i > 0; i--)
                    {
                        if (this.children[i - 1].isCompleted)
                        {
                            s = this.children[i].Status;
                            if (s is not null)
                                return s;
                        }
                    }

                    return this.children[0].Status;
                }
                else
                {
                    return null;
                }
            }
        }
        set
        {
            lock (this.lockObj)
            {
                if (this.isCompleted || this.statusCallback is not null)
                    throw new InvalidOperationException();
                this.status = value;
            }
        }
    }

    public IDisposable SetStatusCallback(Func<string> statusCallback)
    {
        lock (this.lockObj)
        {
            if (this.children is not null || this.isCompleted)
                throw new InvalidOperationException();
            this.statusCallback = statusCallback;

            return new CallbackDisposer(() =>
            {
                lock (this.lockObj)
                {
                    var callback = this.statusCallback;
                    this.statusCallback = null;
                    this.status = callback();
                }
            });
        }
    }

    private void OnStatusOrProgressChanged(object? state = null)
    {
        this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.Progress)));
        this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.Status)));
    }

    /// <summary>
    /// Only the first call on a node that has a timer stops polling and notifies; isCompleted is
    /// also read by the parent's Status to choose which child to report.
    /// </summary>
    public void MarkCompleted()
    {
        bool newCompleted;
        lock (this.lockObj)
        {
            newCompleted = !this.isCompleted;
            this.isCompleted = true;
        }

        // Runs outside the lock, so handlers that read Progress or Status take the lock
        // themselves.
        if (newCompleted && this.statusPollingTimer is not null)
        {
            // Stop status polling.
            this.statusPollingTimer.Dispose();
            this.statusPollingTimer = null;

            // Let any subscribed objects know that the status and progress have changed.
            this.OnStatusOrProgressChanged();
        }
    }

    public CancellationToken CancellationToken => this.cancellationToken;

    /// <summary>
    /// Runs the given action on Dispose; used to detach a progress or status callback.
    /// </summary>
    private sealed class CallbackDisposer : IDisposable
    {
        private readonly Action disposeCallback;

        public CallbackDisposer(Action disposeCallback)
        {
            this.disposeCallback = disposeCallback;
        }

        public void Dispose()
        {
            this.disposeCallback();
        }
    }
}
