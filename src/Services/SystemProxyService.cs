/*
 * Snapshots the Windows proxy settings, points them at the local sing-box port, and later puts the
 * snapshot back. PrepareForConnect saves the WinINet per-connection options and the matching
 * registry values through the recovery store, and Enable then writes the new proxy; that order
 * lets the snapshot hold the settings from before connecting. RestoreFromRecovery loads that
 * snapshot and reapplies it only while the proxy still names the saved address, then clears the
 * store. Every read and write of the options goes through QueryProxyConfiguration and
 * ApplyProxyConfiguration, which pin an option array and hand its address to WinINet.
 */
using System.ComponentModel;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace selrodor.Services;

/// <summary>
/// Points the Windows proxy (WinINet per-connection options of the LAN connection) at the local
/// sing-box port and puts the user's own settings back afterwards. The settings before connecting
/// are kept in SystemProxyRecoveryStore, so a crash can be undone on the next start.
/// </summary>
public sealed class SystemProxyService
{
    private const int InternetOptionRefresh = 37;
    private const int InternetOptionSettingsChanged = 39;
    private const int InternetOptionPerConnectionOption = 75;
    private const int InternetPerConnFlags = 1;
    private const int InternetPerConnProxyServer = 2;
    private const int InternetPerConnProxyBypass = 3;
    private const int InternetPerConnAutoConfigUrl = 4;
    /// <summary>
    /// Bits of the Flags option: Enable sets both, and IsProxyEnabled tests only the proxy bit.
    /// </summary>
    private const int ProxyTypeDirect = 1;
    private const int ProxyTypeProxy = 2;
    private const string InternetSettingsKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
    /// <summary>
    /// These names are read into the snapshot and written back or deleted under the same names.
    /// </summary>
    private static readonly string[] InternetSettingsValueNames = ["ProxyEnable", "ProxyServer", "ProxyOverride", "AutoConfigURL"];

    /// <summary>
    /// Shared by PrepareForConnect, which saves the snapshot, and RestoreFromRecovery, which loads
    /// and clears it.
    /// </summary>
    private readonly SystemProxyRecoveryStore _recoveryStore;

    public SystemProxyService(SystemProxyRecoveryStore recoveryStore)
    {
        _recoveryStore = recoveryStore;
    }

    /// <summary>
    /// Puts back the settings an earlier session left behind, if the proxy still points at that
    /// session's local port. True when something was put back.
    /// </summary>
    public bool RestoreFromRecoveryIfNeeded() => RestoreFromRecovery();

    /// <summary>
    /// The proxy points at the local port, but nothing listens there.
    /// </summary>
    public bool IsLocalProxyConfiguredButUnavailable(string proxyAddress)
        => IsProxyEnabled(proxyAddress)
           && IPEndPoint.TryParse(proxyAddress, out var endPoint)
           && !IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(listener => listener.Port == endPoint.Port);

    /// <summary>
    /// Snapshots the current settings before anything is changed.
    /// </summary>
    public void PrepareForConnect(string proxyAddress)
    {
        // Must run before Enable: a snapshot taken afterwards would record the local proxy itself,
        // and a restore would simply put it back.
        _recoveryStore.Save(new SystemProxyRecoveryData
        {
            ZendeLioProxyAddress = proxyAddress,
            CreatedAtUtc = DateTimeOffset.UtcNow,
            ProxyConfiguration = QueryProxyConfiguration(),
            RegistrySnapshot = ReadRegistrySnapshot(),
        });
    }

    public void Enable(string proxyAddress, IEnumerable<string> lanBypassCidrs)
    {
        var bypassList = new List<string> { "localhost", "127.*", "<local>" };
        bypassList.AddRange(lanBypassCidrs.SelectMany(ConvertCidrToBypassPatterns));
        // AutoConfigUrl stays null here, so Enable does not touch an existing auto-config URL.
        ApplyProxyConfiguration(new StoredProxyConfiguration
        {
            Flags = ProxyTypeDirect | ProxyTypeProxy,
            ProxyServer = proxyAddress,
            ProxyBypass = string.Join(";", bypassList.Distinct(StringComparer.OrdinalIgnoreCase)),
        });
    }

