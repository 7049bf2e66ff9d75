using System.Runtime.CompilerServices;
using SharedUtils;

internal static partial class PlatformChecks
{
    private static readonly bool IsWindowsVista;
    private static readonly bool IsWindowsVistaSP2;

    static PlatformChecks()
    {
        OperatingSystem os = Environment.OSVersion;
        IsWindowsVista = os.Platform == PlatformID.Win32NT && os.Version >= new Version(6, 0);
        if (CanQueryPlatform())
        {
            try
            {
                IsWindowsVistaSP2 = QueryPlatform(os);
            }
            catch
            {
                IsWindowsVistaSP2 = false;
            }
        }
    }

    private static bool CanQueryPlatform()
    {
        return IsWindowsVista;
    }

    /// <summary>
    /// Whether the OS is Windows Vista SP2 (6.0.6002) or later.
    /// </summary>
    private static bool QueryPlatform(OperatingSystem os)
    {
        return os.Version >= new Version(6, 0, 6002);
    }
}
