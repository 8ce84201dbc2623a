using System;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

/// <summary>
/// Named mutex that lets only one setup instance do its work at a time.
/// Administrators and the system account get full control; for an interactive
/// setup, authenticated users may also signal and wait on the mutex.
/// </summary>
internal sealed class SetupInstance : IDisposable
{
    private readonly Mutex mutex;
    public bool Acquired { get; private set; }

    public SetupInstance(string name, bool worker)
    {
        var security = new MutexSecurity();
        foreach (WellKnownSidType wellKnown in new[] { WellKnownSidType.BuiltinAdministratorsSid, WellKnownSidType.LocalSystemSid })
        {
            SecurityIdentifier account = new SecurityIdentifier(wellKnown, null);
            security.AddAccessRule(new MutexAccessRule(account, MutexRights.FullControl, AccessControlType.Allow));
        }
        if (!worker)
        {
            var authenticatedUsers = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
            security.AddAccessRule(new MutexAccessRule(authenticatedUsers, MutexRights.Modify | MutexRights.Synchronize, AccessControlType.Allow));
        }
        bool createdNew;
        // The mutex is created unowned, so ownership comes only from the zero-timeout wait below.
        mutex = new Mutex(false, name, out createdNew, security);
        // WaitOne(0) never blocks: false means another holder owns the mutex. An abandoned mutex
        // passes to this thread, so it counts as acquired.
        try { Acquired = mutex.WaitOne(0); }
        catch (AbandonedMutexException) { Acquired = true; }
    }

    public void Dispose()
    {
        // Release only what was acquired, since releasing an unowned mutex throws. It must run on
        // the acquiring thread.
        if (Acquired) mutex.ReleaseMutex();
        mutex.Dispose();
    }
}
