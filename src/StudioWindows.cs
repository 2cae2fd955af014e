/*
 * Keeps hidden browser-source windows of running TikTok LIVE Studio processes at a client size of
 * 1080×1920 logical pixels. Tick runs one pass: it reads the Studio config, collects windows
 * through Find, and hands both to Cycle. Cycle checks each configured source against its config
 * entry and finds the one window carrying that source's marker. It then asks Correct to measure
 * the window, or to resize it when WatchState allows another attempt. States are keyed by marker
 * and persist between passes in the caller's dictionary.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace VeltaNo.StudioTool {
public static class StudioWindows {
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumProc c, IntPtr l);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr h);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr h, out uint id);
    [DllImport("user32.dll", CharSet=CharSet.Unicode)] private static extern int GetWindowText(IntPtr h, System.Text.StringBuilder s, int n);
    [DllImport("user32.dll", CharSet=CharSet.Unicode)] private static extern int GetClassName(IntPtr h, System.Text.StringBuilder s, int n);
    [DllImport("user32.dll", SetLastError=true)] private static extern bool GetClientRect(IntPtr h, out Rect r);
    [DllImport("user32.dll", SetLastError=true)] private static extern bool GetWindowRect(IntPtr h, out Rect r);
    [DllImport("user32.dll")] private static extern uint GetDpiForWindow(IntPtr h);
    [DllImport("user32.dll", SetLastError=true)] private static extern IntPtr SetThreadDpiAwarenessContext(IntPtr context);
    [DllImport("user32.dll", SetLastError=true)] private static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int w, int height, uint flags);
    /// <summary>
    /// Returns the 16-hex-digit marker at the end of a window title such as "...
    /// [DHZ:0123456789abcdef]", or "" when there is none. It only reads the marker from hidden
    /// windows whose class is "Chrome_WidgetWin_1".
    /// </summary>
    private static string WindowMarker(IntPtr h) {
        var title = new System.Text.StringBuilder(1024); var cls = new System.Text.StringBuilder(128);
        GetWindowText(h, title, title.Capacity); GetClassName(h, cls, cls.Capacity);
        if (IsWindowVisible(h) || cls.ToString() != "Chrome_WidgetWin_1") return "";
        Match found = Regex.Match(title.ToString(), " \\[DHZ:([a-f0-9]{16})\\]$");
        return found.Success ? found.Groups[1].Value : "";
    }
    [StructLayout(LayoutKind.Sequential)] private struct Rect { public int Left, Top, Right, Bottom; }
    private delegate bool EnumProc(IntPtr h, IntPtr l);
    /// <summary>
    /// Start times are stored in UTC ticks so that Correct can later tell a reused process id from
    /// the original process. A process whose start time cannot be read is left out, and its windows
    /// are never matched.
    /// </summary>
    public static List<WindowInfo> Find() {
        var result = new List<WindowInfo>(); var owners = new Dictionary<int, long>();
        foreach (Process p in Process.GetProcessesByName("TikTok LIVE Studio")) using (p) {
            try { owners[p.Id] = p.StartTime.ToUniversalTime().Ticks; } catch {}
        }
        if (owners.Count == 0) return result;
        EnumWindows((h, l) => {
            uint pid; GetWindowThreadProcessId(h, out pid); string mark = owners.ContainsKey((int)pid) ? WindowMarker(h) : "";
            if (mark.Length > 0) result.Add(new WindowInfo { Handle=h, ProcessId=(int)pid, StartedTicks=owners[(int)pid], Marker=mark });
            return true;
        }, IntPtr.Zero);
        return result;
    }
    /// <summary>
    /// Returns true when the client area is already within 1 pixel of the target. With resize
    /// false, a wrong size returns false; with resize true, it resizes and confirms. Throws
    /// InvalidOperationException when the handle, marker, process name or start time no longer
    /// match, or when measuring or resizing fails.
    /// </summary>
    public static bool Correct(WindowInfo window, bool resize) {
        uint pid; GetWindowThreadProcessId(window.Handle, out pid);
        if (pid != window.ProcessId || WindowMarker(window.Handle) != window.Marker) throw new InvalidOperationException("Nguồn đã tạo lại, chờ lượt kiểm tra tiếp.");
        using (Process p = Process.GetProcessById(window.ProcessId)) if (p.ProcessName != "TikTok LIVE Studio" || p.StartTime.ToUniversalTime().Ticks != window.StartedTicks) throw new InvalidOperationException("Tiến trình đã đổi.");
        // -4 is the per-monitor-aware-v2 context, so the rectangles and DPI are read in physical
        // pixels. The previous context is restored in the finally block.
        IntPtr context = SetThreadDpiAwarenessContext(new IntPtr(-4)); if (context == IntPtr.Zero) throw new InvalidOperationException("Windows không hỗ trợ phép đo DPI cần thiết.");
        try {
            Rect client, frame; if (!GetClientRect(window.Handle, out client) || !GetWindowRect(window.Handle, out frame)) throw new InvalidOperationException("Chưa đọc được cửa sổ nguồn.");
            uint dpi = GetDpiForWindow(window.Handle); if (dpi < 48 || dpi > 768) throw new InvalidOperationException("DPI không hợp lệ.");
            // The target scales with DPI. For example, 144 DPI gives 1080·1.5 = 1620 by 1920·1.5 =
            // 2880.
            int wantW = (int)Math.Round(1080 * dpi / 96.0), wantH = (int)Math.Round(1920 * dpi / 96.0);
            if (Math.Abs((client.Right-client.Left)-wantW) <= 1 && Math.Abs((client.Bottom-client.Top)-wantH) <= 1) return true;
            if (!resize) return false;
            // SetWindowPos sizes the outer frame, so the current border thickness is added to the
            // wanted client size.
            int borderW = (frame.Right-frame.Left)-(client.Right-client.Left), borderH = (frame.Bottom-frame.Top)-(client.Bottom-client.Top);
            // 0x0016 keeps the position and z-order and does not activate the window. Error 5 is
            // access denied.
            if (!SetWindowPos(window.Handle, IntPtr.Zero, 0, 0, wantW+borderW, wantH+borderH, 0x0016)) { int last = Marshal.GetLastWin32Error(); throw new InvalidOperationException(last==5 ? "Windows từ chối quyền: mở tool bằng quyền quản trị nếu Studio cũng chạy quản trị." : "Windows chưa cho đổi kích thước nguồn (mã " + last + ")."); }
            // If the window did not take the new size, the old frame size is requested back before
            // throwing.
            if (!GetClientRect(window.Handle, out client) || Math.Abs((client.Right-client.Left)-wantW) > 1 || Math.Abs((client.Bottom-client.Top)-wantH) > 1) { SetWindowPos(window.Handle, IntPtr.Zero, 0, 0, frame.Right-frame.Left, frame.Bottom-frame.Top, 0x0016); throw new InvalidOperationException("Nguồn chưa nhận kích thước; đã yêu cầu trả về kích thước cũ."); }
            return true;
        } finally { SetThreadDpiAwarenessContext(context); }
    }
    public static string Tick(ToolSettings settings, Dictionary<string, WatchState> states) {
        if (!settings.Watch || settings.Sources.Count == 0) return "Chưa bật theo dõi hoặc chưa áp dụng nguồn nào.";
        if (!StudioConfig.StudioRunning()) { states.Clear(); return "Đang chờ mở TikTok LIVE Studio."; }
        Dictionary<string, object> config = StudioConfig.Parse(System.IO.File.ReadAllText(StudioConfig.ConfigPath));
        return Cycle(settings, states, config, Find(), DateTime.UtcNow);
    }
    /// <summary>
    /// Sources whose config entry is not a browser source with the expected URL hash and marker,
    /// custom resolution and 1080×1920 are counted as pending. The same happens when the number of
    /// windows carrying their marker is not exactly one. Their retry state is dropped. Only the
    /// first problem message is included in the summary.
    /// </summary>
    public static string Cycle(ToolSettings settings, Dictionary<string, WatchState> states, Dictionary<string, object> config, List<WindowInfo> windows, DateTime now) {
        int fixedCount=0, pending=0; List<string> problems = new List<string>();
        foreach (SourceRef source in settings.Sources) {
            Dictionary<string, object> entry = StudioConfig.Source(config, source.SceneId, source.EntryId);
            object payload = StudioConfig.Get(entry, "payload");
            if (StudioConfig.Str(StudioConfig.Get(entry, "type")) != "browser" || StudioConfig.Hash(StudioConfig.Str(StudioConfig.Get(payload, "url"))) != source.UrlHash || StudioConfig.Marker(StudioConfig.Str(StudioConfig.Get(payload, "url"))) != source.Marker || !true.Equals(StudioConfig.Get(payload, "enableCustomResolution")) || StudioConfig.Num(StudioConfig.Get(payload, "cx"),0) != 1080 || StudioConfig.Num(StudioConfig.Get(payload, "cy"),0) != 1920) { states.Remove(source.Marker); pending++; continue; }
            List<WindowInfo> matches = windows.Where(w => w.Marker == source.Marker).ToList();
            if (matches.Count != 1) { states.Remove(source.Marker); pending++; continue; }
            WindowInfo window = matches[0]; WatchState state; if (!states.TryGetValue(source.Marker, out state)) { state = new WatchState(); states[source.Marker] = state; }
            try {
                if (Correct(window, false)) { state.Reset(); fixedCount++; continue; }
                // The signature ties retries to one process instance and handle, so a recreated
                // window starts with a fresh allowance.
                string signature = window.ProcessId + "/" + window.StartedTicks + "/" + window.Handle;
                if (!state.Ready(signature, now)) { pending++; continue; }
                // The attempt is recorded before resizing, so a failing resize still uses up one
                // of the allowed tries.
                state.Attempt(now); Correct(window, true); fixedCount++;
            } catch (InvalidOperationException e) { problems.Add(e.Message); }
            catch { problems.Add("Nguồn chưa sẵn sàng; chờ kiểm tra lại."); }
        }
        return fixedCount + " nguồn đang 1080×1920; " + pending + " nguồn chờ scene/tải link." + (problems.Count>0 ? " " + problems[0] : "");
    }
}
/// <summary>
/// Identity captured by Find. Correct rechecks every field before touching the window.
/// </summary>
public class WindowInfo { public IntPtr Handle; public int ProcessId; public long StartedTicks; public string Marker; }
/// <summary>
/// Retry limit for one window signature: at most 3 resize attempts, at least 10 seconds apart. A new
/// signature starts over.
/// </summary>
public class WatchState {
    private string signature; private int attempts; private DateTime last;
    public void Reset() { signature = null; attempts = 0; }
    public bool Ready(string signature, DateTime now) {
        // After Reset the stored signature is null, so the next call with any signature starts at
        // zero attempts.
        if (signature != this.signature) { this.signature = signature; attempts = 0; }
        // For example, attempts at 0 s, 10 s and 20 s use the whole allowance. After that, Ready
        // stays false until the signature changes or Reset is called.
        return attempts < 3 && (attempts == 0 || now - last >= TimeSpan.FromSeconds(10));
    }
    public void Attempt(DateTime now) { attempts++; last = now; }
}
}
