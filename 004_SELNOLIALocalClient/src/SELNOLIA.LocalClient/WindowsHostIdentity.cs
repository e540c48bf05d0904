/*
 * Confirms that a named pipe is served by the process of a Windows service that is currently
 * running. RequireService opens the service control manager and then the service. It reads the
 * service's SERVICE_STATUS_PROCESS block, returns the process id, and closes both handles in the
 * reverse order they were opened. Require compares the pipe server's process id with that id,
 * looking the service up again on each call. Any mismatch or failure is thrown, never returned.
 */
using System.ComponentModel;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace SELNOLIA.LocalClient;

/// <summary>Confirms that the local host pipe is served by the running SELNOLIA.LocalHost Windows service.</summary>
[SupportedOSPlatform("windows")]
internal static class WindowsHostIdentity
{
    const string ServiceName = "SELNOLIA.LocalHost";

    /// <summary>Returns the process id of the running host service.</summary>
    public static uint RequireService()
    {
        // 0x0001 is SC_MANAGER_CONNECT, the minimum right needed to open a service by name.
        var manager = OpenSCManagerW(null, null, 0x0001);
        if (manager == IntPtr.Zero) throw new Win32Exception();
        try
        {
            // 0x0004 is SERVICE_QUERY_STATUS, which is enough for QueryServiceStatusEx.
            var service = OpenServiceW(manager, ServiceName, 0x0004);
            // A service that is missing and one this caller may not open both give a zero handle,
            // so both end here with the same message.
            if (service == IntPtr.Zero) throw new UnauthorizedAccessException("El servicio local de SELNOLIA no esta instalado.");
            try
            {
                // Level 0 asks for SERVICE_STATUS_PROCESS, which is nine DWORDs, so the buffer
                // size passed is 9 × 4 = 36 bytes.
                var status = new uint[9];
                if (!QueryServiceStatusEx(service, 0, status, status.Length * 4, out _)) throw new Win32Exception();
                // SERVICE_STATUS_PROCESS: [1] current state (4 = running), [7] process id.
                if (status[1] != 4 || status[7] == 0) throw new UnauthorizedAccessException("El servicio local de SELNOLIA no esta en ejecucion.");
                return status[7];
            }
            finally { CloseServiceHandle(service); }
        }
        finally { CloseServiceHandle(manager); }
    }

    public static void Require(NamedPipeClientStream pipe)
    {
        ArgumentNullException.ThrowIfNull(pipe);
        // The check short-circuits: if the pipe's server process id cannot be read, the service is
        // never queried.
        if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle, out var server) || server != RequireService())
            throw new UnauthorizedAccessException("El canal local no pertenece al servicio de SELNOLIA.");
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern IntPtr OpenSCManagerW(string? machine, string? database, uint access);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern IntPtr OpenServiceW(IntPtr manager, string name, uint access);
    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool QueryServiceStatusEx(IntPtr service, int level, [Out] uint[] buffer, int size, out int needed);
    [DllImport("advapi32.dll")]
    static extern bool CloseServiceHandle(IntPtr handle);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetNamedPipeServerProcessId(Microsoft.Win32.SafeHandles.SafePipeHandle pipe, out uint processId);
}
