using System.Runtime.InteropServices;

namespace DataLayer
{
    public static class Win32
    {
        [DllImport("Kernel32.dll", SetLastError = true)]
        private static extern nint GetCurrentThread();

        public static ulong GetCurrentThreadCycleTime()
        {
            QueryThreadCycleTime(GetCurrentThread(), out var x);
            return x;
        }

        [DllImport("Kernel32.dll", SetLastError = true)]
        private static extern bool QueryThreadCycleTime([In] nint hThread, out ulong cycleTime);
    }
}
