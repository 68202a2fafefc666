using System;
using System.Runtime.InteropServices;

namespace Dalvino.Valvidex.Local.Core.Utils
{
    static class WindowHandleHelper
    {
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// The window that the user works in, to own dialogs and key prompts (Windows only).
        /// </summary>
        public static IntPtr GetForegroundWindowHandle()
        {
            return GetForegroundWindow();
        }
    }
}
