/*
 * Holds one ushort level in lock-guarded state and turns button presses, device feedback and ramp
 * requests into value changes reported through onAnalog. Raise and Lower step the value once.
 * While the button is held, they keep stepping on a System.Timers.Timer after a startTimer grace
 * delay. Ramp walks toward a target over about two seconds, and updateAnalog sets the value
 * directly. Each new operation calls ClearPending, which bumps _pendingCount so callbacks from an
 * older timer see a mismatch and return. Changes are counted in _changedCount, and Notify delivers
 * them outside the lock, one thread at a time, sending only the latest value.
 */
using System;
using System.Threading;
using System.Timers;
using Timer = System.Timers.Timer;

namespace SOLNOTEC.Support
{
    public class SOLNOTECAnalog : IDisposable
    {
        #region shared
        /// <summary>
        /// Bounds of the 0 to 65535 analog range; 658 is the per-percent factor used by ToCrestron,
        /// and 99 * 658 = 65142.
        /// </summary>
        public const ushort Crestron0Percent = 0;      // 0.00%
        public const ushort Crestron1Percent = 658;    // 1.00%          
        public const ushort Crestron99Percent = 65142; // 99.00%         
        public const ushort Crestron100Percent = 65535;// 100.00%

        #endregion

        #region parameters

        #region onAnalog

        /// <summary>
        /// Called when value changes
        /// </summary>
        public event SOLNOTECAnalogChanged onAnalog;

        #endregion

        #region onException

        /// <summary>
        /// Called when exceptions are emitted
        /// </summary>
        public Action<string, Exception> onException;

        #endregion

        #region Min

        /// <summary>
        /// Lower bound used by Step and DecrementCrestron, 0 by default; Ramp and updateAnalog
        /// store values without checking Min or Max.
        /// </summary>
        private ushort _min;

        /// <summary>
        /// minimum of the range of motion
        /// </summary>
        public ushort Min { get => _min; set => _min = value; }

        #endregion

        #region Max

        /// <summary>
        /// Upper bound, set to 100 by the constructor, so a held Raise stops at 100 unless this is
        /// changed.
        /// </summary>
        private ushort _max;

        /// <summary>
        /// maximum of the range of motion
        /// </summary>
        public ushort Max { get => _max; set => _max = value; }

        #endregion

        #region incrementTimer

        /// <summary>
        /// Interval between repeated steps once the first timer tick has fired; applied inside
        /// Change.
        /// </summary>
        private ushort _incrementTimer;

        /// <summary>
        /// update interval in milliseconds
        /// </summary>
        public ushort incrementTimer { get => _incrementTimer; set => _incrementTimer = value; }

        #endregion

        #region startTimer

        /// <summary>
        /// Delay before the first repeat; Change uses at least 1 ms, so 0 still creates a timer. A
        /// release before it fires calls Stop, which invalidates that timer.
        /// </summary>
        private ushort _startTimer;

        /// <summary>
        /// grace period, does not update when button is release before this period expires
        /// </summary>
        public ushort startTimer { get => _startTimer; set => _startTimer = value; }

        #endregion

        #region uShortValue

        /// <summary>
        /// Guards _value, the counters and _timer; onAnalog is never invoked while this lock is
        /// held.
        /// </summary>
        private readonly object _lock = new object();
        private ushort _value;

        /// <summary>
        /// synchronized current value or set to set
        /// </summary>
        public ushort uShortValue
        {
            get { lock (_lock) return _value; }
            // Writes without incrementing _changedCount, so setting this property does not lead to
            // an onAnalog call.
            set { lock (_lock) _value = value; }
        }

        #endregion

        /// <summary>
        /// At most one timer is kept; ClearPending stops and disposes it before a new one is
        /// assigned.
        /// </summary>
        private Timer _timer; // raise or lower timer
        /// <summary>
        /// Generation number, bumped by every ClearPending; each timer callback compares it with
        /// the value captured when the timer was made.
        /// </summary>
        private int _pendingCount;     // pending operations count
        /// <summary>
        /// Notify keeps sending while this differs from _sentCount, then makes the two equal.
        /// </summary>
        private int _changedCount;     // changed count
        private int _sentCount;     // sent count
        /// <summary>
        /// Switched with Interlocked so only one thread runs the notify loop at a time.
        /// </summary>
        private int _notifying;     // 0 = not running ; 1 = running
        #endregion

        #region constructor

        /// <summary>
        /// Defaults: range 0 to 100, a 250 ms grace delay, then a step every 100 ms.
        /// </summary>
        public SOLNOTECAnalog()
        {
            Min = 0;
            Max = 100;
            incrementTimer = 100;
            startTimer = 250;
        }

        #endregion

        #region ToString

