// Stand-in for Windows' named Mutex and EventWaitHandle, which Mono keeps inside one process:
// another process neither sees nor waits on them. The program's own lines keep their form; these
// types of the same names in its namespace take the place of System.Threading's.
//
// Each name is a file in the temp folder (PelraRix-named/). A mutex is held by a lock on that
// file's first byte (FileStream.Lock, honoured between processes here), which the system drops
// when the holder ends, as Windows hands on a mutex whose owner died. Inside one process ownership
// is the thread's, as with Windows' mutex: such locks belong to the process, and closing any
// descriptor of the file drops them, so every handle of a name in a process shares one open file.
// An event's file holds its state, '1' signalled or '0'; each handle polls it every 100 ms and
// mirrors it onto the wait handle it is, so a thread-pool wait on it fires when another process
// sets it. Only what the program calls is here: no abandoned-mutex report, no auto-reset event.
namespace PelraRix;

internal sealed class Mutex : IDisposable
{
    private sealed class Held(FileStream file, Thread owner)
    {
        internal FileStream File { get; } = file;
        internal Thread Owner { get; } = owner;
        internal int Count { get; set; } = 1;
    }

    // The names this process holds, by file.
    private static readonly Dictionary<string, Held> Holding = [];
    private readonly string path;

    internal Mutex(bool initiallyOwned, string name)
    {
        path = NamedFile.For(name, ".mutex");
        if (initiallyOwned) WaitOne(Timeout.Infinite);
    }

    public static bool TryOpenExisting(string name, out Mutex result)
    {
        result = new Mutex(false, name);
        return File.Exists(result.path);
    }

    public bool WaitOne(int millisecondsTimeout) => WaitOne(TimeSpan.FromMilliseconds(millisecondsTimeout));

    public bool WaitOne(TimeSpan timeout)
    {
        var deadline = timeout < TimeSpan.Zero ? DateTime.MaxValue : DateTime.UtcNow + timeout;
        while (true)
        {
            lock (Holding)
            {
                if (Holding.TryGetValue(path, out var held))
                {
                    if (held.Owner == Thread.CurrentThread) { held.Count++; return true; }
                }
                else if (TryLock() is { } file)
                {
                    Holding[path] = new Held(file, Thread.CurrentThread);
                    return true;
                }
            }
            if (DateTime.UtcNow >= deadline) return false;
            Thread.Sleep(20);
        }
    }

    public void ReleaseMutex()
    {
        lock (Holding)
        {
            if (!Holding.TryGetValue(path, out var held) || held.Owner != Thread.CurrentThread)
                throw new ApplicationException("Object synchronization method was called from an unsynchronized block of code.");
            if (--held.Count > 0) return;
            Holding.Remove(path);
            held.File.Dispose();
        }
    }

    // Ownership belongs to the thread, not to the handle: closing a handle releases nothing.
    public void Dispose() { }

    // Called only while this process holds no lock on the file, so closing a refused try drops none.
    private FileStream? TryLock()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var file = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
        try
        {
            file.Lock(0, 1);
            return file;
        }
        catch (IOException)
        {
            file.Dispose();
            return null;
        }
    }
}

internal sealed class EventWaitHandle : System.Threading.EventWaitHandle
{
    private readonly string path;
    private readonly System.Threading.Timer poll;
    // A poll that read the file before Set or Reset wrote it must not apply that state after them.
    private readonly object gate = new();

    internal EventWaitHandle(bool initialState, EventResetMode mode, string name) : base(initialState, mode)
    {
        path = NamedFile.For(name, ".event");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The first handle sets the state; a later one finds the event as it stands, as on Windows.
        try
        {
            using var created = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
            created.WriteByte(initialState ? (byte)'1' : (byte)'0');
        }
        catch (IOException) when (File.Exists(path)) { }
        poll = new System.Threading.Timer(_ => Mirror(), null, 0, 100);
    }

    public static bool TryOpenExisting(string name, out EventWaitHandle result)
    {
        var exists = File.Exists(NamedFile.For(name, ".event"));
        result = exists ? new EventWaitHandle(false, EventResetMode.ManualReset, name) : null!;
        return exists;
    }

    public new bool Set() { lock (gate) { Write('1'); return base.Set(); } }

    public new bool Reset() { lock (gate) { Write('0'); return base.Reset(); } }

    protected override void Dispose(bool explicitDisposing)
    {
        if (explicitDisposing) poll.Dispose();
        base.Dispose(explicitDisposing);
    }

    private void Write(char state)
    {
        using var file = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
        file.WriteByte((byte)state);
    }

    private void Mirror()
    {
        try
        {
            lock (gate)
            {
                using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                if (file.ReadByte() == '1') base.Set(); else base.Reset();
            }
        }
        // A file removed with the temp folder leaves the state as it was; so does a disposed handle.
        catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
    }
}

internal static class NamedFile
{
    /// <summary>The file of a name such as Local\DormeDor.SFPilot.Stop: one folder, no separators in its name.</summary>
    internal static string For(string name, string kind) =>
        Path.Combine(Path.GetTempPath(), "PelraRix-named", name.Replace('\\', '_').Replace('/', '_') + kind);
}
