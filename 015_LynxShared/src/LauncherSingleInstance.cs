/*
 * Keeps one launcher per user session and lets a repeat start bring the open one forward. The
 * first instance to take the named mutex becomes primary and waits on a named auto-reset event.
 * The primary then marks its window with a named property through RegisterWindow. A repeat start
 * calls SignalExisting, which finds that marked window, grants its process the right to come to
 * the foreground and sets the event, so the primary's activate callback runs. Dispose removes the
 * mark, releases ownership and stops the listener.
 */
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Security.Principal;
using System.Threading;

namespace Lynx.Shared;

public sealed class LauncherSingleInstance : IDisposable
{
    private delegate bool EnumWindow(nint window, nint data);
    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindow callback, nint data);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetProp(nint window, string name, nint value);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetProp(nint window, string name);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint RemoveProp(nint window, string name);
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint processId);
    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(uint processId);
    private readonly string windowMarker;
    private readonly Mutex mutex;
    private readonly EventWaitHandle activation;
    private readonly RegisteredWaitHandle? listener;
    private nint window;
    private int disposed;

    /// <summary>
    /// Session-scoped identity: another user's logged-in session must never be activated.
    /// </summary>
    public static string SessionName
    {
        get
        {
            using var identity = WindowsIdentity.GetCurrent();
            // The Local prefix puts the kernel objects in the session namespace, and the user's
            // SID keeps separate accounts from sharing one name.
            return @"Local\Lynx.Launcher.UI.v1."+identity.User!.Value;
        }
    }

    public bool IsPrimary { get; }

    public LauncherSingleInstance(string name, Action activate)
    {
        windowMarker = name+".Window";
        activation=new EventWaitHandle(false,EventResetMode.AutoReset,name+".Activate");
        mutex=new Mutex(false,name+".Owner");
        try
        {
            // WaitOne(0) polls without blocking. An abandoned mutex means the previous owner
            // exited without releasing it, and ownership still passes to this caller.
            try { IsPrimary=mutex.WaitOne(0); }
            catch(AbandonedMutexException){ IsPrimary=true; }
            if(IsPrimary)
                listener=ThreadPool.RegisterWaitForSingleObject(activation,(_,_)=>{
                    if(Volatile.Read(ref disposed)==0)activate();
                },null,Timeout.Infinite,false);
        }
        catch
        {
            // The handles are released before the exception is rethrown, because the caller gets
            // no object it could dispose.
            if(IsPrimary)mutex.ReleaseMutex();
            mutex.Dispose();activation.Dispose();
            throw;
        }
    }
    public void RegisterWindow(nint handle)
    {
        if(!IsPrimary)throw new InvalidOperationException("Only the primary Launcher owns a window.");
        // The value 1 is the mark that SignalExisting compares against when it looks for the
        // primary's window.
        if(!SetProp(handle,windowMarker,1))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        window=handle;
    }
    public void SignalExisting()
    {
        if(IsPrimary)throw new InvalidOperationException("Primary Launcher cannot activate itself through a repeat launch.");
        EnumWindows((handle,_)=>{
            // Returning true moves on to the next window. Returning false stops the search at the
            // first marked one.
            if(GetProp(handle,windowMarker)!=1)return true;
            GetWindowThreadProcessId(handle,out var processId);
            AllowSetForegroundWindow(processId);
            return false;
        },0);
        // The event is set even when no marked window was found, so the primary is still told to
        // activate.
        activation.Set();
    }
    public void Dispose()
    {
        // The atomic exchange makes a second or concurrent Dispose return at once.
        if(Interlocked.Exchange(ref disposed,1)!=0)return;
        listener?.Unregister(null);
        if(window!=0)RemoveProp(window,windowMarker);
        if(IsPrimary)mutex.ReleaseMutex();
        mutex.Dispose();activation.Dispose();
    }
}
