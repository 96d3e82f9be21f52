/*
 * Reads the CPU cycle count of the calling thread through Kernel32 and falls back to the process's
 * processor time when Kernel32 cannot be loaded.
 */
using System;
using System.Runtime.InteropServices;

namespace DataLayer
{
    public static class Win32
    {
        /// <summary>
        /// Returns a pseudo-handle for the calling thread, which does not need to be closed.
        /// </summary>
        [DllImport("Kernel32.dll", SetLastError = true)]
        private static extern nint GetCurrentThread();

        public static ulong GetCurrentThreadCycleTime()
        {
            try
            {
                // The success flag from QueryThreadCycleTime is ignored, so a failed call returns
                // whatever value was written to x.
                QueryThreadCycleTime(GetCurrentThread(), out var x);
                return x;
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                // no Kernel32 (Mono off Windows): the process's processor time in ticks stands for the thread's cycles
                return (ulong)System.Diagnostics.Process.GetCurrentProcess().TotalProcessorTime.Ticks;
            }
        }

        [DllImport("Kernel32.dll", SetLastError = true)]
        private static extern bool QueryThreadCycleTime([In] nint hThread, out ulong cycleTime);
    }
}