    public bool IsProxyEnabled(string proxyAddress)
    {
        var configuration = QueryProxyConfiguration();
        // Only the proxy bit and the server string are compared, the latter trimmed and
        // case-insensitively; the bypass list and the other flags do not matter.
        return (configuration.Flags & ProxyTypeProxy) != 0
               && string.Equals(configuration.ProxyServer?.Trim(), proxyAddress, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Puts the snapshot back when the connection used the system proxy.
    /// </summary>
    public void RestoreIfNeeded(bool isSystemProxyMode)
    {
        if (isSystemProxyMode)
        {
            RestoreFromRecovery();
        }
    }

    private bool RestoreFromRecovery()
    {
        var recoveryData = _recoveryStore.Load();
        if (recoveryData is null)
        {
            return false;
        }

        // restored stays false when the proxy no longer names the saved address; the store is
        // still cleared then, so that old snapshot cannot overwrite the user's later settings.
        var restored = false;
        // A proxy the user set after connecting is left alone; only our own address is undone.
        if (recoveryData.ProxyConfiguration is not null
            && !string.IsNullOrWhiteSpace(recoveryData.ZendeLioProxyAddress)
            && IsProxyEnabled(recoveryData.ZendeLioProxyAddress))
        {
            ApplyProxyConfiguration(recoveryData.ProxyConfiguration);
            if (recoveryData.RegistrySnapshot is not null)
            {
                WriteRegistrySnapshot(recoveryData.RegistrySnapshot);
            }

            restored = true;
        }

        // Not reached when the restore throws, so a failed restore is tried again on the next start.
        _recoveryStore.Clear();
        return restored;
    }

    /// <summary>
    /// WinINet takes no CIDR in its bypass list, so an IPv4 range becomes wildcard patterns, for
    /// example 172.16.0.0/12 becomes 172.16.* to 172.31.*. IPv6 ranges are skipped.
    /// </summary>
    private static IEnumerable<string> ConvertCidrToBypassPatterns(string cidr)
    {
        // Only IPv4 with a prefix of 1 to 32 yields patterns; a malformed entry or /0 yields
        // nothing instead of throwing.
        var parts = cidr.Trim().Split('/');
        if (parts.Length != 2
            || !IPAddress.TryParse(parts[0], out var address)
            || address.AddressFamily != AddressFamily.InterNetwork
            || !int.TryParse(parts[1], out var prefixLength)
            || prefixLength is < 1 or > 32)
        {
            yield break;
        }

        var octets = address.GetAddressBytes();
        var fullOctets = prefixLength / 8;
        var fixedPrefix = string.Concat(octets.Take(fullOctets).Select(octet => $"{octet}."));
        if (prefixLength % 8 == 0)
        {
            yield return prefixLength == 32 ? fixedPrefix.TrimEnd('.') : $"{fixedPrefix}*";
            yield break;
        }

        var freeBits = 8 - (prefixLength % 8);
        var first = octets[fullOctets] & (0xFF << freeBits) & 0xFF;
        for (var value = first; value < first + (1 << freeBits); value++)
        {
            yield return fullOctets == 3 ? $"{fixedPrefix}{value}" : $"{fixedPrefix}{value}.*";
        }
    }

    private static StoredProxyConfiguration QueryProxyConfiguration()
    {
        // The order here fixes the indexes 0 to 3 read from options below.
        var options = new[]
        {
            new PerConnOption { Option = InternetPerConnFlags },
            new PerConnOption { Option = InternetPerConnProxyServer },
            new PerConnOption { Option = InternetPerConnProxyBypass },
            new PerConnOption { Option = InternetPerConnAutoConfigUrl },
        };

        // Pinned so the address stored in the option list stays valid while WinINet fills the
        // array.
        var optionsHandle = GCHandle.Alloc(options, GCHandleType.Pinned);
        try
        {
            var optionList = CreateOptionList(optionsHandle.AddrOfPinnedObject(), options.Length);
            // The size passed is that of the list struct, not of the option array.
            var optionListSize = optionList.Size;
            if (!InternetQueryOption(nint.Zero, InternetOptionPerConnectionOption, ref optionList, ref optionListSize))
            {
                // SetLastError on the import makes GetLastWin32Error report this call's error.
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            // The strings are allocated by WinINet and freed here with GlobalFree.
            return new StoredProxyConfiguration
            {
                Flags = options[0].Value.Number,
                ProxyServer = TakeWinInetString(options[1].Value.Pointer),
                ProxyBypass = TakeWinInetString(options[2].Value.Pointer),
                AutoConfigUrl = TakeWinInetString(options[3].Value.Pointer),
            };
        }
        finally
        {
            optionsHandle.Free();
        }
    }

    private static void ApplyProxyConfiguration(StoredProxyConfiguration configuration)
    {
        // Flags are always sent, so a restore also resets the proxy and direct bits.
        var options = new List<PerConnOption> { new() { Option = InternetPerConnFlags, Value = new PerConnOptionValue { Number = configuration.Flags } } };
        // Collected so that the finally block frees every string, even when setting the options
        // fails.
        var allocatedStrings = new List<nint>();
        // An unset string option is left out, so WinINet keeps what it had.
        foreach (var (option, value) in new[]
                 {
                     (InternetPerConnProxyServer, configuration.ProxyServer),
                     (InternetPerConnProxyBypass, configuration.ProxyBypass),
                     (InternetPerConnAutoConfigUrl, configuration.AutoConfigUrl),
                 })
        {
            if (value is not null)
            {
                var pointer = Marshal.StringToHGlobalUni(value);
                allocatedStrings.Add(pointer);
                options.Add(new PerConnOption { Option = option, Value = new PerConnOptionValue { Pointer = pointer } });
            }
        }

        var optionArray = options.ToArray();
        var optionsHandle = GCHandle.Alloc(optionArray, GCHandleType.Pinned);
        try
        {
            var optionList = CreateOptionList(optionsHandle.AddrOfPinnedObject(), optionArray.Length);
            // On failure this throws before the change notifications are sent; their own results
            // are ignored.
            if (!InternetSetOption(nint.Zero, InternetOptionPerConnectionOption, ref optionList, optionList.Size))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            // Tells running programs to reread the settings.
            InternetSetOption(nint.Zero, InternetOptionSettingsChanged, nint.Zero, 0);
            InternetSetOption(nint.Zero, InternetOptionRefresh, nint.Zero, 0);
        }
        finally
        {
            optionsHandle.Free();
            allocatedStrings.ForEach(Marshal.FreeHGlobal);
        }
    }

    private static StoredRegistryProxySnapshot ReadRegistrySnapshot()
    {
        var snapshot = new StoredRegistryProxySnapshot();
        // Opened read-only; a missing key leaves key null, so every name is recorded with Exists
        // false.
        using var key = Registry.CurrentUser.OpenSubKey(InternetSettingsKeyPath);
        foreach (var name in InternetSettingsValueNames)
        {
            // DoNotExpandEnvironmentNames keeps an expandable string as stored, so writing it back
            // does not store the expanded text.
            var value = key?.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            snapshot.Values[name] = value is null
                ? new StoredRegistryValue { Exists = false }
                : new StoredRegistryValue
                {
                    Exists = true,
                    Kind = key!.GetValueKind(name),
                    StringValue = value as string,
                    Int32Value = value as int?,
                    Int64Value = value as long?,
                    BinaryValue = value as byte[],
                    MultiStringValue = value as string[],
                };
        }

        return snapshot;
    }

    private static void WriteRegistrySnapshot(StoredRegistryProxySnapshot snapshot)
    {
        // Opened writable, and created if it is missing, so the snapshot can always be written
        // back.
        using var key = Registry.CurrentUser.CreateSubKey(InternetSettingsKeyPath);
        foreach (var (name, storedValue) in snapshot.Values)
        {
            // The stored kind picks the typed field; string, expandable string and any other kind
            // use StringValue, and a field that is null for its kind leads to a delete.
            object? value = storedValue.Kind switch
            {
                RegistryValueKind.DWord => storedValue.Int32Value,
                RegistryValueKind.QWord => storedValue.Int64Value,
                RegistryValueKind.Binary => storedValue.BinaryValue,
                RegistryValueKind.MultiString => storedValue.MultiStringValue,
                _ => storedValue.StringValue,
            };

            // A value that did not exist before connecting is deleted rather than left empty.
            if (!storedValue.Exists || value is null)
            {
                key.DeleteValue(name, throwOnMissingValue: false);
            }
            else
            {
                key.SetValue(name, value, storedValue.Kind);
            }
        }
    }

    /// <summary>
    /// Size must be the marshalled size of the list struct; OptionError is left at zero.
    /// </summary>
    private static PerConnOptionList CreateOptionList(nint options, int optionCount) => new()
    {
        Size = Marshal.SizeOf<PerConnOptionList>(),
        Connection = nint.Zero,
        OptionCount = optionCount,
        Options = options,
    };

    private static string? TakeWinInetString(nint pointer)
    {
        // A null pointer becomes null, which ApplyProxyConfiguration later leaves out instead of
        // writing an empty string.
        if (pointer == nint.Zero)
        {
            return null;
        }

        try
        {
            return Marshal.PtrToStringUni(pointer);
        }
        finally
        {
            // Freed in finally, after the string has been read or has failed to read.
            GlobalFree(pointer);
        }
    }

    [DllImport("wininet.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool InternetQueryOption(nint internet, int option, ref PerConnOptionList buffer, ref int bufferLength);

    [DllImport("wininet.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool InternetSetOption(nint internet, int option, ref PerConnOptionList buffer, int bufferLength);

    [DllImport("wininet.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool InternetSetOption(nint internet, int option, nint buffer, int bufferLength);

    [DllImport("kernel32.dll")]
    private static extern nint GlobalFree(nint memory);

    /// <summary>
    /// INTERNET_PER_CONN_OPTION_LISTW; a null connection name means the LAN connection.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PerConnOptionList
    {
        /// <summary>
        /// WinINet reads Size first, so it must match this struct's marshalled layout.
        /// </summary>
        public int Size;
        public nint Connection;
        public int OptionCount;
        public int OptionError;
        public nint Options;
    }

    /// <summary>
    /// INTERNET_PER_CONN_OPTIONW.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PerConnOption
    {
        public int Option;
        public PerConnOptionValue Value;
    }

    /// <summary>
    /// The union of a DWORD, a string pointer and a FILETIME.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 8)]
    private struct PerConnOptionValue
    {
        /// <summary>
        /// Number and Pointer overlap at offset 0; the explicit size of 8 gives room for a 64-bit
        /// pointer or a FILETIME.
        /// </summary>
        [FieldOffset(0)]
        public int Number;

        [FieldOffset(0)]
        public nint Pointer;
    }
}
