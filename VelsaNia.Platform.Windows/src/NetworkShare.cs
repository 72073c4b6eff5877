using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using VelsaNia.Engine.Platform;

namespace VelsaNia.Platform.Windows;

/// <summary>
/// Logs on to an SMB share as a given user without a drive letter (WNetAddConnection2), and
/// drops that connection again.
/// </summary>
[SupportedOSPlatform("windows")]
public static class NetworkShare
{
    private const uint ResourceTypeDisk = 1;

    /// <summary>
    /// Connects this logon session to <paramref name="share"/> (<c>\\server\share</c>) with
    /// <paramref name="credentials"/>. Returns null when connected, else the reason in Windows' words.
    /// </summary>
    public static string? Connect(string share, ShareCredentials credentials)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(share);
        ArgumentNullException.ThrowIfNull(credentials);

        var resource = new NetResource
        {
            Type = ResourceTypeDisk,
            RemoteName = share.TrimEnd('\\'),
        };

        int result = WNetAddConnection2(resource, credentials.Password, credentials.User, 0);
        return result == 0 ? null : new Win32Exception(result).Message;
    }

    /// <summary>Drops the connection to <paramref name="share"/>, even with files open on it; a share not connected is left as it is.</summary>
    public static void Disconnect(string share)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(share);
        _ = WNetCancelConnection2(share.TrimEnd('\\'), 0, true);
    }

    /// <summary>NETRESOURCEW.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class NetResource
    {
        public uint Scope;
        public uint Type;
        public uint DisplayType;
        public uint Usage;
        public string? LocalName;
        public string? RemoteName;
        public string? Comment;
        public string? Provider;
    }

    [DllImport("mpr.dll", EntryPoint = "WNetAddConnection2W", CharSet = CharSet.Unicode)]
    private static extern int WNetAddConnection2(NetResource netResource, string? password, string? userName, uint flags);

    [DllImport("mpr.dll", EntryPoint = "WNetCancelConnection2W", CharSet = CharSet.Unicode)]
    private static extern int WNetCancelConnection2(string name, uint flags, [MarshalAs(UnmanagedType.Bool)] bool force);
}
