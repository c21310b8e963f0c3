/*
 * Turns a process ID taken from the port tables into a ProcessImage, which holds a status, a
 * display name, an executable path and a reason for display. The constructor stamps the system
 * clock twice, once coarse and once precise, and takes a monotonic timestamp. It must therefore
 * run before the port list is read. The first Resolve call then records when the read had
 * finished. Resolve opens the process with limited query rights and reads its image path, exit
 * state and times. It compares the times with those stamps to tell a reused ID from the real
 * owner, and an exit before the read from one after it. Processes that cannot be opened are named
 * from the snapshot held in _processNames.
 */
using Microsoft.Win32.SafeHandles;
using PortWho.Core.Models;
using PortWho.Windows.Interop;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace PortWho.Windows.Services;

/// <summary>
/// Resolves a process ID to its executable image and display name.
/// </summary>
internal sealed class ProcessImageResolver
{
    /// <summary>
    /// DescribeExit and DescribeExited choose among the exit texts below. The choice depends on
    /// where the exit time falls relative to the clock stamps.
    /// </summary>
    internal const string NoLongerExistsDetail = "The process no longer exists, so the port may already be closed.";
    internal const string ExitedBeforeListReadDetail =
        "The process exited before PortWho read the port list, yet the port was still open: " +
        "another process holds the socket, typically a child process that inherited it.";
    internal const string ExitedAfterListReadStartedDetail = "The process exited after PortWho started reading the port list, so the port may already be closed.";
    internal const string ExitedDetail = "The process has exited, so the port may already be closed.";
    /// <summary>
    /// The process was running when PortWho read the port list yet has exited and its ID
    /// now belongs to a different process.
    /// </summary>
    internal const string ReusedDetail = "The process that owned the port has exited, and its process ID now belongs to another program.";

    /// <summary>
    /// How far before the port list was read an exit must lie to count as an exit before
    /// the read, in 100-nanosecond units.
    /// </summary>
    /// <remarks>
    /// One second absorbs the coarse resolution of the system clock.
    /// </remarks>
    internal const long ListedAfterExitMargin = 10_000_000;

    /// <summary>
    /// How far the system clock may fall behind the monotonic clock before it is treated
    /// as set back, in 100-nanosecond units.
    /// </summary>
    internal const long ClockSetBackTolerance = 500_000;

    /// <summary>
    /// Paths are read into 1024 characters first. Only an ERROR_INSUFFICIENT_BUFFER failure brings
    /// one retry at 32768.
    /// </summary>
    private const int InitialPathCapacity = 1024;
    private const int MaxPathCapacity = 32768;

    /// <summary>
    /// The only access right requested. It is enough for the image-name, exit-code and
    /// process-times queries made below.
    /// </summary>
    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const int ErrorAccessDenied = 5;
    private const int ErrorInvalidParameter = 87;
    private const int ErrorInsufficientBuffer = 122;
    /// <summary>
    /// GetExitCodeProcess reports this value while the process has not exited.
    /// </summary>
    private const uint StillActive = 259;

    /// <summary>
    /// Names keyed by process ID, consulted only when no name can be taken from an image path.
    /// </summary>
    private readonly Prefetched<Dictionary<int, string>> _processNames;
    private readonly TimeProvider _monotonicClock;
    /// <summary>
    /// Coarse system time in FILETIME 100-nanosecond units. It is the reference for judging whether
    /// an exit lay well before the read.
    /// </summary>
    private readonly long _listReadNotBeforeTick;
    /// <summary>
    /// Precise system time taken just after the coarse one. An exit before it happened before the
    /// read began.
    /// </summary>
    private readonly long _listReadNotBefore;
    /// <summary>
    /// Start point for measuring elapsed time on the monotonic clock in TrustedNow.
    /// </summary>
    private readonly long _listReadNotBeforeTimestamp;

    // The device-to-drive mapping is loaded once, on first use.
    private readonly Lazy<DevicePathMap> _devicePaths = new(DevicePathMap.Load);

    /// <summary>
    /// Precise system time at the first Resolve call, the latest moment by which the port list had
    /// been read. It stays zero until that call.
    /// </summary>
    private long _listReadBy;

    /// <summary>
    /// Uses LoadProcessNames for the name snapshot and the system TimeProvider as the monotonic
    /// clock.
    /// </summary>
    internal ProcessImageResolver()
        : this(LoadProcessNames, TimeProvider.System)
    {
    }

