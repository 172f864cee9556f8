/*
 * Builds a device identifier by hashing the registry machine GUID together with the computer name
 * and the user name.
 */
namespace Wallpaper.Client;

using Wallpaper.Shared;

public static class DeviceIdentity
{
    public static string DeviceName => Environment.MachineName;

    public static string DeviceId()
    {
        var machineGuid = ReadMachineGuid();
        // The input looks like "guid|PC1|user1", so another Windows account on the same machine
        // gets a different id.
        return CryptoText.Sha256Hex(string.Join('|', machineGuid, Environment.MachineName, Environment.UserName));
    }

    private static string ReadMachineGuid()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            var value = key?.GetValue("MachineGuid")?.ToString();
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }
        catch
        {
        }

        // If the key is missing, unreadable or blank, the computer name is used instead, so it
        // then appears twice in the hash input.
        return Environment.MachineName;
    }
}
