/*
 * Diagnoses another process's memory. Peek hex-dumps bytes at one address. Run looks for int32
 * values that grow in step with wall time while the process plays. Both open the process through
 * Open, which finds it by pid or name and requests query and read rights. They close the handle in
 * finally and report a missing kernel32 entry point instead of throwing. Run walks every memory
 * region with VirtualQueryEx, reads committed, accessible ones in chunks, collects in-range values
 * with a timestamp, and then narrows them with Filter passes 1.2 s apart.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace FenreRen.NowPlaying {

    // 进程内存诊断：--scan-mem 找随播放递增的毫秒进度值候选，--peek 看某个地址的字节。
    // 和 MusicProgressReader 的内存锁定同一思路，只是一次性的。

    internal static class MemScan {
        const uint Access = 0x0410u;   // PROCESS_QUERY_INFORMATION | PROCESS_VM_READ
        /// <summary>
        /// Read as milliseconds, the range is 30 s to 30 min, so the track must have played at
        /// least 30 s to be found. Chunk is 4 MiB; Page is the block Filter rereads.
        /// </summary>
        const int MinVal = 30000, MaxVal = 1800000, Chunk = 4 << 20, Page = 4096;

        private static Process Find(string proc, long pid) {
            try {
                // A positive pid takes precedence over the name. With a name, the first process
                // returned is used. Any exception, such as a pid that is not running, gives null.
                if (pid > 0) return Process.GetProcessById((int)pid);
                return Process.GetProcessesByName(proc).FirstOrDefault();
            } catch { return null; }
        }

        /// <summary>Opens the process for reading; prints why not and returns zero on failure.</summary>
        private static IntPtr Open(string proc, long pid, out Process p) {
            p = Find(proc, pid);
            if (p == null) { Console.WriteLine("× 找不到进程 " + (pid > 0 ? "pid " + pid : proc)); return IntPtr.Zero; }
            IntPtr h = Native.OpenProcess(Access, false, p.Id);
            if (h == IntPtr.Zero) Console.WriteLine("× 打不开进程 " + p.ProcessName + " pid " + p.Id + "（错误 " + Marshal.GetLastWin32Error() + "）");
            return h;
        }

        internal static int Peek(string proc, long addr, int len) {
            try {
                // Peek always looks the process up by name.
                IntPtr h = Open(proc, 0, out Process p);
                if (h == IntPtr.Zero) return 1;
                try {
                    // A negative len becomes an empty buffer, so nothing is dumped.
                    var buf = new byte[Math.Max(0, len)];
                    if (!Native.ReadProcessMemory(h, (IntPtr)addr, buf, (IntPtr)buf.Length, out IntPtr got)) {
                        Console.WriteLine("× 读不到 0x" + addr.ToString("X") + "（错误 " + Marshal.GetLastWin32Error() + "）");
                        return 1;
                    }
                    // got can be less than requested, so only the bytes actually read are shown.
                    int n = (int)got.ToInt64();
                    Console.WriteLine(p.ProcessName + " pid " + p.Id + " @0x" + addr.ToString("X") + "，" + n + " 字节：");
                    // Rows of 16 bytes with a hex offset: 20 bytes print +0000 with 16 bytes and
                    // +0010 with 4.
                    for (int i = 0; i < n; i += 16) {
                        var row = buf.Skip(i).Take(Math.Min(16, n - i)).ToArray();
                        Console.WriteLine("  +" + i.ToString("X4") + "  " + BitConverter.ToString(row).Replace('-', ' '));
                    }
                    if (n >= 4) Console.WriteLine("  int32 = " + BitConverter.ToInt32(buf, 0));
                    return 0;
                } finally { Native.CloseHandle(h); }
            } catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException) {
                Console.WriteLine("× 本机没有 kernel32：" + e.Message);
                return 1;
            }
        }

        /// <summary>
        /// Collects every 4-byte aligned int32 in [MinVal, MaxVal] of the committed, readable
        /// regions, then twice keeps those that grew by the time passed (±400 ms). Exit 0 with
        /// candidates, 3 with none, 1 when the process cannot be read.
        /// </summary>
        internal static int Run(string proc, long pid) {
            try {
                IntPtr h = Open(proc, pid, out Process p);
                if (h == IntPtr.Zero) return 1;
                try {
                    Console.WriteLine("扫描 " + p.ProcessName + " pid " + p.Id + "（请让它正在播放）……");
                    var sw = Stopwatch.StartNew();
                    var cand = new List<(ulong Addr, int Val, long T)>();
                    var buf = new byte[Chunk];
                    for (ulong a = 0; ;) {
                        // The walk stops when VirtualQueryEx fails, reports a zero size, or
                        // returns a region that does not end past a; that last check guards
                        // against looping or wrapping.
                        if (Native.VirtualQueryEx(h, (IntPtr)(long)a, out Native.MBI64 m, (IntPtr)Marshal.SizeOf<Native.MBI64>()) == IntPtr.Zero
                            || m.RegionSize == 0 || m.BaseAddress + m.RegionSize <= a) break;
                        // MEM_COMMIT, and neither PAGE_GUARD nor PAGE_NOACCESS.
                        if (m.State == 0x1000u && (m.Protect & 0x101u) == 0)
                            for (ulong at = m.BaseAddress, end = m.BaseAddress + m.RegionSize; at < end; at += Chunk) {
                                // The last chunk of a region is shorter: a 10 MiB region reads as
                                // 4, 4 and 2 MiB.
                                int len = (int)Math.Min(Chunk, end - at);
                                // An unreadable chunk is skipped without comment.
                                if (!Native.ReadProcessMemory(h, (IntPtr)(long)at, buf, (IntPtr)len, out IntPtr got)) continue;
                                for (int i = 0; i + 4 <= (int)got.ToInt64(); i += 4) {
                                    int v = BitConverter.ToInt32(buf, i);
                                    // T is the stopwatch time of this read, which Filter compares
                                    // against the growth of the value.
                                    if (v >= MinVal && v <= MaxVal) cand.Add((at + (ulong)i, v, sw.ElapsedMilliseconds));
                                }
                            }
                        a = m.BaseAddress + m.RegionSize;
                    }
                    Console.WriteLine("第 1 轮：" + cand.Count + " 个候选，" + sw.ElapsedMilliseconds + "ms");
                    // Each pass first waits 1.2 s and stops early once nothing is left.
                    for (int pass = 2; pass <= 3 && cand.Count > 0; pass++) {
                        Thread.Sleep(1200);
                        cand = Filter(h, cand, sw);
                        Console.WriteLine("第 " + pass + " 轮：剩 " + cand.Count + " 个");
                    }
                    // Only the first 32 candidates print, in address order; 95000 shows as 01:35.
                    foreach (var c in cand.Take(32))
                        Console.WriteLine("  0x" + c.Addr.ToString("X") + "  " + c.Val + "  (" + TimeSpan.FromMilliseconds(c.Val).ToString("mm\\:ss") + ")");
                    if (cand.Count == 0) Console.WriteLine("==> 没有随时间递增的候选。");
                    return cand.Count > 0 ? 0 : 3;
                } finally { Native.CloseHandle(h); }
            } catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException) {
                Console.WriteLine("× 本机没有 kernel32：" + e.Message);
                return 1;
            }
        }

        /// <summary>Rereads the candidates a page at a time (they are in address order).</summary>
        private static List<(ulong Addr, int Val, long T)> Filter(IntPtr h, List<(ulong Addr, int Val, long T)> cand, Stopwatch sw) {
            var keep = new List<(ulong Addr, int Val, long T)>();
            var page = new byte[Page];
            // Consecutive candidates on the same page share one read. Because cand is in ascending
            // address order, each page is read at most once per pass.
            ulong loaded = ulong.MaxValue;
            bool ok = false;
            foreach (var c in cand) {
                ulong pg = c.Addr & ~(ulong)(Page - 1);
                if (pg != loaded) {
                    loaded = pg;
                    // A failed or short read drops every candidate on that page.
                    ok = Native.ReadProcessMemory(h, (IntPtr)(long)pg, page, (IntPtr)Page, out IntPtr got) && got.ToInt64() == Page;
                }
                int off = (int)(c.Addr - pg);
                if (!ok || off + 4 > Page) continue;
                long now = sw.ElapsedMilliseconds;
                int v = BitConverter.ToInt32(page, off);
                // Example: 60000 read at T=800, now 2100, so 1300 ms have passed. 61250 gives
                // 61250 - 60000 - 1300 = -50 and is kept; an unchanged value gives -1300 and is
                // dropped. The new value and time are stored so the next pass measures from here.
                if (Math.Abs(v - c.Val - (now - c.T)) <= 400) keep.Add((c.Addr, v, now));
            }
            return keep;
        }
    }
}