    /// <summary>
    /// Construct this before the port tables are read, because the stamps taken here serve as the
    /// lower bound for the read.
    /// </summary>
    internal ProcessImageResolver(Func<Dictionary<int, string>> loadProcessNames, TimeProvider monotonicClock)
    {
        _processNames = new Prefetched<Dictionary<int, string>>(loadProcessNames);
        _monotonicClock = monotonicClock;

        // The lower bound for when the port list was read, on the coarse and the precise
        // system clock, plus a monotonic timestamp used later to detect a clock set back.
        Kernel32.GetSystemTimeAsFileTime(out _listReadNotBeforeTick);
        Kernel32.GetSystemTimePreciseAsFileTime(out _listReadNotBefore);
        _listReadNotBeforeTimestamp = monotonicClock.GetTimestamp();
    }

    /// <summary>
    /// Resolves <paramref name="processId"/> to its image path, display name, and lookup status.
    /// </summary>
    internal ProcessImage Resolve(int processId)
    {
        // Set once, at the first process resolved: the port list has been read by then.
        if (_listReadBy == 0)
        {
            _listReadBy = PreciseNow();
        }

        // IDs 0 and 4 are fixed pseudo-processes without an image, so they are answered before
        // OpenProcess is tried.
        if (processId == 0)
        {
            return new ProcessImage(
                ProcessLookupStatus.System,
                "System Idle Process",
                null,
                "Kernel pseudo-process; it has no executable image.");
        }

        if (processId == 4)
        {
            return new ProcessImage(
                ProcessLookupStatus.System,
                "System",
                null,
                "Windows kernel process; it has no user-mode executable image.");
        }

        using SafeProcessHandle process = Kernel32.OpenProcess(
            ProcessQueryLimitedInformation,
            false,
            checked((uint)processId));
        // OpenProcess failed, and its last error decides the status. A negative processId never
        // reaches this point, because the checked cast above throws OverflowException.
        if (process.IsInvalid)
        {
            int error = Marshal.GetLastPInvokeError();
            // Without a handle there is no image path, so the name can come only from the snapshot
            // and may be null.
            string? name = LookupName(processId);
            // ERROR_INVALID_PARAMETER is what OpenProcess gives for an ID with no process behind
            // it, so it maps to NotFound. Any other error is reported with its system message.
            return error switch
            {
                ErrorAccessDenied => new ProcessImage(
                    ProcessLookupStatus.AccessDenied,
                    name,
                    null,
                    "Windows denied access to the process; it is protected or runs with higher privileges."),
                ErrorInvalidParameter => new ProcessImage(
                    ProcessLookupStatus.NotFound,
                    name,
                    null,
                    NoLongerExistsDetail),
                _ => new ProcessImage(
                    ProcessLookupStatus.Failed,
                    name,
                    null,
                    new Win32Exception(error).Message),
            };
        }

        // All three reads use the open handle. Through it, path, exit code and times can still be
        // read after the process has exited.
        string? win32Path = QueryImagePath(process, 0, out int queryError);
        bool hasExited = HasExited(process);
        ProcessTimes? times = ReadTimes(process);

        // A creation time after the port list was read means the process ID now belongs
        // to a process started later, which cannot be the port's owner.
        if (times is { } known && TrustedNow() is { } reuseCheckBy
            && IsCreatedAfter(known.Created, _listReadBy, reuseCheckBy))
        {
            // The reuse test runs before the exit test, so a later process on the same ID is never
            // described as the owner. Example: with _listReadBy at 1,000 and reuseCheckBy at
            // 1,500, a creation time of 1,200 lands here. A time of 800 does not, and neither does
            // 1,600, which lies in the future. The test is skipped when times are unreadable or
            // the clock was set back.
            return new ProcessImage(
                ProcessLookupStatus.NotFound,
                LookupName(processId),
                null,
                ReusedDetail);
        }

        // An exited process reaching this point was created no later than the read finished, or
        // its times could not be compared.
        if (hasExited)
        {
            return DescribeExited(process, processId, win32Path, times);
        }

        if (win32Path is null)
        {
            // Report the error captured when the path query failed; later calls could
            // have overwritten the last error.
            return new ProcessImage(
                ProcessLookupStatus.Failed,
                LookupName(processId),
                null,
                "Could not read the executable path: " + new Win32Exception(queryError).Message);
        }

        // A running process with a known path. Its name is the file name without extension:
        // C:\Tools\app.exe gives "app".
        return new ProcessImage(
            ProcessLookupStatus.Resolved,
            Path.GetFileNameWithoutExtension(win32Path),
            win32Path,
            null);
    }

