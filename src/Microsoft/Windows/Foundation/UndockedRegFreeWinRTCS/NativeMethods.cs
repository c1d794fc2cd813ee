/*
 * Imports WindowsAppRuntime_EnsureIsLoaded from Microsoft.WindowsAppRuntime.dll as a static extern
 * method that returns an int.
 */
namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    using System.Runtime.InteropServices;
    internal static class NativeMethods
    {
        [DllImport("Microsoft.WindowsAppRuntime.dll", EntryPoint = "WindowsAppRuntime_EnsureIsLoaded", ExactSpelling = true, CharSet = CharSet.Unicode)]
        internal static extern int WindowsAppRuntime_EnsureIsLoaded();
    }
}
