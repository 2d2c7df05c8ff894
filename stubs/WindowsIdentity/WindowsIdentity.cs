// Stands in for System.Security.Principal.WindowsIdentity (and its SecurityIdentifier) in the
// non-Windows (net10.0) build, where src/Bridge.Files.csproj compiles this file into the program
// in place of the framework's. Only what RecycleBin.List asks: the current user's SID, which names
// that user's folder in each drive's $Recycle.Bin. Off Windows the user is a Unix uid, given the
// SID Samba gives Unix users, "S-1-22-1-<uid>" (the shell32 stand-in uses the same).

using System.Runtime.InteropServices;

namespace System.Security.Principal;

/// <summary>The user this process runs as.</summary>
internal sealed class WindowsIdentity
{
    private WindowsIdentity(SecurityIdentifier user) => User = user;

    /// <summary>The user's SID.</summary>
    public SecurityIdentifier? User { get; }

    public static WindowsIdentity GetCurrent() => new(new SecurityIdentifier("S-1-22-1-" + getuid()));

    [DllImport("libc", EntryPoint = "getuid")]
    private static extern uint getuid();
}

/// <summary>A SID, as its string form.</summary>
internal sealed class SecurityIdentifier
{
    public SecurityIdentifier(string value) => Value = value;

    /// <summary>"S-1-…".</summary>
    public string Value { get; }

    public override string ToString() => Value;
}
