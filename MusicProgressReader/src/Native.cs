/*
 * Win32 calls for reading another process's memory. A handle from OpenProcess is used to walk the
 * address space region by region with VirtualQueryEx, copy bytes with ReadProcessMemory, and is
 * finally released with CloseHandle. SetLastError lets callers fetch failure codes with
 * Marshal.GetLastWin32Error.
 */
using System;
using System.Runtime.InteropServices;

/// <summary>
/// kernel32 的进程内存读取：打开进程、按区域枚举（VirtualQueryEx）、读内存。
/// FenreRen.NowPlaying 的 MemScan 也按路径引用这个文件。
/// </summary>
internal static class Native
{
    /// <summary>MEMORY_BASIC_INFORMATION64, 48 bytes.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct MBI64
    {
        public ulong BaseAddress;
        public ulong AllocationBase;
        public uint AllocationProtect;
        /// <summary>
        /// Keeps RegionSize 8-byte aligned and the struct at 48 bytes, the dwLength to pass;
        /// VirtualQueryEx returns the bytes written, 0 on failure.
        /// </summary>
        public uint Alignment1;
        public ulong RegionSize;
        public uint State;
        public uint Protect;
        public uint Type;
        public uint Alignment2;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern IntPtr OpenProcess(uint dwDesiredAccess, bool bInheritHandle, int dwProcessId);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool CloseHandle(IntPtr hObject);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool ReadProcessMemory(IntPtr hProcess, IntPtr lpBaseAddress, byte[] lpBuffer,
        IntPtr nSize, out IntPtr lpNumberOfBytesRead);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern IntPtr VirtualQueryEx(IntPtr hProcess, IntPtr lpAddress, out MBI64 lpBuffer, IntPtr dwLength);
}
