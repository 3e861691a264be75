/*
 * Holds two process-wide job counters, which are created once in the static constructor. It also
 * sets the execution-time counter to the milliseconds elapsed since a given start.
 */
using System;
namespace Sitecore.PrintStudio.Logger.Diagnostics
{
    public class JobCounters
    {
        static PerformanceCounter jobsExecuted;
        static PerformanceCounter executionTime;

        static JobCounters()
        {
            jobsExecuted = new PerformanceCounter("Jobs.ExecutedJobsCount", "Sitecore.PrintStudio");
            executionTime = new PerformanceCounter("Jobs.ExecutionTime", "Sitecore.PrintStudio");

        }

        public static void SetExecutionTime(DateTime startTime)
        {
            DateTime time = DateTime.Now;
            // For example, a start 1.5 seconds before now stores 1500. The cast drops fractional
            // milliseconds, and each call overwrites the value rather than adding to it.
            ExecutionTime.Value = (long)(time - startTime).TotalMilliseconds;
        }

        public static PerformanceCounter JobsExecuted
        {
            get
            {
                return jobsExecuted;
            }
        }

        public static PerformanceCounter ExecutionTime
        {
            get
            {
                return executionTime;
            }
        }

    }
}