    /// <summary>
    /// Whether <paramref name="creationTime"/> lies after the port list was read
    /// (<paramref name="listReadBy"/>) and no later than <paramref name="now"/>, so that it
    /// names a process that cannot be the listener.
    /// </summary>
    internal static bool IsCreatedAfter(long creationTime, long listReadBy, long now) =>
        creationTime > listReadBy && creationTime <= now;

    /// <summary>
    /// Explains an exited process by relating its exit time to when the port list was read.
    /// </summary>
    /// <remarks>
    /// <paramref name="listReadNotBeforeTick"/> is the coarse system time and
    /// <paramref name="listReadNotBefore"/> the precise system time, both captured before
    /// the port list was read.
    /// </remarks>
    internal static string DescribeExit(
        long creationTime,
        long exitTime,
        long listReadNotBeforeTick,
        long listReadNotBefore,
        long now)
    {
        // An exit time before creation or in the future cannot be trusted, so the message
        // asserts no cause.
        if (exitTime < creationTime || exitTime > now)
        {
            return ExitedDetail;
        }

        // The process exited well before the port list was read, yet the port was still
        // listed, so another process holds the socket.
        if (exitTime < listReadNotBeforeTick - ListedAfterExitMargin)
        {
            // Example: with listReadNotBeforeTick at 50,000,000 and the margin at 10,000,000 (one
            // second), an exit at 39,000,000 lands here. An exit at 45,000,000 falls through.
            return ExitedBeforeListReadDetail;
        }

        // An exit within the margin cannot be placed relative to the read.
        if (exitTime < listReadNotBefore)
        {
            return ExitedDetail;
        }

        // The exit lies at or after the precise pre-read stamp, so the process was alive when the
        // read began. Example: listReadNotBefore 50,000,000 and exit 50,200,000.
        return ExitedAfterListReadStartedDetail;
    }

    /// <summary>
    /// Whether the system clock measured a shorter interval than the monotonic clock by
    /// more than <see cref="ClockSetBackTolerance"/>, which happens when the clock has been
    /// set backwards.
    /// </summary>
    internal static bool IsClockSetBack(long clockElapsed, long monotonicElapsed) =>
        clockElapsed < monotonicElapsed - ClockSetBackTolerance;

    /// <summary>
    /// The present precise system time, or <see langword="null"/> if the system clock has
    /// been set back since this resolver was created.
    /// </summary>
    private long? TrustedNow()
    {
        // Time elapsed since the constructor on the monotonic clock, in 100-nanosecond TimeSpan
        // ticks. It is compared with what the system clock measured over the same span.
        long monotonicElapsed = _monotonicClock.GetElapsedTime(_listReadNotBeforeTimestamp).Ticks;
        long now = PreciseNow();

        // Example: the system clock shows 20,000,000 ticks elapsed but the monotonic clock shows
        // 30,000,000. Since 20,000,000 is below 30,000,000 minus 500,000, the result is null and
        // callers skip every time comparison.
        return IsClockSetBack(now - _listReadNotBefore, monotonicElapsed) ? null : now;
    }

    /// <summary>
    /// Builds the result for a process that has exited, reporting whatever path and times the
    /// still-open handle yields.
    /// </summary>
    private ProcessImage DescribeExited(
        SafeProcessHandle process,
        int processId,
        string? win32Path,
        ProcessTimes? times)
    {
        string? executablePath = win32Path;
        string? namePath = win32Path;

        // When the Win32 path could not be read, fall back to the native device path and
        // translate it to a drive-letter path.
        if (executablePath is null)
        {
            // Flag 1 asks for the native device path. Its error is ignored, because the outcome
            // only affects which path and name are shown.
            string? devicePath = QueryImagePath(process, 1, out _);
            if (devicePath is not null)
            {
                // The display name comes from the raw device path, so it does not depend on the
                // drive-letter translation.
                namePath = devicePath;
                // The device map is built when an exited process first needs it and is reused for
                // later ones.
                executablePath = _devicePaths.Value.ToWin32Path(devicePath);
            }
        }

        // Without times, or with a set-back clock, no exit time can be placed, so the generic
        // exited text is used.
        string detail = times is { } t && TrustedNow() is { } bound
            ? DescribeExit(t.Created, t.Exited, _listReadNotBeforeTick, _listReadNotBefore, bound)
            : ExitedDetail;

        // With no path of either kind, the name falls back to the snapshot and may be null.
        return new ProcessImage(
            ProcessLookupStatus.NotFound,
            namePath is null ? LookupName(processId) : Path.GetFileNameWithoutExtension(namePath),
            executablePath,
            detail);
    }

