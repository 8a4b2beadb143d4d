/*
 * Turns a job made of weighted steps into one overall percentage and hands it, and optional status
 * values, to callbacks. BeginStep opens a single step at a time and returns a WeightedStep. That
 * step's 0–100 reports are scaled into its slice of the total weight. Complete or Dispose on the
 * step records its full weight, and then the next step may begin. Complete on the job publishes
 * 100. The total weight grows only as steps begin, so the percent is measured against the steps
 * begun so far. Callbacks are posted through the SynchronizationContext captured at construction.
 */
using System;
using System.Threading;

namespace PRsetup2
{
    public sealed class WeightedJobProgress<TStatus>
    {
        private readonly Action<float> _progressAction;
        private readonly Action<TStatus> _statusAction;
        private readonly SynchronizationContext _synchronizationContext;
        private readonly object _syncRoot = new object();
        private double _completedWeight;
        private double _totalWeight;
        private bool _hasOpenStep;

        public WeightedJobProgress(Action<float> progressAction, Action<TStatus> statusAction = null) {
            if (progressAction == null) {
                throw new ArgumentNullException(nameof(progressAction));
            }

            _progressAction = progressAction;
            _statusAction = statusAction;
            // With no current context, the base SynchronizationContext posts to the thread pool,
            // so callbacks may then run concurrently and out of order.
            _synchronizationContext = SynchronizationContext.Current ?? new SynchronizationContext();
        }

        public float Percent {
            get {
                lock (_syncRoot) {
                    if (_totalWeight <= 0d) {
                        return 0f;
                    }

                    // Counts only closed steps; in-progress reports from an open step are
                    // published but never stored.
                    return (float)((_completedWeight / _totalWeight) * 100d);
                }
            }
        }

        public WeightedStep BeginStep(double weight) {
            if (weight <= 0d) {
                throw new ArgumentOutOfRangeException(nameof(weight), "The weight must be greater than zero.");
            }

            lock (_syncRoot) {
                if (_hasOpenStep) {
                    throw new InvalidOperationException("Only one step at a time is supported.");
                }

                _hasOpenStep = true;
                _totalWeight += weight;
                // The step starts where the closed steps end, so its slice is [completed,
                // completed + weight].
                return new WeightedStep(this, weight, _completedWeight);
            }
        }

        public void Reset() {
            lock (_syncRoot) {
                _completedWeight = 0d;
                _totalWeight = 0d;
                _hasOpenStep = false;
            }

            PublishProgress(0f);
        }

        public void Complete() {
            float percent;

            lock (_syncRoot) {
                if (_hasOpenStep) {
                    throw new InvalidOperationException("There is still an open step.");
                }

                // With no steps ever begun, 100 is still published, and the weights stay at zero.
                if (_totalWeight <= 0d) {
                    percent = 100f;
                }
                else {
                    _completedWeight = _totalWeight;
                    percent = 100f;
                }
            }

            PublishProgress(percent);
        }

        internal void ReportStep(double stepStartWeight, double stepWeight, float stepPercent) {
            float normalizedStepPercent = NormalizePercent(stepPercent);
            float progressPercent;

            lock (_syncRoot) {
                if (_totalWeight <= 0d) {
                    progressPercent = 0f;
                }
                else {
                    // A step starting at 3 with weight 2 that reports 50 gives 3 + 1 = 4; with a
                    // total of 5 that is 80 percent.
                    double absoluteCompleted = stepStartWeight + (stepWeight * normalizedStepPercent / 100d);
                    progressPercent = (float)((absoluteCompleted / _totalWeight) * 100d);
                }
            }

            PublishProgress(progressPercent);
        }

        internal void CloseStep(double stepStartWeight, double stepWeight) {
            float progressPercent;

            lock (_syncRoot) {
                // Closing counts the step's whole weight, even if its reports never reached 100.
                _completedWeight = stepStartWeight + stepWeight;
                _hasOpenStep = false;
                progressPercent = _totalWeight <= 0d
                    ? 0f
                    : (float)((_completedWeight / _totalWeight) * 100d);
            }

            PublishProgress(progressPercent);
        }

        internal void ReportStatus(TStatus status) {
            if (_statusAction == null) {
                return;
            }

            // The status value is captured and delivered asynchronously, so the callback may run
            // after this method returns.
            _synchronizationContext.Post(_ => _statusAction(status), null);
        }

        private void PublishProgress(float percent) {
            float normalizedPercent = NormalizePercent(percent);
            // The clamped value is captured before posting, so the callback gets a number between
            // 0 and 100.
            _synchronizationContext.Post(_ => _progressAction(normalizedPercent), null);
        }

        private static float NormalizePercent(float value) {
            if (value < 0f) return 0f;
            else if (value > 100f) return 100f;
            else return value;
        }

        /// <summary>
        /// This is the handle for one open step. Dispose closes the step, so a using block ends it.
        /// After it is closed, progress and status reports are ignored, and a second Complete does
        /// nothing.
        /// </summary>
        public sealed class WeightedStep : IProgress<float>, IStepReporter<TStatus>, IDisposable {
            private readonly WeightedJobProgress<TStatus> _owner;
            private readonly double _weight;
            private readonly double _startWeight;
            private bool _isClosed;

            internal WeightedStep(WeightedJobProgress<TStatus> owner, double weight, double startWeight) {
                _owner = owner;
                _weight = weight;
                _startWeight = startWeight;
            }

            public void Report(float value) {
                if (_isClosed) return;
                else _owner.ReportStep(_startWeight, _weight, value);
            }

            public void Complete() {
                if (_isClosed) return;

                _owner.CloseStep(_startWeight, _weight);
                _isClosed = true;
            }

            /// <summary>
            /// Status goes out only through the IStepReporter interface, so callers need that
            /// interface type to send it.
            /// </summary>
            void IStepReporter<TStatus>.Report(TStatus pahseMessage) {
                if (_isClosed) return;
                else _owner.ReportStatus(pahseMessage);
            }

            public void Dispose() {
                Complete();
            }
        }
    }
}
