/*
 * Background work for the client. MonitorLoop runs one online activation and always sets
 * monitorSignal when it finishes. ValidatorLoop repeats online validation until stopSignal is set
 * or too many checks fail in a row. Two ActivationRecord sessions drive OnReleased for a session
 * timer and OnTick for capacity counting. Shutdown sets the stop signal and can wait for both
 * threads, skipping any wait on the thread it is called from.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace App.Licensing
{
    internal sealed partial class ActivationClient
    {
        internal bool IsWorkerAllowed
        {
            // True only when the calling thread is running a message loop.
            get { return Application.MessageLoop; }
        }

        internal bool CanRefresh
        {
            // True only while no refresh session exists. ActivateOnline uses this to avoid
            // replacing a running session.
            get { return refreshSession == null; }
        }

        internal bool IsMonitorActive()
        {
            return monitorThread != null && monitorThread.IsAlive;
        }

        private void MonitorLoop()
        {
            // A local copy of the signal is taken so that the finally block sets the event this
            // run started with, even if ActivateOnline throws.
            ManualResetEvent done = monitorSignal;
            try
            {
                ActivateOnline();
            }
            finally
            {
                done.Set();
            }
        }

        /// <summary>
        /// Validates online every DefaultInterval minutes until stopped; RetryCount failures in a
        /// row mark the result as failed. Deferred waits one interval before the first check.
        /// Runs in the background, so that it does not keep the program alive once it ends.
        /// </summary>
        private void ValidatorLoop()
        {
            Thread.CurrentThread.IsBackground = true;
            ManualResetEvent stop = stopSignal;
            // Minutes are converted to milliseconds, for example 5 minutes gives 300000. Without
            // Deferred the first check runs at once; after that each wait returns true once stop
            // is set, which ends the loop.
            int interval = DefaultInterval * 60 * 1000;
            int failures = 0;
            bool wait = validationResult == ThreadMode.Deferred;
            while (!wait || !stop.WaitOne(interval, false))
            {
                wait = true;
                bool valid;
                try
                {
                    valid = ValidateOnline();
                }
                catch (Exception ex)
                {
                    Errors[LicenseState.Checking] = ex;
                    valid = false;
                }
                // One success resets the count. With RetryCount 3, the third failure in a row adds
                // ValidationFailed and ends the thread.
                failures = valid ? 0 : failures + 1;
                if (failures >= RetryCount)
                {
                    Result |= LicenseState.ValidationFailed;
                    return;
                }
            }
        }

        /// <summary>
        /// Stops the validator and, with wait, lets it and the online monitor finish first.
        /// </summary>
        internal void Shutdown(bool wait)
        {
            if (stopSignal != null)
            {
                stopSignal.Set();
            }
            if (wait)
            {
                // The validator is not joined when Shutdown runs on the validator thread itself,
                // which would block forever.
                if (validatorThread != null && validatorThread != Thread.CurrentThread)
                {
                    validatorThread.Join();
                }
                if (monitorSignal != null && monitorThread != Thread.CurrentThread)
                {
                    monitorSignal.WaitOne();
                }
            }
            stopSignal = null;
            validatorThread = null;
        }

        private bool BeginSession()
        {
            if ((Checks & CheckKind.SessionTimer) == 0)
            {
                return false;
            }
            ReleaseSession();
            // Returns false without touching the current session unless SessionTimer is in Checks.
            // TimerMinutes is converted to milliseconds and OnReleased is passed as the handler.
            activation = new ActivationRecord((uint)(TimerMinutes * 1000 * 60), 0u, new EventHandler(OnReleased));
            return true;
        }

        private bool BeginRefreshSession()
        {
            if ((Checks & CheckKind.Capacity) == 0)
            {
                return false;
            }
            // Remaining capacity is CapacityValue minus Counters.Elapsed. When none is left,
            // ExpiredState is added and no session starts.
            if (CapacityValue - Counters.Elapsed <= 0)
            {
                Result |= LicenseState.ExpiredState;
                return false;
            }
            ReleaseRefreshSession();
            // Both timing arguments are DefaultInterval in milliseconds, and each OnTick adds
            // DefaultInterval to Elapsed.
            refreshSession = new ActivationRecord((uint)(DefaultInterval * 1000 * 60), (uint)(DefaultInterval * 1000 * 60), new EventHandler(OnTick));
            return true;
        }
    }
}
