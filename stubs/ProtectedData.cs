// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), compiled only in
// non-Windows builds so that HostState can be made on Linux. It hands the work to ASP.NET Core
// Data Protection, whose keys live in the user's profile; a Windows build keeps the real DPAPI.
using Microsoft.AspNetCore.DataProtection;

namespace MiviVel;

internal enum DataProtectionScope { CurrentUser }

internal static class ProtectedData
{
    private static readonly IDataProtector Protector =
        DataProtectionProvider.Create("MiviVel").CreateProtector("ProtectedData");

    public static byte[] Protect(byte[] data, byte[]? entropy, DataProtectionScope scope) => Protector.Protect(data);

    public static byte[] Unprotect(byte[] data, byte[]? entropy, DataProtectionScope scope) => Protector.Unprotect(data);
}
