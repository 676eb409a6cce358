/*
 * Finds the IPv4 networks this PC can serve phones on, picks a default among them, and decides
 * whether a remote address belongs to a chosen network. Available builds the list that
 * SelectAutomatic ranks and IsCurrent re-checks. Cidr and Allows both use the prefix mask from
 * Mask. ConfigureFirewallAsync turns a network into inbound firewall rules through an elevated
 * PowerShell process, and StartsWithWindows controls the per-user Run entry that starts the
 * program in the tray.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace MiviVel;

internal sealed record LinkNetwork(
    string Id,
    string Label,
    IPAddress Address,
    int Prefix,
    bool Tailnet,
    int InterfaceIndex = 0,
    int Priority = 1)
{
    public static LinkNetwork Automatic { get; } = new(
        "auto", "Otomatik · Yerel sunucu", IPAddress.Loopback, 8, false);

    public static LinkNetwork Loopback { get; } = new(
        "loopback", "Bu PC • USB / test", IPAddress.Loopback, 8, false);

    public string Display =>
        Id == Automatic.Id ? Label : $"{Label}  ·  {Address}";

    /// <summary>
    /// A saved loopback choice with no stored address is treated as automatic, so it follows
    /// whatever network SelectAutomatic picks.
    /// </summary>
    public static bool UsesAutomatic(SavedState saved) =>
        saved.Network == Automatic.Id ||
        (saved.Network == Loopback.Id && saved.NetworkAddress is null);

    /// <summary>
    /// Order key: LANs with a gateway (priority 0), then LANs without one (1), then Tailscale
    /// (forced to 2), with ties broken by label. If nothing but the two built-in entries is
    /// present, this falls back to Loopback.
    /// </summary>
    public static LinkNetwork SelectAutomatic(IEnumerable<LinkNetwork> networks) =>
        networks
            .Where(item => item.Id != Automatic.Id &&
                    item.Id != Loopback.Id)
            .OrderBy(item => item.Tailnet ? 2 : item.Priority)
            .ThenBy(item => item.Label, StringComparer.Ordinal)
            .FirstOrDefault() ??
        Loopback;

    public string Cidr
    {
        get
        {
            var bytes = Address.GetAddressBytes();
            for (var i = 0; i < bytes.Length; i++)
            {
                bytes[i] &= Mask(i);
            }

            return $"{new IPAddress(bytes)}/{Prefix}";
        }
    }

    public bool Allows(IPAddress? remote)
    {
        if (remote is null)
        {
            return false;
        }

        // Loopback callers are accepted on every network, including LAN and Tailscale ones.
        if (IPAddress.IsLoopback(remote))
        {
            return true;
        }

        if (Address.Equals(IPAddress.Loopback) ||
            remote.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
        {
            return false;
        }

        var local = Address.GetAddressBytes();
        var source = remote.GetAddressBytes();
        return Enumerable.Range(0, local.Length).All(i =>
            (local[i] & Mask(i)) == (source[i] & Mask(i)));
    }

    /// <summary>
    /// Keeps the top bits of byte index under the prefix, e.g. prefix 20 gives 0xff, 0xff, 0xf0 and
    /// 0x00 for bytes 0 to 3, because the shift count is clamped to 0..8 before the cast drops the
    /// overflow.
    /// </summary>
    private byte Mask(int index) =>
        (byte)(0xff << (8 - Math.Clamp(Prefix - index * 8, 0, 8)));

    public bool IsCurrent()
    {
        try
        {
            // A saved network is current only if an adapter still offers the same id, address,
            // prefix and Tailscale flag. An enumeration failure counts as not current.
            return Available().Any(item =>
                item.Id == Id && item.Address.Equals(Address) &&
                item.Prefix == Prefix && item.Tailnet == Tailnet);
        }
        catch (NetworkInformationException)
        {
            return false;
        }
    }

    public static IReadOnlyList<LinkNetwork> Available()
    {
        // The two built-in entries always come first, whatever the adapters report.
        var networks = new List<LinkNetwork> { Automatic, Loopback };
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            try
            {
                if (nic.OperationalStatus != OperationalStatus.Up ||
                    !nic.Supports(NetworkInterfaceComponent.IPv4))
                {
                    continue;
                }

                var properties = nic.GetIPProperties();
                var ipv4Properties = properties.GetIPv4Properties();
                var interfaceIndex = ipv4Properties?.Index;
                var isTailscale =
                    nic.Name.Contains("Tailscale", StringComparison.OrdinalIgnoreCase) ||
                    nic.Description.Contains("Tailscale", StringComparison.OrdinalIgnoreCase);

                foreach (UnicastIPAddressInformation unicast in properties.UnicastAddresses)
                {
                    if (unicast.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        continue;
                    }

                    var bytes = unicast.Address.GetAddressBytes();
                    if (isTailscale && bytes[0] == 100 &&
                        bytes[1] is >= 64 and <= 127)
                    {
                        networks.Add(new LinkNetwork(
                            nic.Id, "Tailscale", unicast.Address, 10, true,
                            interfaceIndex ?? 0, 2));
                        continue;
                    }

                    // Other addresses must be RFC 1918 private, have an IPv4 interface index and a
                    // prefix of 8 to 32. An adapter with several such addresses yields one entry
                    // per address under the same id.
                    if (!interfaceIndex.HasValue || !IsPrivate(bytes) ||
                        unicast.PrefixLength is < 8 or > 32)
                    {
                        continue;
                    }

                    var hasGateway = properties.GatewayAddresses.Any(gateway =>
                        gateway.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
                        !gateway.Address.Equals(IPAddress.Any));
                    networks.Add(new LinkNetwork(
                        nic.Id, nic.Name, unicast.Address, unicast.PrefixLength,
                        false, interfaceIndex.Value, hasGateway ? 0 : 1));
                }
            }
            catch (NetworkInformationException)
            {
                // A momentary adapter reconfiguration should not break the other networks.
            }
        }

        return networks;
    }

    private static bool IsPrivate(byte[] parts) =>
        parts[0] == 10 ||
        (parts[0] == 172 && parts[1] is >= 16 and <= 31) ||
        (parts[0] == 192 && parts[1] == 168);

    public static async Task<bool> ConfigureFirewallAsync(LinkNetwork network, bool remove = false)
    {
        if (network.Id == Loopback.Id)
        {
            throw new LinkError("USB bağlantısı için güvenlik duvarı kuralı gerekmiyor.", 400);
        }

        var application = Environment.ProcessPath ??
            throw new LinkError("Program yolu bulunamadı.", 400);
        // Hashing the executable path together with the network id gives each program location and
        // network pair a stable rule name, so a later call replaces its own rules rather than
        // piling up copies.
        var ruleName = "MiviVel-" +
            Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(application + network.Id)))[..16];
        var discoveryRule = ruleName + "-Discovery";
        var builder = new StringBuilder();
        // Both rules are removed first, so the same script serves removal and re-creation. 'Stop'
        // makes a failing cmdlet end the script instead of continuing.
        builder.Append("$ErrorActionPreference='Stop'; if (Get-NetFirewallRule -Name ").Append(Quote(ruleName)).Append(" -ErrorAction SilentlyContinue) { Remove-NetFirewallRule -Name ").Append(Quote(ruleName)).Append(" }; ");
        builder.Append("if (Get-NetFirewallRule -Name ").Append(Quote(discoveryRule)).Append(" -ErrorAction SilentlyContinue) { Remove-NetFirewallRule -Name ").Append(Quote(discoveryRule)).Append(" }; ");

        if (!remove)
        {
            // The TCP rule binds to this network's address and accepts only remotes inside its
            // subnet.
            builder.Append("New-NetFirewallRule -Name ").Append(Quote(ruleName)).Append(" -DisplayName 'MiviVel' -Direction Inbound -Action Allow ")
                .Append("-Program ").Append(Quote(application)).Append(" -Protocol TCP -LocalPort ").Append(LinkServer.Port).Append(" -LocalAddress ").Append(Quote(network.Address.ToString()))
                .Append(" -RemoteAddress ").Append(Quote(network.Cidr)).Append(" -Profile Any | Out-Null");
            if (!network.Tailnet)
            {
                // The UDP discovery rule is skipped for Tailscale. It matches the interface by
                // alias, which is the adapter name stored as Label for LAN entries.
                builder.Append("; New-NetFirewallRule -Name ").Append(Quote(discoveryRule)).Append(" -DisplayName 'MiviVel cihaz bulma' -Direction Inbound -Action Allow ")
                    .Append("-Program ").Append(Quote(application)).Append(" -Protocol UDP -LocalPort ").Append(LocalDiscovery.Port).Append(" -InterfaceAlias ").Append(Quote(network.Label))
                    .Append(" -RemoteAddress ").Append(Quote(network.Cidr)).Append(" -Profile Any | Out-Null");
            }
        }

        // -EncodedCommand expects Base64 of UTF-16LE text, which is what Encoding.Unicode
        // produces.
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(builder.ToString()));
        var powershell = Path.Combine(
            Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");
        // The runas verb needs UseShellExecute and asks for elevation, since firewall rules
        // require administrator rights.
        using var process = Process.Start(new ProcessStartInfo(powershell)
        {
            Arguments = "-NoProfile -NonInteractive -EncodedCommand " + encoded,
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden
        }) ?? throw new LinkError("Güvenlik duvarı işlemi açılamadı.", 400);
        await process.WaitForExitAsync();
        // Only a zero exit code counts as success.
        return process.ExitCode == 0;
    }

    /// <summary>
    /// Builds a single-quoted PowerShell literal by doubling each quote character PowerShell
    /// accepts, including the typographic ones, e.g. it's becomes 'it''s'.
    /// </summary>
    internal static string Quote(string value) =>
        "'" + Regex.Replace(value, "['\u2018\u2019\u201A\u201B]", "$0$0") + "'";

    public static bool StartsWithWindows
    {
        get
        {
            using var run = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Run");
            // Reports true only when the stored command matches the current executable exactly, so
            // an entry left by a moved copy reads as off.
            return run?.GetValue("MiviVel") is string value &&
                   value == RunCommand;
        }
        set
        {
            using var run = Registry.CurrentUser.CreateSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Run");
            if (value)
            {
                run.SetValue("MiviVel", RunCommand);
            }
            else
            {
                // Turning it off when no entry exists is not an error.
                run.DeleteValue("MiviVel", throwOnMissingValue: false);
            }
        }
    }

    private static string RunCommand => $"\"{Environment.ProcessPath}\" --tray";
}

internal sealed record NetworkDiagnostics(
    string Mode, string Label, string Address, int Port, string Subnet, bool Discovery);

internal sealed record ConnectionDiagnostics(
    string Pc, string Version, DateTimeOffset At, long AppUptimeSeconds, long PcUptimeSeconds,
    bool Paused, int Phones, NetworkDiagnostics? Network, Access Access, object? Agent);
