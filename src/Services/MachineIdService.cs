/*
 * Produces a device identifier and related display values. The ID is a SHA-256 hash of the machine
 * name joined with the registry MachineGuid, or with the primary MAC address when that is empty,
 * shaped as a GUID string. A non-blank ID passed in is returned trimmed instead. MAC lookup tries
 * up physical adapters first, then any non-loopback, non-tunnel, non-virtual-looking adapter with
 * a 6-byte address, then the output of getmac. Lookups swallow their exceptions and yield empty
 * strings or placeholders.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace IptvWpf.Services;

public sealed class MachineIdService
{
    public string EnsureMachineId(string? existingMachineId = null)
    {
        if (!string.IsNullOrWhiteSpace(existingMachineId))
        {
            // Only surrounding whitespace is removed; the value is not otherwise checked.
            return existingMachineId.Trim();
        }

        return CreateStableMachineId();
    }

    public string CreatePairingMachineId()
    {
        // Always use the real device identifier. Do not generate a random replacement
        // when hardware data is temporarily unavailable.
        return CreateStableMachineId();
    }

    public string GetMachineId()
    {
        // No existing ID is passed, so this always recomputes.
        return EnsureMachineId();
    }

    private static string CreateStableMachineId()
    {
        var machineGuid = ReadMachineGuid();
        // The same inputs give the same ID on every run, e.g. "PC01|" followed by the same
        // MachineGuid always hashes alike.
        var rawValue = Environment.MachineName + "|" + machineGuid;
        if (string.IsNullOrWhiteSpace(machineGuid))
        {
            rawValue = Environment.MachineName + "|" + GetPrimaryMacAddress();
        }

        // Only when both parts are blank is an empty string returned, rather than a hash of "|".
        if (string.IsNullOrWhiteSpace(rawValue.Replace("|", string.Empty)))
        {
            return string.Empty;
        }

        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(rawValue));
        // The first 16 of the 32 hash bytes form the GUID, printed in the usual 36-character
        // hyphenated form.
        return new Guid(hash[..16]).ToString();
    }

    public static string GetDeviceDisplayName()
    {
        try
        {
            var machineName = Environment.MachineName?.Trim();
            if (string.IsNullOrWhiteSpace(machineName))
            {
                machineName = Dns.GetHostName()?.Trim();
            }

            // Falls back to the DNS host name, then to the fixed text "Windows PC"; any exception
            // also gives the fixed text.
            return string.IsNullOrWhiteSpace(machineName) ? "Windows PC" : machineName;
        }
        catch
        {
            return "Windows PC";
        }
    }

    public string GetMacAddress()
    {
        return GetPrimaryMacAddress();
    }

    public static string GetMacAddressOrPlaceholder()
    {
        var mac = GetPrimaryMacAddress();
        // Display callers get "unavailable" instead of an empty string.
        return string.IsNullOrWhiteSpace(mac) ? "unavailable" : mac;
    }

    public static string GetPrimaryMacAddress()
    {
        try
        {
            // Prefer a physical adapter that is currently up, then fall back to any
            // physical network interface with a 6-byte MAC, then to the getmac tool.
            var mac = TryGetMacFromAdapters(requireOperationalUp: true);
            if (!string.IsNullOrWhiteSpace(mac))
            {
                return mac;
            }

            mac = TryGetMacFromAdapters(requireOperationalUp: false);
            if (!string.IsNullOrWhiteSpace(mac))
            {
                return mac;
            }

            // Returns empty on non-Windows systems or when getmac yields nothing; the outer catch
            // covers exceptions from enumerating interfaces.
            return TryGetMacFromGetMacCommand();
        }
        catch
        {
            return string.Empty;
        }
    }

    private static string? TryGetMacFromAdapters(bool requireOperationalUp)
    {
        // Ethernet sorts first, then Wi-Fi, then everything else, and LINQ ordering keeps
        // enumeration order within each group. The filters already reject addresses that are not 6
        // bytes, so the check below mainly catches the case where no adapter qualified.
        var adapter = NetworkInterface.GetAllNetworkInterfaces()
            .Where(a => requireOperationalUp ? !IsExcludedNetworkAdapter(a) : !IsVirtualOrLoopbackAdapter(a))
            .OrderByDescending(a => a.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
            .ThenByDescending(a => a.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
            .FirstOrDefault();

        var mac = adapter?.GetPhysicalAddress().GetAddressBytes();
        if (mac is null || mac.Length != 6)
        {
            return null;
        }

        // Example: bytes 00 1A 2B 3C 4D 5E become "00:1A:2B:3C:4D:5E".
        return string.Join(":", mac.Select(b => b.ToString("X2")));
    }

    private static string TryGetMacFromGetMacCommand()
    {
        if (!OperatingSystem.IsWindows())
        {
            return string.Empty;
        }

        try
        {
            using var process = new Process();
            process.StartInfo = new ProcessStartInfo
            {
                FileName = "getmac",
                Arguments = "/fo csv /nh",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            if (!process.Start())
            {
                return string.Empty;
            }

            // Output is read fully before waiting, so a full pipe cannot block the child; the
            // 5-second wait's result is not checked.
            var result = process.StandardOutput.ReadToEnd();
            process.WaitForExit(5000);

            foreach (var line in result.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Example: a line starting "00-1A-2B-3C-4D-5E" gives that address. A first field
                // that is not a MAC normalizes to empty and the line is skipped.
                var firstField = line.Trim().Trim('"').Split(',')[0].Trim().Trim('"');
                var normalized = NormalizeMacAddress(firstField);
                if (!string.IsNullOrWhiteSpace(normalized))
                {
                    return normalized;
                }
            }
        }
        catch
        {
            // Best-effort MAC lookup only.
        }

        return string.Empty;
    }

    private static string NormalizeMacAddress(string value)
    {
        // Keeps only hex digits, so separators drop out; anything that does not leave exactly 12
        // digits is rejected.
        var hex = new string(value.Where(Uri.IsHexDigit).ToArray());
        if (hex.Length != 12)
        {
            return string.Empty;
        }

        return string.Join(":", Enumerable.Range(0, 6).Select(i => hex.Substring(i * 2, 2).ToUpperInvariant()));
    }

    private static bool IsVirtualOrLoopbackAdapter(NetworkInterface adapter)
    {
        if (adapter.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
        {
            return true;
        }

        // OperationalStatus is not checked here; only adapters without a usable
        // 6-byte MAC or with a virtual-looking description are rejected.
        var mac = adapter.GetPhysicalAddress().GetAddressBytes();
        if (mac.Length != 6)
        {
            return true;
        }

        var name = adapter.Description ?? string.Empty;
        // A case-insensitive substring match against the adapter description.
        return new[] { "Virtual", "Hyper-V", "VMware", "VPN", "TAP", "Bluetooth" }
            .Any(term => name.Contains(term, StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsExcludedNetworkAdapter(NetworkInterface adapter)
    {
        // Adapters that are not up are excluded only in the first, strict pass.
        if (adapter.OperationalStatus != OperationalStatus.Up)
        {
            return true;
        }

        return IsVirtualOrLoopbackAdapter(adapter);
    }

    private static string ReadMachineGuid()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // A missing key or value yields an empty string, which sends CreateStableMachineId to
            // the MAC fallback.
            return key?.GetValue("MachineGuid")?.ToString() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }
}
