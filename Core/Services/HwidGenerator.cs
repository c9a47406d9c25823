using System.Security.Cryptography;
using System.Text;

namespace ELTATOR.Core.Services;

/// <summary>A stable device id: a hash of the machine's own id.</summary>
public class HwidGenerator
{
    public string GetHwid()
    {
        var source = ReadMachineId() ?? Environment.MachineName;
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes("ELTATOR:" + source));
        return Convert.ToHexString(hash)[..32].ToLowerInvariant();
    }

    private static string? ReadMachineId()
    {
        try
        {
            if (OperatingSystem.IsWindows())
                return Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string;
            return File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : null;
        }
        catch
        {
            return null;
        }
    }
}