    private static bool HasExited(SafeProcessHandle process)
    {
        // A failed query counts as not exited, so the process is then treated as still running.
        return Kernel32.GetExitCodeProcess(process, out uint exitCode) && exitCode != StillActive;
    }

    /// <remarks>
    /// <c>GetProcessTimes</c> requires only <c>PROCESS_QUERY_LIMITED_INFORMATION</c>, which
    /// <c>OpenProcess</c> already demanded, and succeeds on an exited process provided a
    /// handle is still open.
    /// </remarks>
    private static ProcessTimes? ReadTimes(SafeProcessHandle process)
    {
        bool queried = Kernel32.GetProcessTimes(
            process,
            out long creation,
            out long exit,
            out _,
            out _);
        // The times are FILETIME values in 100-nanosecond units, the same scale as the clock
        // stamps. A null result skips every time-based test in Resolve and DescribeExited.
        return queried ? new ProcessTimes(creation, exit) : null;
    }

    private static long PreciseNow()
    {
        // Same FILETIME scale as GetProcessTimes, so process times compare with it directly.
        Kernel32.GetSystemTimePreciseAsFileTime(out long now);
        return now;
    }

    private string? LookupName(int processId)
    {
        // An ID absent from the snapshot yields null.
        return _processNames.Value.TryGetValue(processId, out string? name) ? name : null;
    }

    /// <remarks>
    /// When <paramref name="flags"/> is zero the buffer receives the Win32 image path; when it
    /// is one it receives the native device path.
    /// </remarks>
    private static string? QueryImagePath(SafeProcessHandle process, uint flags, out int error)
    {
        // Grow from the short Windows paths typical for application executables and only
        // retry when the path exceeds that capacity, capped at the Windows long-path maximum.
        int capacity = InitialPathCapacity;
        // The loop runs at most twice: once at the initial capacity, then once at the maximum.
        while (true)
        {
            char[] buffer = new char[capacity];
            // length goes in as the buffer size in characters and comes back as the number of
            // characters written, without the terminating null.
            uint length = (uint)capacity;
            if (Kernel32.QueryFullProcessImageName(process, flags, buffer, ref length))
            {
                error = 0;
                return new string(buffer, 0, checked((int)length));
            }

            // Read the error straight away, before another call can overwrite it.
            error = Marshal.GetLastPInvokeError();
            // Any error other than a too-small buffer ends the lookup with null, as does a
            // too-small buffer already at the maximum. Either way the error is kept for the
            // caller.
            if (error != ErrorInsufficientBuffer || capacity >= MaxPathCapacity)
            {
                return null;
            }

            capacity = MaxPathCapacity;
        }
    }

    /// <summary>
    /// Snapshots the names of running processes by ID, used when a process cannot be opened.
    /// </summary>
    internal static Dictionary<int, string> LoadProcessNames()
    {
        var names = new Dictionary<int, string>();

        Process[] processes;
        try
        {
            // If enumeration itself fails, an empty map is returned, and every name lookup then
            // yields null instead of failing.
            processes = Process.GetProcesses();
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            return names;
        }

        foreach (Process process in processes)
        {
            // Each Process is disposed once its name has been read.
            using (process)
            {
                try
                {
                    // Indexer assignment means a duplicate ID keeps the last name seen instead of
                    // throwing.
                    names[process.Id] = process.ProcessName;
                }
                catch (InvalidOperationException)
                {
                    // The process exited between enumeration and this read.
                }
            }
        }

        return names;
    }

    /// <summary>
    /// Creation and exit times as FILETIME values from GetProcessTimes.
    /// </summary>
    private readonly record struct ProcessTimes(long Created, long Exited);
}
