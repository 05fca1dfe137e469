/*
 * Win32 calls used by the program: console attach, DPI awareness, foreground handling, the dark
 * title bar and rounded corners of the DWM, and the caption drag of the borderless dialogs. Each
 * public member wraps its P/Invoke so that a missing DLL or entry point (an older Windows, or a
 * runtime without these DLLs) makes the call do nothing instead of failing its caller.
 */
using System;
using System.Runtime.InteropServices;

namespace TaltaNo
{
    internal static class NativeMethods
    {
        public const int ATTACH_PARENT_PROCESS = -1;

        private const int DWMWA_USE_IMMERSIVE_DARK_MODE_BEFORE_20H1 = 19;
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
        private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
        private const int DWMWCP_ROUND = 2;
        private const int PROCESS_PER_MONITOR_DPI_AWARE = 2;

        [DllImport("kernel32.dll", EntryPoint = "AttachConsole", SetLastError = true)]
        private static extern bool NativeAttachConsole(int dwProcessId);

        [DllImport("shcore.dll", EntryPoint = "SetProcessDpiAwareness")]
        private static extern int NativeSetProcessDpiAwareness(int value);

        [DllImport("user32.dll", EntryPoint = "SetProcessDPIAware")]
        private static extern bool NativeSetProcessDPIAware();

        [DllImport("user32.dll", EntryPoint = "AllowSetForegroundWindow")]
        private static extern bool NativeAllowSetForegroundWindow(int dwProcessId);

        [DllImport("user32.dll", EntryPoint = "IsIconic")]
        private static extern bool NativeIsIconic(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "ShowWindow")]
        private static extern bool NativeShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        private static extern bool NativeSetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "ReleaseCapture")]
        private static extern bool NativeReleaseCapture();

        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern IntPtr NativeSendMessage(IntPtr hWnd, int msg, int wParam, int lParam);

        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        private static extern int NativeDwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        // Runs a native call; a missing DLL or entry point gives the fallback value.
        private static T Call<T>(Func<T> call, T fallback)
        {
            try
            {
                return call();
            }
            catch (DllNotFoundException)
            {
                return fallback;
            }
            catch (EntryPointNotFoundException)
            {
                return fallback;
            }
        }

        public static bool AttachConsole(int processId)
        {
            return Call(() => NativeAttachConsole(processId), false);
        }

        /// <summary>
        /// Per-monitor DPI awareness (Windows 8.1 and later), else system DPI awareness (Vista and
        /// later).
        /// </summary>
        public static void EnableHighDpi()
        {
            if (Call(() => NativeSetProcessDpiAwareness(PROCESS_PER_MONITOR_DPI_AWARE) == 0, false))
            {
                return;
            }
            Call(() => NativeSetProcessDPIAware(), false);
        }

        public static bool AllowSetForegroundWindow(int processId)
        {
            return Call(() => NativeAllowSetForegroundWindow(processId), false);
        }

        public static bool IsIconic(IntPtr hWnd)
        {
            return Call(() => NativeIsIconic(hWnd), false);
        }

        public static bool ShowWindow(IntPtr hWnd, int nCmdShow)
        {
            return Call(() => NativeShowWindow(hWnd, nCmdShow), false);
        }

        public static bool SetForegroundWindow(IntPtr hWnd)
        {
            return Call(() => NativeSetForegroundWindow(hWnd), false);
        }

        public static bool ReleaseCapture()
        {
            return Call(() => NativeReleaseCapture(), false);
        }

        public static IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam)
        {
            return Call(() => NativeSendMessage(hWnd, msg, wParam, lParam), IntPtr.Zero);
        }

        /// <summary>
        /// Dark caption on Windows 10 1809 and later; builds before 20H1 know the attribute as 19.
        /// </summary>
        public static void ApplyDarkTitleBar(IntPtr hWnd)
        {
            int on = 1;
            if (SetWindowAttribute(hWnd, DWMWA_USE_IMMERSIVE_DARK_MODE, on) != 0)
            {
                SetWindowAttribute(hWnd, DWMWA_USE_IMMERSIVE_DARK_MODE_BEFORE_20H1, on);
            }
        }

        /// <summary>
        /// Rounded window corners on Windows 11; earlier systems ignore the attribute.
        /// </summary>
        public static void ApplyWin11RoundedCorners(IntPtr hWnd)
        {
            SetWindowAttribute(hWnd, DWMWA_WINDOW_CORNER_PREFERENCE, DWMWCP_ROUND);
        }

        private static int SetWindowAttribute(IntPtr hWnd, int attribute, int value)
        {
            return Call(() => NativeDwmSetWindowAttribute(hWnd, attribute, ref value, sizeof(int)), -1);
        }
    }
}
