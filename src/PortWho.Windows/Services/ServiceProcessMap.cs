/*
 * Builds a read-only map from process ID to the Win32 services that process hosts, using one
 * enumeration of the service control manager. Load opens the manager with enumerate rights and
 * calls EnumServicesStatusEx page by page. Its native buffer is resized to whatever size the
 * manager reports needing. Each filled buffer goes to ReadEntries, which groups running services
 * by process. Each group is then sorted by service name, and lookups for an ID without services
 * return an empty list.
 */
using PortWho.Core.Models;
using PortWho.Windows.Interop;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace PortWho.Windows.Services;

/// <summary>
/// Maps a process ID to the services it hosts, read from the service control manager.
/// </summary>
internal sealed class ServiceProcessMap
{
    private const uint ScManagerEnumerateService = 0x0004;
    private const int ScEnumProcessInfo = 0;
    /// <summary>
    /// Selects services that run in their own process or share one; drivers are excluded.
    /// </summary>
    private const uint ServiceWin32 = 0x30;
    /// <summary>
    /// Requests active and inactive services alike. Stopped ones carry process ID 0 and are dropped
    /// in ReadEntries.
    /// </summary>
    private const uint ServiceStateAll = 3;
    private const int ErrorMoreData = 234;

    /// <summary>
    /// A shared map with no processes, on which every GetServices call returns an empty array.
    /// </summary>
    internal static ServiceProcessMap Empty { get; } = new(new Dictionary<int, IReadOnlyList<ServiceInfo>>());

    private readonly IReadOnlyDictionary<int, IReadOnlyList<ServiceInfo>> _servicesByProcess;

    private ServiceProcessMap(IReadOnlyDictionary<int, IReadOnlyList<ServiceInfo>> servicesByProcess)
    {
        _servicesByProcess = servicesByProcess;
    }

    internal int ProcessCount => _servicesByProcess.Count;

    internal IEnumerable<int> ProcessIds => _servicesByProcess.Keys;

    internal IReadOnlyList<ServiceInfo> GetServices(int processId)
    {
        // An ID without services gets an empty array, never null.
        return _servicesByProcess.TryGetValue(processId, out IReadOnlyList<ServiceInfo>? services)
            ? services
            : Array.Empty<ServiceInfo>();
    }

    internal static ServiceProcessMap Load()
    {
        using SafeServiceHandle manager = Advapi32.OpenSCManager(null, null, ScManagerEnumerateService);
        // If the manager cannot be opened, Load throws with the last Win32 error.
        if (manager.IsInvalid)
        {
            throw new Win32Exception(Marshal.GetLastPInvokeError());
        }

        var grouped = new Dictionary<int, List<ServiceInfo>>();
        // resumeHandle carries the enumeration position between calls and starts at zero, the
        // first entry.
        uint resumeHandle = 0;
        uint bufferSize = 0;
        IntPtr buffer = IntPtr.Zero;

        try
        {
            while (true)
            {
                // The first pass offers no buffer and size zero; a failure with ERROR_MORE_DATA
                // then reports bytesNeeded. Later passes fill the buffer and continue from
                // resumeHandle.
                bool succeeded = Advapi32.EnumServicesStatusEx(
                    manager,
                    ScEnumProcessInfo,
                    ServiceWin32,
                    ServiceStateAll,
                    buffer,
                    bufferSize,
                    out uint bytesNeeded,
                    out uint returned,
                    ref resumeHandle,
                    null);

                // ERROR_MORE_DATA is the only expected failure; any other error aborts the load.
                int error = succeeded ? 0 : Marshal.GetLastPInvokeError();
                if (!succeeded && error != ErrorMoreData)
                {
                    throw new Win32Exception(error);
                }

                // Entries returned with ERROR_MORE_DATA are valid and must be read now, before the
                // next call overwrites the buffer.
                if (buffer != IntPtr.Zero)
                {
                    ReadEntries(buffer, returned, grouped);
                }

                // Success means the last page has been read.
                if (succeeded)
                {
                    break;
                }

                // A failure with ERROR_MORE_DATA reports how many bytes the call needs.
                if (bytesNeeded == 0)
                {
                    throw new InvalidOperationException(
                        "The service control manager asked for more data without stating how much.");
                }

                // The buffer is allocated on first need and then resized to exactly the size the
                // next page asks for.
                buffer = buffer == IntPtr.Zero
                    ? Marshal.AllocHGlobal(checked((nint)bytesNeeded))
                    : Marshal.ReAllocHGlobal(buffer, checked((nint)bytesNeeded));
                bufferSize = bytesNeeded;
            }
        }
        finally
        {
            // The native buffer is freed on every exit path, including the exceptions thrown
            // inside the loop.
            if (buffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        var servicesByProcess = new Dictionary<int, IReadOnlyList<ServiceInfo>>(grouped.Count);
        foreach ((int processId, List<ServiceInfo> services) in grouped)
        {
            // Sorts each group by name, ordinal and case-insensitive, so the list does not depend
            // on enumeration order.
            services.Sort((left, right) => string.Compare(left.Name, right.Name, StringComparison.OrdinalIgnoreCase));
            servicesByProcess[processId] = services;
        }

        return new ServiceProcessMap(servicesByProcess);
    }

    private static void ReadEntries(IntPtr buffer, uint count, Dictionary<int, List<ServiceInfo>> grouped)
    {
        // Entries lie back to back in the buffer, so each one is found at its index times the
        // marshalled struct size.
        int entrySize = Marshal.SizeOf<EnumServiceStatusProcess>();

        for (uint index = 0; index < count; index++)
        {
            var entry = Marshal.PtrToStructure<EnumServiceStatusProcess>(IntPtr.Add(buffer, checked((int)(index * entrySize))));
            // A process ID of 0 means the service is not running, so there is no process to attach
            // it to.
            if (entry.Status.ProcessId == 0)
            {
                continue;
            }

            // The name pointers point into the same native buffer, so the strings are copied out
            // now, before the buffer is reused or freed.
            string? serviceName = Marshal.PtrToStringUni(entry.ServiceName);
            if (string.IsNullOrEmpty(serviceName))
            {
                continue;
            }

            // A missing display name falls back to the service name.
            string? displayName = Marshal.PtrToStringUni(entry.DisplayName) ?? serviceName;
            // checked makes an ID above int.MaxValue throw instead of wrapping to a negative key.
            int processId = checked((int)entry.Status.ProcessId);
            if (!grouped.TryGetValue(processId, out List<ServiceInfo>? services))
            {
                services = new List<ServiceInfo>();
                grouped.Add(processId, services);
            }

            services.Add(new ServiceInfo(serviceName, displayName));
        }
    }
}
