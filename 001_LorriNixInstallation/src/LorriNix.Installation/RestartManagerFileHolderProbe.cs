/*
 * Asks the Windows Restart Manager which processes have the given files open. It starts one
 * session, registers the files as resources and fetches the process list, enlarging the buffer
 * when the API reports more data. The session is ended in a finally block. Running outside
 * Windows, a missing library or entry point, any non-success code, or a buffer that still does not
 * fit after four tries all return null, so callers can tell "unknown" apart from "no holders".
 * Each entry is turned into a ProductFileHolder that carries the live process name and image path
 * where they can be read.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace LorriNix.Installation;

public sealed class RestartManagerFileHolderProbe : IProductFileHolderProbe
{
    private const int ErrorSuccess = 0;
    private const int ErrorMoreData = 234;
    private const int CchRmSessionKey = 32;
    private const int CchRmMaxAppName = 255;
    private const int CchRmMaxSvcName = 63;

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmStartSession(out uint sessionHandle, int sessionFlags, char[] sessionKey);

    [DllImport("rstrtmgr.dll")]
    private static extern int RmEndSession(uint sessionHandle);

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmRegisterResources(
        uint sessionHandle,
        uint fileCount,
        string[] fileNames,
        uint applicationCount,
        RmUniqueProcess[]? applications,
        uint serviceCount,
        string[]? serviceNames);

    [DllImport("rstrtmgr.dll")]
    private static extern int RmGetList(
        uint sessionHandle,
        out uint processInfoNeeded,
        ref uint processInfoCount,
        [In, Out] RmProcessInfo[] processInfo,
        out uint rebootReasons);

    public IReadOnlyList<ProductFileHolder>? FindHolders(IReadOnlyList<string> files)
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        if (files.Count == 0)
        {
            return [];
        }

        // The session key buffer holds the key length plus a terminating character.
        var key = new char[CchRmSessionKey + 1];
        try
        {
            if (RmStartSession(out var session, 0, key) != ErrorSuccess)
            {
                return null;
            }

            try
            {
                var names = files.ToArray();
                if (RmRegisterResources(session, (uint)names.Length, names, 0, null, 0, null) != ErrorSuccess)
                {
                    return null;
                }

                uint needed = 0;
                var info = Array.Empty<RmProcessInfo>();
                // The first call passes an empty array with a count of 0 to learn the needed size.
                // Each retry allocates four spare slots, because new holders can appear between
                // calls.
                for (var attempt = 0; attempt < 4; attempt++)
                {
                    var result = RmGetList(session, out var infoNeeded, ref needed, info, out _);
                    if (result == ErrorSuccess)
                    {
                        // On success, needed holds the number of entries actually filled, so any
                        // spare slots are dropped.
                        return info.Take((int)needed).Select(Describe).ToArray();
                    }

                    if (result != ErrorMoreData)
                    {
                        return null;
                    }

                    info = new RmProcessInfo[infoNeeded + 4];
                    needed = (uint)info.Length;
                }

                return null;
            }
            finally
            {
                // The end-session result is ignored, so it cannot replace the value already being
                // returned.
                _ = RmEndSession(session);
            }
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException or Win32Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Prefers the running process's name; if the process has exited or cannot be opened, the
    /// Restart Manager's AppName is kept instead. The session ID is cast to int for the record.
    /// </summary>
    private static ProductFileHolder Describe(RmProcessInfo info)
    {
        var processId = info.Process.ProcessId;
        var name = info.AppName;
        try
        {
            using var process = Process.GetProcessById(processId);
            name = process.ProcessName;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or Win32Exception)
        {
        }

        return new ProductFileHolder(
            processId,
            name,
            info.AppName,
            WindowsProductProcessControl.ImagePath(processId),
            (int)info.SessionId);
    }

    /// <summary>
    /// Field order and fixed string sizes mirror the native RM_UNIQUE_PROCESS and RM_PROCESS_INFO
    /// layouts; changing them breaks how RmGetList's output is marshalled.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct RmUniqueProcess
    {
        public int ProcessId;
        public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct RmProcessInfo
    {
        public RmUniqueProcess Process;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CchRmMaxAppName + 1)]
        public string AppName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CchRmMaxSvcName + 1)]
        public string ServiceShortName;

        public int ApplicationType;
        public uint AppStatus;
        public uint SessionId;

        [MarshalAs(UnmanagedType.Bool)]
        public bool Restartable;
    }
}
