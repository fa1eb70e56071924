/*
 * Shows the Windows common open or save dialog for preset files and returns the chosen path
 * through a Task. Choose captures the owner window on the caller's thread, then builds the dialog
 * structure and runs the blocking call on a new thread. That thread allocates and frees the
 * unmanaged path buffer. A chosen path completes the task, cancel completes it with null, and a
 * dialog error or any exception faults it.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace TickTerminalBench
{
    public static class SignalPresetDialog
    {
        // Windows only. The dialog runs on a short-lived STA thread so Unity's
        // native input thread and EventSystem continue uninterrupted.
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private sealed class OpenFileName
        {
            public int size;
            public IntPtr owner, instance;
            public string filter;
            public IntPtr customFilter;
            public int maxCustomFilter;
            public int filterIndex = 1;
            /// <summary>
            /// Points at an unmanaged buffer rather than a string, because the dialog writes the
            /// chosen path into it.
            /// </summary>
            public IntPtr file;
            public int maxFile;
            public IntPtr fileTitle;
            public int maxFileTitle;
            public string initialDir;
            public string title;
            public int flags;
            public short fileOffset;
            public short extensionOffset;
            public string defaultExtension;
            public IntPtr customData, hook, templateName, reserved;
            public int reservedSize, flagsEx;
        }

        [DllImport("comdlg32.dll", CharSet = CharSet.Unicode)]
        private static extern bool GetOpenFileNameW([In, Out] OpenFileName data);
        [DllImport("comdlg32.dll", CharSet = CharSet.Unicode)]
        private static extern bool GetSaveFileNameW([In, Out] OpenFileName data);
        [DllImport("comdlg32.dll")] private static extern int CommDlgExtendedError();
        [DllImport("user32.dll")] private static extern IntPtr GetActiveWindow();

        public static Task<string> Choose(bool save, string directory)
        {
            // Continuations run asynchronously, so awaiting code does not resume on the dialog
            // thread inside SetResult.
            TaskCompletionSource<string> completion =
                new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Read here because GetActiveWindow reports the active window of the calling thread's
            // queue; on the new thread it would find none and the dialog would have no owner.
            IntPtr owner = GetActiveWindow();
            var thread = new System.Threading.Thread(() =>
            {
                IntPtr buffer = IntPtr.Zero;
                try
            {
                // 32767 characters plus the terminator that StringToHGlobalUni appends fill the
                // 32768 characters given as maxFile. Save prefills a timestamped default name;
                // open starts empty.
                buffer = Marshal.StringToHGlobalUni(
                    (save ? "Signals-" + DateTime.Now.ToString("yyyy-MM-dd-HHmmss")
                     + ".lynx-signals.json" : "").PadRight(32767, '\0'));
                var data = new OpenFileName
                {
                    owner = owner,
                    filter = "Lynx signal presets (*.lynx-signals.json)\0*.lynx-signals.json\0JSON files (*.json)\0*.json\0\0",
                    file = buffer,
                    maxFile = 32768,
                    initialDir = directory,
                    title = save ? "Save signal preset" : "Load signal preset — replaces current signals",
                    defaultExtension = "lynx-signals.json",
                    flags = 0x00080808 | (save ? 0x2 : 0x1000)
                };
                // The API checks size against the marshalled structure size, so it is set once the
                // object exists.
                data.size = Marshal.SizeOf(data);
                bool ok = save ? GetSaveFileNameW(data) : GetOpenFileNameW(data);
                // A false return with extended error 0 means the user cancelled, which yields null
                // rather than an exception.
                int error = ok ? 0 : CommDlgExtendedError();
                if (error != 0) throw new InvalidOperationException("File dialog error " + error);
                // PtrToStringUni stops at the first NUL, so the padding is not returned.
                completion.SetResult(ok ? Marshal.PtrToStringUni(buffer) : null);
            }
                catch (Exception ex) { completion.SetException(ex); }
                finally { if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer); }
            })
            {
                // Background, so a dialog left open does not keep the process alive on exit.
                IsBackground = true,
                Name = "Signal preset file dialog",
            };
            thread.SetApartmentState(System.Threading.ApartmentState.STA);
            thread.Start();
            return completion.Task;
        }
    }
}
