using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Wallpaper.DesktopHost.Interop;

internal abstract partial class Win32Window
{
    /// <summary>
    /// Registers the class with the static window-procedure shim once per process. A class that another
    /// component registered first counts as registered.
    /// </summary>
    private static unsafe void EnsureClassRegistered(string className)
    {
        using (s_lock.EnterScope())
        {
            if (s_registeredClasses.Contains(className))
            {
                return;
            }

            fixed (char* name = className)
            {
                var windowClass = new WNDCLASSEXW
                {
                    cbSize = (uint)sizeof(WNDCLASSEXW),
                    lpfnWndProc = &WindowProcedure,
                    hInstance = NativeMethods.GetModuleHandle(null),
                    lpszClassName = name,
                };
                if (NativeMethods.RegisterClassEx(in windowClass) == 0 &&
                    Marshal.GetLastPInvokeError() is var error and not Win32.ERROR_CLASS_ALREADY_EXISTS)
                {
                    throw new Win32Exception(error, $"RegisterClassEx failed for window class {className}");
                }
            }

            s_registeredClasses.Add(className);
        }
    }
}
