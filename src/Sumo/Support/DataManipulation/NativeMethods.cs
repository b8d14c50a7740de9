/*
 * Declares Win32 entry points from kernel32 and user32 with the constants they take. They cover
 * loading a native library and turning one of its exports into a managed delegate, setting the
 * process error mode, keeping the system awake, placing and showing windows, and switching a rich
 * edit control's text mode by message. GetFunction is the only managed logic. It takes a module
 * handle from LoadLibrary, resolves a name with GetProcAddress and wraps the pointer in a delegate
 * of the given type. The module must stay loaded, not yet passed to FreeLibrary, while that
 * delegate is used.
 */
using System;
using System.Runtime.InteropServices;


namespace Sumo.Support.DataManipulation
{
    static internal class NativeMethods
    {
        /// <summary>
        /// With CharSet.Ansi the runtime binds to the ANSI entry points, and BestFitMapping = false
        /// stops unmappable characters in the name from being silently swapped for look-alikes.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, BestFitMapping = false)]
        public static extern IntPtr LoadLibrary(string dllToLoad);

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, BestFitMapping = false)]
        public static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);

        [DllImport("kernel32.dll")]
        public static extern bool FreeLibrary(IntPtr hModule);

        /// <summary>
        /// Flags can be combined with OR; SYSTEM_DEFAULT is zero, meaning no flag set.
        /// </summary>
        [Flags]
        public enum ErrorModes : uint
        {
            SYSTEM_DEFAULT = 0x0,
            SEM_FAILCRITICALERRORS = 0x0001,
            SEM_NOALIGNMENTFAULTEXCEPT = 0x0004,
            SEM_NOGPFAULTERRORBOX = 0x0002,
            SEM_NOOPENFILEERRORBOX = 0x8000
        }

        [DllImport("kernel32.dll")]
        public static extern ErrorModes SetErrorMode(ErrorModes uMode);

        /// <summary>
        /// Both failure paths throw InvalidOperationException carrying the export name. The type
        /// argument must be a delegate type whose signature matches the native export.
        /// </summary>
        public static Delegate GetFunction(IntPtr pDll, string name, Type type)
        {
            IntPtr pFunc = GetProcAddress(pDll, name);
            if (pFunc == IntPtr.Zero)
                throw new InvalidOperationException(name + " not found");

            Delegate del = Marshal.GetDelegateForFunctionPointer(pFunc, type);
            if(del == null)
                throw new InvalidOperationException(name + " not found");

            return del;
        }

        [DllImport("kernel32.dll")]
        public static extern uint SetThreadExecutionState(uint esFlags);

        /// <summary>
        /// Passing ES_CONTINUOUS | ES_SYSTEM_REQUIRED keeps the system awake until
        /// SetThreadExecutionState is called again with ES_CONTINUOUS alone.
        /// </summary>
        public const uint ES_CONTINUOUS = 0x80000000;
        public const uint ES_SYSTEM_REQUIRED = 0x00000001;


        private const int SW_SHOWNOACTIVATE = 4;
        /// <summary>
        /// As the insert-after handle in SetWindowPos, -1 places the window above all non-topmost
        /// windows.
        /// </summary>
        private const int HWND_TOPMOST = -1;
        private const uint SWP_NOACTIVATE = 0x0010;

        [DllImport("user32.dll")]
        static extern bool SetWindowPos(
             int hWnd,           // window handle
             int hWndInsertAfter,    // placement-order handle
             int X,          // horizontal position
             int Y,          // vertical position
             int cx,         // width
             int cy,         // height
             uint uFlags);       // window positioning flags

        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        // ======================

        public const int TM_PLAINTEXT = 1;
        public const int TM_RICHTEXT = 2;
        public const int TM_SINGLELEVELUNDO = 4;
        public const int TM_MULTILEVELUNDO = 8;
        public const int TM_SINGLECODEPAGE = 16;
        public const int TM_MULTICODEPAGE = 32;

        public const int WM_USER = 0x400;
        /// <summary>
        /// Rich edit text-mode messages: EM_SETTEXTMODE is 0x400 + 89 = 0x459, and it takes TM_*
        /// flags combined with OR, one from each pair.
        /// </summary>
        public const int EM_SETTEXTMODE = (WM_USER + 89);
        /// <summary>
        /// 0x400 + 90 = 0x45A; it returns the control's current TM_* combination.
        /// </summary>
        public const int EM_GETTEXTMODE = (WM_USER + 90);

        [DllImport("user32.dll")]
        public static extern IntPtr SendMessage(IntPtr hWnd, int wMsg, IntPtr wParam, IntPtr lParam);


    }
}
