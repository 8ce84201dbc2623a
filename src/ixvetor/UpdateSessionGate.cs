/*
 * Guards updates with a one-byte lock on a shared gate file and reports deferred updates as
 * UpdateBusyException with a reason code. An exclusive UpdateSessionGate holds the lock until
 * disposed. CheckSessionConflict takes and drops a shared lock, which succeeds only while no
 * exclusive holder exists.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

// Raised while a session holds the machine update gate.
internal sealed class UpdateBusyException : Exception
{
    internal const string Gate = "session_gate";
    internal const string Unrecognized = "unrecognized_client";
    internal const string Shutdown = "client_shutdown";
    internal const string Installer = "windows_installer";

    internal const int UnrecognizedBundleExit = 61001;
    /// <summary>
    /// Keeps the raw reason code so callers can branch on it instead of the message text.
    /// </summary>
    internal readonly string Reason;

    public UpdateBusyException(string reason = Gate) : base(Describe(reason))
    {
        Reason = reason;
    }

    private static string Describe(string reason)
    {
        switch (reason)
        {
            case Gate:
                return "Update zurückgestellt: Eine Fernwartung oder ein paralleles Update " +
                       "hält die Sitzungssperre. Bitte anschließend erneut versuchen.";
            case Unrecognized:
                return "Update zurückgestellt: Die installierte Client-Version unterstützt keine " +
                       "überprüfbare Sitzungsfreigabe. Bitte den Client vollständig beenden und " +
                       "erneut versuchen.";
            case Shutdown:
                return "Update zurückgestellt: Ein Client-Prozess hat die Programmdateien noch " +
                       "nicht freigegeben. Bitte erneut versuchen.";
            case Installer:
                return "Update zurückgestellt: Der Windows Installer ist durch eine andere Installation belegt.";
            // Any other reason, including null, gets this generic message.
            default:
                return "Update zurückgestellt. Der Grund steht im Installationsprotokoll unter ProgramData.";
        }
    }
}

// Holds the shared session gate file for its lifetime.
internal sealed class UpdateSessionGate : IDisposable
{
    private const uint LockFailImmediatelyFlag = 1;
    private const uint LockExclusiveFlag = 2;
    private const int ErrorLockViolation = 33;

    private readonly FileStream _file;

    // Takes an exclusive lock by default; a shared lock only checks that no exclusive holder exists.
    public UpdateSessionGate(string path, bool exclusive = true)
    {
        // FileMode.Open requires the file to exist already; ReadWrite sharing lets other processes
        // open it to contend for the lock.
        _file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var overlapped = new Overlapped();
        // Locks byte 0 only (length 1, zeroed offsets); flags are 3 for exclusive or 1 for shared,
        // and fail-immediately returns an error instead of waiting.
        if (!LockFileEx(_file.SafeFileHandle, (exclusive ? LockExclusiveFlag : 0) | LockFailImmediatelyFlag,
            0, 1, 0, ref overlapped))
        {
            // Read before Dispose, which could overwrite the last error.
            var error = Marshal.GetLastWin32Error();
            // The caller gets no object to dispose when the constructor throws, so the handle is
            // closed here.
            _file.Dispose();
            if (error == ErrorLockViolation)
            {
                throw new UpdateBusyException(UpdateBusyException.Gate);
            }
            throw new Win32Exception(error);
        }
    }

    internal static void CheckSessionConflict(string path)
    {
        // The empty body only checks for a conflict; the lock is released at once.
        using (new UpdateSessionGate(path, false))
        {
        }
    }

    public void Dispose()
    {
        // Closing the handle releases the byte lock.
        _file.Dispose();
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Overlapped
    {
        public UIntPtr Internal;
        public UIntPtr InternalHigh;
        public uint Offset;
        public uint OffsetHigh;
        public IntPtr Event;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool LockFileEx(SafeFileHandle handle, uint flags, uint reserved,
        uint low, uint high, ref Overlapped overlapped);
}