        public override string ToString()
        {
            return string.Format(aa.ii(97655550), base.ToString(), uShortValue);
        }

        #endregion

        #region Raise

        /// <summary>
        /// Manual subscription support
        /// </summary>
        /// <param name="press"></param>
        public void Raise(bool press)
        {
            // Press starts stepping up; releasing either button only stops the timer and leaves
            // the current value.
            if (press)
                Change(true);
            else
                Stop();
        }

        #endregion

        #region Lower

        /// <summary>
        /// Manual subscription support
        /// </summary>
        /// <param name="press"></param>
        public void Lower(bool press)
        {
            if (press)
                Change(false);
            else
                Stop();
        }

        #endregion

        #region updateAnalog

        /// <summary>
        /// Receiving device subscription support
        /// </summary>
        /// <param name="analog"></param>
        public void updateAnalog(ushort analog)
        {
            // Does not call ClearPending, so a running ramp or held-button timer continues from
            // the newly set value.
            lock (_lock)
                SetValue(analog);
            Notify();
        }

        #endregion

        #region Stop

        /// <summary>
        /// clears pending stuff
        /// </summary>
        public void Stop()
        {
            lock (_lock)
                ClearPending();
        }

        #endregion

        #region Dispose

        /// <summary>
        /// release resources
        /// </summary>
        public void Dispose()
        {
            Stop();
        }

        #endregion

        #region Ramp

        /// <summary>
        /// assumes 2 seconds (2000 milliseconds) to go from 0 to 65535
        /// </summary>
        /// <param name="target"></param>
        public void Ramp(ushort target)
        {
            // Pending work is cancelled first. The interval is 2000 / distance ms with one unit
            // per tick. Below 150 ms the interval is fixed at 150 and the step size grows instead.
            // Example: 0 to 1000 gives 2 ms, so steps = round(75) + 1 = 76 at 150 ms, reaching
            // 1000 in 14 ticks. For 0 to 10, the interval is 200 ms with 1-unit steps over 10
            // ticks.
            lock (_lock)
            {
                ClearPending();
                double ramp;
                ushort current = _value;
                // An equal target still counts as a change, so the Notify after the lock reports
                // it once.
                if (target == current)
                    SetValue(target);
                else
                {
                    ramp = 2000.0 / Math.Abs(target - current);
                    int steps = 1;
                    if (ramp < 150)
                    {
                        steps = (int)Math.Round(150 / ramp) + 1; // faster than every 150 ms is hard on the polling system
                        ramp = 150;
                    }
                    bool up = target > current;
                    int rampCount = _pendingCount;
                    _timer = new Timer(ramp) { AutoReset = true };
                    _timer.Elapsed += (_, __) =>
                    {
                        bool finish = false;
                        lock (_lock)
                        {
                            // A later ClearPending has moved the generation on, so this tick
                            // belongs to a cancelled ramp.
                            if (rampCount != _pendingCount) return;
                            ushort value = _value;
                            if (up)
                            {
                                // The final tick lands exactly on the target instead of
                                // overshooting. The comparison is done in int, so it cannot wrap
                                // near 0 or 65535.
                                if (value + steps < target)
                                    SetValue((ushort)(value + steps));
                                else
                                {
                                    SetValue(target);
                                    finish = true;
                                }
                            }
                            else
                            {
                                if (value - steps > target)
                                    SetValue((ushort)(value - steps));
                                else
                                {
                                    SetValue(target);
                                    finish = true;
                                }
                            }
                            if (finish)
                            {
                                // Disposed after the final tick because AutoReset would otherwise
                                // keep it firing.
                                _timer.Dispose();
                                _timer = null;
                            }
                        }
                        // Called after leaving the lock, and also after a stale tick's early
                        // return has released it.
                        Notify();
                    };
                    _timer.Start();
                    // Returns without notifying here; the first report comes from the first timer
                    // tick.
                    return;
                }
            }
            Notify();
        }
        #endregion

        #region utility

        #region static
        /// <summary>
        /// Example: 50 gives 50 * 658 = 32900; 0 or below gives 0, and 100 or above gives 65535.
        /// </summary>
        public static ushort ToCrestron(int percentage)
        {
            if (percentage <= 0) return Crestron0Percent;
            if (percentage >= 100) return Crestron100Percent;
            return (ushort)(percentage * Crestron1Percent);
        }

        /// <summary>
        /// Rounds to the nearest percent: 32900 / 658 + 0.5 = 50.5, truncated to 50; 65535 maps
        /// straight to 100.
        /// </summary>
        public static ushort FromCrestron(ushort percentage)
        {
            if (percentage == Crestron100Percent) return 100;
            return (ushort)(percentage / (float)Crestron1Percent + 0.5f);
        }

