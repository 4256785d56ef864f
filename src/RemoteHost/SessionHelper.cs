/*
 * Runs the helper's user-session UI: it opens a log, prepares Windows Forms, runs a HelperContext
 * message loop until that context ends, then logs completion and returns 0.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Normezo.Viewer.Host.Service
{
    // User-session helper for the MeldaTix service: runs the helper's Windows Forms
    // context in the interactive session.
    internal static class SessionHelper
    {
        public static int Run(bool dryInput)
        {
            // Log to helper.log in the service log folder.
            Log.Init(Path.Combine(ServiceNames.LogDir, "helper.log"), false);
            // The start entry records the Windows session id and account, and marks dry-input
            // runs.
            Log.Info("MeldaTix helper sesi mulai (sesi Windows " + Process.GetCurrentProcess().SessionId
                     + ", akun " + WindowsIdentity.GetCurrent().Name + ")" + (dryInput ? " [dry-input]" : ""));

            Application.EnableVisualStyles();
            // Both settings must come before any window is created, or the call throws.
            Application.SetCompatibleTextRenderingDefault(false);
            // Unhandled UI-thread exceptions are logged here instead of showing the default error
            // dialog.
            Application.ThreadException += delegate(object s, ThreadExceptionEventArgs e)
            {
                Log.Error("UI helper: " + e.Exception?.ToString());
            };
            using (var ctx = new HelperContext(dryInput))
            {
                // Blocks until the context exits its thread; the context is then disposed.
                Application.Run(ctx);
            }
            Log.Info("Helper sesi selesai");
            // A normal exit always reports 0.
            return 0;
        }
    }
}
