/*
 * Opens six writable Windows performance counters for image rendering and caching, once, when the
 * class is first used, and records whether all of them opened. Each counter is reset to zero on
 * creation, so its values start over whenever the AppDomain loads the type. The counters are
 * public fields for other code to update, and QueryPerformanceCounter supplies a high-resolution
 * tick count for timing.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Diagnostics;

using Sellalin.Shared.Utils;

namespace Sellalin.Exchange.Web.UI.Print
{
    public static class PrintPerformanceCounters
    {
        /// <summary>
        /// Kernel32 writes the current high-resolution tick count into the ref argument.
        /// </summary>
        [DllImport("Kernel32.dll")]
        public static extern void QueryPerformanceCounter(ref long ticks);

        public static readonly PerformanceCounter ImgRenderPerSec;
        public static readonly PerformanceCounter AvgImgRenderWaitTime;
        /// <summary>
        /// Windows computes an averaging counter by dividing by its base counter, so this one is
        /// meant to move in step with AvgImgRenderWaitTime.
        /// </summary>
        public static readonly PerformanceCounter AvgImgRenderWaitTimeBase;
        public static readonly PerformanceCounter TotalImgRenderSuccess;
        public static readonly PerformanceCounter TotalImgRenderFailed;
        public static readonly PerformanceCounter TotalImgInCache;
        /// <summary>
        /// Set true only after all six counters open and reset; otherwise it keeps its default of
        /// false.
        /// </summary>
        public static readonly bool PerformanceCountersInitialized;

        static PrintPerformanceCounters()
        {
            try
            {
                ImgRenderPerSec = new PerformanceCounter("Sellalin Counters", "# Image Renders / Sec", false);
                ImgRenderPerSec.RawValue = 0;
                AvgImgRenderWaitTime = new PerformanceCounter("Sellalin Counters", "Avg Image Render Wait Time", false);
                AvgImgRenderWaitTime.RawValue = 0;
                AvgImgRenderWaitTimeBase = new PerformanceCounter("Sellalin Counters", "Avg Image Render Wait Time Per Operation Base", false);
                AvgImgRenderWaitTimeBase.RawValue = 0;
                TotalImgRenderSuccess = new PerformanceCounter("Sellalin Counters", "Total Image Render Succeeded", false);
                TotalImgRenderSuccess.RawValue = 0;
                TotalImgRenderFailed = new PerformanceCounter("Sellalin Counters", "Total Image Render Failed", false);
                TotalImgRenderFailed.RawValue = 0;
                TotalImgInCache = new PerformanceCounter("Sellalin Counters", "Total Images In Cache", false);
                TotalImgInCache.RawValue = 0;
                PerformanceCountersInitialized = true;
            }
            catch (Exception ex)
            {
                // A failure stops the sequence partway, so counters opened before it stay assigned
                // and the rest stay null; check PerformanceCountersInitialized before using any of
                // them.
                LogUtil.Log(Logging.LoggingLevel.Info, "PrintPerformanceCounters", 
                    String.Format("Sellalin Performance Counters failed to initialize, error: {0}", ex.Message));
            }
        }
    }
}