        /// <summary>
        /// Linear map, truncated toward zero: 5 on 0..10 mapped to 0..100 gives 50. Equal input
        /// bounds return outLow instead of dividing by zero.
        /// </summary>
        public static short Scale(short value, short inLow, short inHigh, short outLow, short outHigh)
        {
            if (inHigh == inLow) return outLow;
            return (short)((float)(value - inLow) / (inHigh - inLow) * (outHigh - outLow) + outLow);
        }
        #endregion

        #region instance
        /// <summary>
        /// One step clamped at Max; works on the argument only and leaves the stored value
        /// untouched.
        /// </summary>
        public ushort IncrementCrestron(ushort percentage)
        {
            if (percentage < Max) percentage++;
            return percentage;
        }

        /// <summary>
        /// Mirror of IncrementCrestron, clamped at Min.
        /// </summary>
        public ushort DecrementCrestron(ushort percentage)
        {
            if (percentage > Min) percentage--;
            return percentage;
        }
        #endregion

        // private
        #region _Change
        /// <summary>
        /// only used by manual subscribers, results in using timers for updates
        /// </summary>
        /// <param name="up">up or down</param>
        private void Change(bool up)
        {
            // Steps once immediately, and starts a one-shot timer of startTimer ms only if that
            // step did not reach the bound. On its tick the timer switches to AutoReset at
            // incrementTimer and keeps stepping until a bound is hit, then it is disposed.
            lock (_lock)
            {
                ClearPending();
                if (Step(up))
                {
                    int timerCount = _pendingCount;
                    _timer = new Timer(Math.Max((int)startTimer, 1)) { AutoReset = false };
                    _timer.Elapsed += (sender, e) =>
                    {
                        lock (_lock)
                        {
                            // A stale tick after a release or a newer operation.
                            if (_pendingCount != timerCount) return;
                            if (Step(up))
                            {
                                // Start is needed again because the first run had AutoReset off
                                // and the timer has stopped.
                                _timer.Interval = incrementTimer;
                                _timer.AutoReset = true;
                                _timer.Start();
                            }
                            else
                            {
                                _timer.Dispose();
                                _timer = null;
                            }
                        }
                        Notify();
                    };
                    _timer.Start();
                }
            }
            Notify();
        }
        /// <summary>
        /// steps the current value up or down, watching for min and max
        /// </summary>
        /// <param name="up"></param>
        /// <returns></returns>
        private bool Step(bool up)
        {
            // Always stores a value, even at the bound, so a press at Max still notifies. Returns
            // false once the bound is reached: with Max 100, stepping up from 99 gives 100 and
            // false, which ends the repeat.
            ushort value = _value;
            ushort result;
            if (up)
                result = value < Max ? ++value : Max;
            else
                result = value > Min ? --value : Min;
            SetValue(result);
            return result != (up ? Max : Min);
        }
        /// <summary>
        /// internally set without locking, assumes wrapped by a lock
        /// </summary>
        /// <param name="value"></param>
        private void SetValue(ushort value)
        {
            // The caller must already hold _lock.
            _value = value;
            _changedCount++;
        }
        /// <summary>
        /// clears timer and invalidates all pending operations if any are pending
        /// Change() sets a new timer but locks _lock
        /// </summary>
        private void ClearPending()
        {
            // Increments even when no timer exists, so callbacks already queued from an earlier
            // timer still see a stale generation.
            _pendingCount++;
            if (_timer == null) return;
            _timer.Stop();
            _timer.Dispose();
            _timer = null;
        }
        /// <summary>
        /// raise onAnalog notifications outside of the _lock lock (avoid deadlocks)
        /// </summary>
        private void Notify()
        {
            while (true)
            {
                // Another thread is already delivering; its count check will pick up this change.
                if (Interlocked.CompareExchange(ref _notifying, 1, 0) != 0) return;
                try
                {
                    while (true)
                    {
                        ushort analog;
                        lock (_lock)
                        {
                            // Only the latest value is sent, so several changes made between
                            // passes merge into one call.
                            if (_changedCount == _sentCount) break;
                            _sentCount = _changedCount;
                            analog = _value;
                        }
                        // Handler exceptions go to onException, so the loop continues and the flag
                        // is still reset.
                        try { onAnalog?.Invoke(analog); } catch (Exception e) { onException?.Invoke(aa.ii(97655502), e); }
                    }
                }
                finally { Volatile.Write(ref _notifying, 0); }
                // A change can land after the inner break but before the flag was cleared; this
                // recheck loops back to deliver it.
                lock (_lock)
                {
                    if (_changedCount == _sentCount) break;
                }
            }
        }
        #endregion
        #endregion
    }
}
