/*
 * Reports statistics for the BITS jobs listed by the shared manager: overall progress scaled to a
 * caller-chosen range, an averaged transfer rate and a size formatter. TransferRate keeps static
 * state across calls (the last transferring job's id, its byte count and a stopwatch), so it is
 * meant to be polled repeatedly. It computes a fresh rate only after more than 3001 ms on the same
 * job and returns the cached rate in between. TransferRateStr turns the sentinel results -1 and -2
 * into text.
 */
using System;

using Microsoft.Msdn.Samples.BITS;
using System.Diagnostics;

namespace RenmeNo
{
    static class Statistics
    {
        static Guid LastTransferingJobGuid = new Guid();
        static decimal LastTransferingJobProgress = 0;

        /// <summary>
        /// Counts only jobs whose total is known, not ulong.MaxValue, and truncates the scaled
        /// ratio; e.g. 50 of 200 bytes with Scale 100 gives 25 and Total 200. With no known sizes
        /// it returns 0 instead of dividing by zero.
        /// </summary>
        public static int OverallProgress(int Scale, out decimal Total)
        {
            JobCollection WJobs = RenmeNo.bitsManager.GetListofJobs();
            Total = 0;
            Double TransferredBytes = 0;

            //Get the Total size of all the downloading items that their total
            //bytes are known for now, Data=-1, Files=-1.
            foreach (Job WJob in WJobs)
            {
                if (WJob.Progress.BytesTotal != ulong.MaxValue)
                {
                    Total += WJob.Progress.BytesTotal;
                    TransferredBytes += (Double)WJob.Progress.BytesTransferred;
                }
            }

            if (Total == 0)
                return 0;

            return (int)(TransferredBytes / (Double)Total * Scale);
        }

        /// <summary>
        /// Returns the first job in the Transferring state, or null when none is.
        /// </summary>
        private static Job GetTransferringJob()
        {
            JobCollection WJobs = RenmeNo.bitsManager.GetListofJobs();

            //Get the current transferring job(only one at the same time)
            foreach (Job WJob in WJobs)
            {
                if(WJob.State == JobState.Transferring)
                    return WJob;
            }
            return null;
        }

        private static Stopwatch Stopwatch = new Stopwatch();

        /// <summary>
        /// -1 means not yet measured; afterwards it holds the last computed rate, which is also
        /// reported while a newly seen job gets its first sample.
        /// </summary>
        private static double CurrentRate = -1;
        public static string TransferRateStr()
        {
            double rate = TransferRate();

            if (rate == -2)
                return "Idle Bandwitch Utilization: (None)";
            else if (rate == -1)
                return "Idle Bandwitch Utilization: (Measuring)";
            
            return String.Format("Idle Bandwidth Utilization: {0} KB/s", rate);
        }

        public static double TransferRate()
        {
            Job WJob = GetTransferringJob();
            if (Stopwatch.IsRunning && WJob != null)
            {
                if (LastTransferingJobGuid.CompareTo(WJob.ID) == 0)
                {
                    if (Stopwatch.ElapsedMilliseconds > 3001)
                    {
                        // E.g. 3,072,000 bytes over 3000 ms gives 1,024,000 B/s, which is 1000
                        // KB/s after the division below.
                        Double Transfered = (Double)(WJob.Progress.BytesTransferred - LastTransferingJobProgress);
                        Double Rate = (Transfered * 1000 / Stopwatch.ElapsedMilliseconds); // Bytes/s
                        // To KB, 1024bytes = 1KB
                        Rate = Math.Round(Rate / 1024, 1);
                        // Reset timer
                        Stopwatch.Reset();
                        Stopwatch.Start();
                        LastTransferingJobProgress = WJob.Progress.BytesTransferred;
                        CurrentRate = Rate;
                        return Rate;
                    }
                    else
                    {
                        return CurrentRate;
                    }
                }
                else
                {
                    // A different job is transferring now, so a new window starts from its own
                    // byte count rather than subtracting another job's bytes.
                    Stopwatch.Reset();
                    Stopwatch.Start();
                    LastTransferingJobGuid = WJob.ID;
                    LastTransferingJobProgress = WJob.Progress.BytesTransferred;
                    return CurrentRate;
                }
            }
            else
            {
                // Reached when the stopwatch is stopped or no job is transferring; -2 signals
                // idle.
                Stopwatch.Reset();
                if (WJob != null)
                {
                    Stopwatch.Start();
                    LastTransferingJobGuid = WJob.ID;
                    LastTransferingJobProgress = WJob.Progress.BytesTransferred;
                    return CurrentRate;
                }
                else
                {
                    return -2;
                }
            }
        }

        public static string strSize(decimal Size)
        {
            // ulong.MaxValue marks an unknown size; otherwise bytes become whole MB, e.g.
            // 5,242,880 gives "5 MB".
            if (Size == ulong.MaxValue)
                return "Unknown";
            else
                return Math.Round((Double)Size / 1048576).ToString() + " MB";
        }
    }
}
