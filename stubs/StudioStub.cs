// Stand-in for TikTok LIVE Studio, a host program these machines lack (see README). The native
// "TikTok LIVE Studio.exe" (studio-host.c) runs this beside it. It keeps Studio's state in
// services.json through StudioConfig, answers the tool's control channel on 127.0.0.1 and keeps one
// hidden X11 window per browser source of the current scene, as Studio's Chromium does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace VeltaNo.StudioTool.Stubs {
    public static class StudioStub {
        static readonly Dictionary<string, string> Messages = new Dictionary<string, string> { { "add", "Studio đã thêm nguồn mới." }, { "resolution", "Studio đã đổi nguồn sang 1080×1920." }, { "fullscreen", "Studio đã đặt nguồn toàn khung scene." }, { "hide", "Studio đã ẩn nguồn." }, { "show", "Studio đã hiện nguồn." } };
        public static void Main(string[] args) {
            int port = int.Parse(args.Single(a => a.StartsWith("--control-port=")).Substring("--control-port=".Length));
            // Like Studio on its first run, the starting state is written where none is saved yet.
            if (!File.Exists(StudioConfig.ConfigPath)) { Directory.CreateDirectory(Path.GetDirectoryName(StudioConfig.ConfigPath)); File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "services.json"), StudioConfig.ConfigPath); }
            var listener = new TcpListener(IPAddress.Loopback, port); listener.Start();
            var windows = new SourceWindows(); windows.Show(StudioConfig.Parse(File.ReadAllText(StudioConfig.ConfigPath)));
            var utf8 = new UTF8Encoding(false);
            while (true) using (var client = listener.AcceptTcpClient()) {
                var stream = client.GetStream(); var line = new StreamReader(stream, utf8).ReadLine();
                if (line == null) continue;
                Dictionary<string, object> reply;
                try { reply = Answer(StudioConfig.Obj(StudioConfig.Serializer().DeserializeObject(line))); }
                catch (Exception ex) { reply = new Dictionary<string, object> { { "error", ex.Message } }; }
                if (reply.ContainsKey("refs")) windows.Show(StudioConfig.Parse(File.ReadAllText(StudioConfig.ConfigPath)));
                var bytes = utf8.GetBytes(StudioConfig.Json(reply) + "\n"); stream.Write(bytes, 0, bytes.Length);
            }
        }
        static string Text(Dictionary<string, object> request, string key) { return StudioConfig.Str(StudioConfig.Get(request, key)); }
        static string UrlHash(object entry) { return StudioConfig.Hash(StudioConfig.Str(StudioConfig.Get(StudioConfig.Get(entry, "payload"), "url"))); }
        static Dictionary<string, object> Answer(Dictionary<string, object> request) {
            string path = StudioConfig.ConfigPath, text = File.ReadAllText(path), op = Text(request, "op"), sceneId = Text(request, "sceneId");
            var root = StudioConfig.Parse(text);
            if (op == "scan") {
                var rows = StudioConfig.Scan(root);
                foreach (var row in rows) row.UrlHash = UrlHash(StudioConfig.Source(root, row.SceneId, row.EntryId));
                return new Dictionary<string, object> { { "Rows", rows }, { "Scenes", StudioConfig.Scenes(root) }, { "CurrentScene", CurrentScene(root) } };
            }
            if (!Messages.ContainsKey(op)) throw new InvalidOperationException("Studio không hỗ trợ lệnh: " + op);
            PreparedChange plan;
            if (op == "add") plan = StudioConfig.PrepareAdd(text, sceneId, Text(request, "name"), Text(request, "url"), true.Equals(StudioConfig.Get(request, "visible")), true.Equals(StudioConfig.Get(request, "audio")), null, path);
            else {
                var keys = new List<string>();
                foreach (var source in (StudioConfig.Get(request, "sources") as IEnumerable ?? new object[0])) {
                    var row = new SourceRow { SceneId = sceneId, EntryId = StudioConfig.Str(StudioConfig.Get(source, "EntryId")) }; var entry = StudioConfig.Source(root, sceneId, row.EntryId);
                    if (entry == null || UrlHash(entry) != StudioConfig.Str(StudioConfig.Get(source, "UrlHash"))) throw new InvalidOperationException("Nguồn đã đổi hoặc không còn trong scene. Tải lại danh sách.");
                    keys.Add(row.Key);
                }
                plan = op == "resolution" ? StudioConfig.Prepare(text, keys, true.Equals(StudioConfig.Get(request, "fit")), null, path)
                    : op == "fullscreen" ? StudioConfig.PrepareFullscreen(text, keys, null, path)
                    : StudioConfig.PrepareVisibility(text, keys, op == "show", null, path);
            }
            // Studio saves as it goes.
            StudioConfig.AtomicWrite(path, plan.Json);
            return new Dictionary<string, object> { { "refs", plan.Settings.Sources }, { "message", Messages[op] } };
        }
        internal static string CurrentScene(Dictionary<string, object> root) {
            var scenes = StudioConfig.Get(StudioConfig.Get(StudioConfig.Get(root, "SourceService"), "state"), "scenes") as IEnumerable;
            return scenes == null ? "" : scenes.Cast<object>().Select(s => StudioConfig.Str(StudioConfig.Get(s, "id"))).FirstOrDefault() ?? "";
        }
    }

    /// <summary>
    /// The hidden Chromium windows of the current scene's browser sources, made anew from the saved
    /// state.
    /// </summary>
    class SourceWindows {
        [DllImport("libX11")] static extern IntPtr XOpenDisplay(IntPtr name);
        [DllImport("libX11")] static extern IntPtr XDefaultRootWindow(IntPtr display);
        [DllImport("libX11")] static extern IntPtr XCreateSimpleWindow(IntPtr display, IntPtr parent, int x, int y, uint width, uint height, uint border, ulong borderPixel, ulong background);
        [DllImport("libX11")] static extern int XDestroyWindow(IntPtr display, IntPtr window);
        [DllImport("libX11")] static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);
        [DllImport("libX11")] static extern int XChangeProperty(IntPtr display, IntPtr window, IntPtr property, IntPtr type, int format, int mode, byte[] data, int count);
        [DllImport("libX11")] static extern int XFlush(IntPtr display);
        readonly IntPtr display = XOpenDisplay(IntPtr.Zero);
        readonly List<IntPtr> windows = new List<IntPtr>();
        void Property(IntPtr window, string name, string type, int format, byte[] data) { XChangeProperty(display, window, XInternAtom(display, name, false), XInternAtom(display, type, false), format, 0, data, data.Length / (format == 32 ? IntPtr.Size : 1)); }
        public void Show(Dictionary<string, object> root) {
            if (display == IntPtr.Zero) return;
            foreach (var window in windows) XDestroyWindow(display, window);
            windows.Clear();
            string current = StudioStub.CurrentScene(root);
            foreach (var row in StudioConfig.Scan(root).Where(r => r.SceneId == current)) {
                var window = XCreateSimpleWindow(display, XDefaultRootWindow(display), 0, 0, (uint)row.Width, (uint)row.Height, 0, 0, 0);
                Property(window, "WM_CLASS", "STRING", 8, Encoding.ASCII.GetBytes("chrome\0Chrome_WidgetWin_1\0"));
                Property(window, "_NET_WM_NAME", "UTF8_STRING", 8, Encoding.UTF8.GetBytes(row.Name + (row.Marker.Length > 0 ? " [DHZ:" + row.Marker + "]" : "")));
                // Format 32 properties are passed as C longs.
                Property(window, "_NET_WM_PID", "CARDINAL", 32, BitConverter.GetBytes((long)System.Diagnostics.Process.GetCurrentProcess().Id));
                windows.Add(window);
            }
            XFlush(display);
        }
    }
}
