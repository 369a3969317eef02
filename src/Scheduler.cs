/*
 * Holds a list of delayed actions, each due at a game time, and runs the due ones whenever Tick is
 * called.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LeviathanHall
{
    /// <summary>
    ///  Runs actions after a delay, checked each time <see cref="Tick"/> is called.
    /// </summary>
    internal static class Scheduler
    {
        private struct Job
        {
            internal float At;
            internal Action Do;
        }

        private static readonly List<Job> Pending = new List<Job>();

        internal static void After(float seconds, Action action)
        {
            if (action == null)
            {
                return;
            }

            // A negative delay counts as 0, so the action runs on the next Tick.
            Pending.Add(new Job { At = Time.time + Mathf.Max(0f, seconds), Do = action });
        }

        internal static void Tick()
        {
            if (Pending.Count == 0)
            {
                return;
            }

            // Walking backwards lets RemoveAt drop the current job without skipping the next. A
            // failing job is logged and removed, never retried.
            for (var i = Pending.Count - 1; i >= 0; i--)
            {
                if (Time.time < Pending[i].At)
                {
                    continue;
                }

                var job = Pending[i];
                Pending.RemoveAt(i);
                try
                {
                    job.Do();
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError(string.Format("Scheduled job failed: {0}", e));
                }
            }
        }
    }
}
