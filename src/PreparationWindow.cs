/*
 * Tracks whether a trial's preparation window is still open and which player ids have already
 * received health and seeker preparation, so that each is applied at most once per window.
 */
using System.Collections.Generic;

namespace WinnowingTrialPrep
{
    internal sealed class PreparationWindow
    {
        readonly HashSet<int> healthPrepared = new HashSet<int>();
        readonly HashSet<int> seekerPrepared = new HashSet<int>();
        public bool Closed { get; private set; }

        /// <summary>
        /// Closing is one-way: once the trial has started or is no longer idle, every later call
        /// returns false.
        /// </summary>
        public bool Observe(bool hasStarted, bool isIdle)
        {
            if (hasStarted || !isIdle) Closed = true;
            return !Closed;
        }

        public void Close() { Closed = true; }

        public bool HasPreparedHealth(int player) { return healthPrepared.Contains(player); }
        public bool HasPreparedSeeker(int player) { return seekerPrepared.Contains(player); }
        public void MarkHealthPrepared(int player) { healthPrepared.Add(player); }
        public void MarkSeekerPrepared(int player) { seekerPrepared.Add(player); }
    }
}
