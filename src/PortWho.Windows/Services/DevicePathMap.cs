/*
 * Translates native device paths, such as \Device\HarddiskVolume3\Windows\notepad.exe, into
 * drive-letter paths, such as C:\Windows\notepad.exe, from the device each drive letter names.
 */
using PortWho.Windows.Interop;

namespace PortWho.Windows.Services;

/// <summary>
/// The device names of the drive letters, read once through QueryDosDevice.
/// </summary>
internal sealed class DevicePathMap
{
    /// <summary>
    /// Room for a drive letter's list of device names; a letter whose list does not fit is left
    /// out like one with no device.
    /// </summary>
    private const int TargetCapacity = 1024;

    private readonly List<(string Device, string Drive)> _devices;

    private DevicePathMap(List<(string Device, string Drive)> devices)
    {
        _devices = devices;
    }

    internal static DevicePathMap Load()
    {
        var devices = new List<(string Device, string Drive)>();
        char[] target = new char[TargetCapacity];
        for (char letter = 'A'; letter <= 'Z'; letter++)
        {
            string drive = letter + ":";
            // Zero means the letter names no device.
            if (Kernel32.QueryDosDevice(drive, target, TargetCapacity) == 0)
            {
                continue;
            }

            // The target is a list of null-terminated names, the first being the current one.
            devices.Add((new string(target, 0, Array.IndexOf(target, '\0')), drive));
        }

        return new DevicePathMap(devices);
    }

    /// <summary>
    /// Replaces the device at the start of <paramref name="devicePath"/> with its drive letter; a
    /// path under no known device is returned as it is.
    /// </summary>
    internal string ToWin32Path(string devicePath)
    {
        foreach ((string device, string drive) in _devices)
        {
            // The device must end at a separator, so \Device\HarddiskVolume1 does not match
            // \Device\HarddiskVolume10\x.exe.
            if (devicePath.Length > device.Length
                && devicePath[device.Length] == '\\'
                && devicePath.StartsWith(device, StringComparison.OrdinalIgnoreCase))
            {
                return drive + devicePath[device.Length..];
            }
        }

        return devicePath;
    }
}
