/*
 * Finds this process's native Unity window, fits a requested client size into the monitor work
 * area, restyles and centres the window, then sets its icon. Start runs as a coroutine: it polls
 * frames for the handle, requests the windowed resolution from Unity, waits two frames, and only
 * then changes the native style, frame and position. If no handle turns up, it uses only Unity's
 * SetResolution and skips every native step.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

namespace TickTerminalBench
{
    public sealed class TrainerWindow : MonoBehaviour
    {
        public const int DefaultWidth = 1440; public const int DefaultHeight = 900;
        [StructLayout(LayoutKind.Sequential)] struct NativeRect { public int Left, Top, Right, Bottom; }
        /// <summary>
        /// Size must hold the struct's marshalled size before GetMonitorInfo, as Start sets it;
        /// Work is the rectangle used for clamping and centring.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] struct MonitorInfo { public int Size; public NativeRect Monitor, Work; public uint Flags; }
        delegate bool WindowVisitor(IntPtr window, IntPtr state);
        [DllImport("user32.dll", EntryPoint="LoadImage", CharSet=CharSet.Unicode)] static extern IntPtr LoadImage(IntPtr instance, string name, uint type, int width, int height, uint flags);
        [DllImport("user32.dll", EntryPoint="SendMessageW")] static extern IntPtr SendMessage(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll", EntryPoint="EnumWindows")] static extern bool EnumWindows(WindowVisitor visitor, IntPtr state);
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
        [DllImport("user32.dll", CharSet=CharSet.Unicode)] static extern int GetClassName(IntPtr window, StringBuilder name, int count);
        [DllImport("user32.dll", EntryPoint="GetWindowLongW")] static extern int GetWindowLong(IntPtr window, int index);
        [DllImport("user32.dll", EntryPoint="SetWindowLongW")] static extern int SetWindowLong(IntPtr window, int index, int value);
        [DllImport("user32.dll")] static extern IntPtr MonitorFromWindow(IntPtr window, uint flags);
        [DllImport("user32.dll", CharSet=CharSet.Unicode)] static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);
        [DllImport("user32.dll")] static extern bool AdjustWindowRectEx(ref NativeRect rect, uint style, bool menu, uint extendedStyle);
        [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr window, int command);
        [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);
        static uint searchProcess; static IntPtr found;
        [AOT.MonoPInvokeCallback(typeof(WindowVisitor))]
        static bool Visit(IntPtr candidate, IntPtr state){ uint owner; GetWindowThreadProcessId(candidate,out owner); if(owner!=searchProcess) return true; var name=new StringBuilder(128); GetClassName(candidate,name,name.Capacity); if(name.ToString()!="UnityWndClass") return true; found=candidate; return false; }
        System.Collections.IEnumerator Start()
        {
            var window = IntPtr.Zero;
            var processId = (uint)System.Diagnostics.Process.GetCurrentProcess().Id;
            // Polls for up to 60 frames and yields only while the handle is still missing, so a
            // hit on the first pass costs no frame.
            for (var frame=0; frame<60 && window==IntPtr.Zero; frame++)
            {
                // Takes the first top-level window owned by this process whose class is
                // UnityWndClass and returns false to stop enumerating; Visit writes the static
                // field.
                searchProcess=processId; found=IntPtr.Zero; EnumWindows(Visit, IntPtr.Zero); window=found;
                if (window==IntPtr.Zero) yield return null;
            }
            if (window==IntPtr.Zero) { Debug.LogWarning("Trainer window was not found; using Unity window settings."); Screen.SetResolution(DefaultWidth,DefaultHeight,FullScreenMode.Windowed); yield break; }
            var args=Environment.GetCommandLineArgs(); int requested=DefaultWidth, requestedHeight=DefaultHeight; bool explicitWidth=false, explicitHeight=false;
            // A flag counts only when an integer of at least 800 (width) or 600 (height) follows
            // it. Otherwise the default stays and that side is not marked explicit. A flag in the
            // last argument position is ignored.
            for(int i=0;i+1<args.Length;i++){int v;if(args[i]=="-screen-width" && int.TryParse(args[i+1],out v) && v>=800){requested=v;explicitWidth=true;} int h;if(args[i]=="-screen-height" && int.TryParse(args[i+1],out h) && h>=600){requestedHeight=h;explicitHeight=true;}}
            var monitor=new MonitorInfo{Size=Marshal.SizeOf<MonitorInfo>()}; bool hasWorkArea=GetMonitorInfo(MonitorFromWindow(window,2),ref monitor);
            // Keeps a margin of 32 px across and 64 px down inside the work area. For example,
            // 1440x900 on a 1366x728 work area gives 1334x664.
            int width=hasWorkArea ? Math.Min(requested,Math.Max(1,monitor.Work.Right-monitor.Work.Left-32)) : requested, height=hasWorkArea ? Math.Min(requestedHeight,Math.Max(1,monitor.Work.Bottom-monitor.Work.Top-64)) : requestedHeight;
            Screen.SetResolution(width,height,FullScreenMode.Windowed);
            // Unity gets two frames to apply the resolution before the native frame is changed.
            yield return null; yield return null;
            // Clears bit 31 and ORs in 0x00CF0000. The same value goes to AdjustWindowRectEx, so
            // the frame is sized for the style actually set.
            int style=(GetWindowLong(window,-16)&int.MaxValue)|0x00CF0000; SetWindowLong(window,-16,style);
            ShowWindow(window,9);
            // Grows the rectangle 0,0,width,height to the outer size the style needs, so the
            // client area stays width by height.
            var requestedRect=new NativeRect{Right=width,Bottom=height}; AdjustWindowRectEx(ref requestedRect,(uint)style,false,(uint)GetWindowLong(window,-20));
            int outerWidth=requestedRect.Right-requestedRect.Left, outerHeight=requestedRect.Bottom-requestedRect.Top; int left=0, top=0; uint position=SWP_FRAMECHANGED|SWP_NOACTIVATE|SWP_NOZORDER;
            // The frame is clamped to the work area and centred in it; a 1350 px frame in a work
            // area spanning 0 to 1366 gets left 8. With no monitor info, SWP_NOMOVE ignores the
            // zero left and top.
            if (hasWorkArea){ outerWidth=Math.Min(outerWidth,monitor.Work.Right-monitor.Work.Left); outerHeight=Math.Min(outerHeight,monitor.Work.Bottom-monitor.Work.Top); left=monitor.Work.Left+(monitor.Work.Right-monitor.Work.Left-outerWidth)/2; top=monitor.Work.Top+(monitor.Work.Bottom-monitor.Work.Top-outerHeight)/2; } else position|=SWP_NOMOVE;
            SetWindowPos(window,IntPtr.Zero,left,top,outerWidth,outerHeight,position);
            ApplyIcon(window);
            if(TrainingSession.SourcePath!=null && !(explicitWidth && explicitHeight)) ShowWindow(window,3);
        }
        const uint SWP_NOMOVE=2, SWP_NOACTIVATE=16, SWP_NOZORDER=4, SWP_FRAMECHANGED=32;

        /// <summary>
        /// The icon bytes are rewritten to Trainer.ico each call because LoadImage loads from a
        /// file path. Each size is sent only if it loaded, with wParam 0 for 16 px and 1 for 32 px.
        /// </summary>
        static void ApplyIcon(IntPtr window){ var icon=Resources.Load<TextAsset>("Brand/TrainerIconIco"); if(icon==null){Debug.LogWarning("Trainer window icon is missing.");return;} string path=System.IO.Path.Combine(Application.temporaryCachePath,"Trainer.ico"); System.IO.File.WriteAllBytes(path,icon.bytes); const uint LOAD_FROM_FILE=16, IMAGE_ICON=1, WM_SETICON=0x80; IntPtr small=LoadImage(IntPtr.Zero,path,IMAGE_ICON,16,16,LOAD_FROM_FILE), large=LoadImage(IntPtr.Zero,path,IMAGE_ICON,32,32,LOAD_FROM_FILE); if(small!=IntPtr.Zero) SendMessage(window,WM_SETICON,IntPtr.Zero,small); if(large!=IntPtr.Zero) SendMessage(window,WM_SETICON,(IntPtr)1,large); }
    }
}
