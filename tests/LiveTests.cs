/*
 * Drives the control protocol end to end. A class fixture copies the launcher files into the
 * folder StartStudio checks, starts the process once for the whole test class, and kills it when
 * the class is done. Every test sends its requests through StudioControl.Execute to that single
 * process, so all of them read and change the same saved state at StudioConfig.ConfigPath, and a
 * change made by one test is visible to the next. ChangeOverlay scans first to get the overlay's
 * current URL hash and sends it back with the request; that hash must match the saved link for the
 * change to be accepted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using VeltaNo.StudioTool;
using Xunit;

namespace VeltaNo.StudioTool.Tests {
    /// <summary>
    /// Installs the Studio stand-in where StudioControl.StartStudio looks, starts it on a config
    /// folder of its own and ends its process afterwards.
    /// </summary>
    public sealed class StudioStandIn : Scratch, IDisposable {
        public readonly int Port;
        public StudioStandIn() {
            // StartStudio refuses to launch unless the executable exists under the per-user
            // Programs folder, so the files are copied there, overwriting any left from an earlier
            // run.
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "TikTok LIVE Studio"); Directory.CreateDirectory(dir);
            foreach (var file in new[] { "TikTok LIVE Studio.exe", "StudioStub.exe", "VeltaNo-Studio-1080.exe", "services.json" }) File.Copy(Path.Combine(Here, file), Path.Combine(dir, file), true);
            Port = StudioControl.StartStudio();
            // Polls the control port up to 120 times at 250 ms, about 30 seconds in all. If the
            // port never opens, the constructor still returns and later connections are left to
            // fail.
            for (int i = 0; i < 120 && !StudioControl.PortReady(Port); i++) Thread.Sleep(250);
        }
        /// <summary>
        /// Ends every process with that name, not only the one started here, and waits for each one
        /// to exit.
        /// </summary>
        public void Dispose() { foreach (var p in Process.GetProcessesByName("TikTok LIVE Studio")) using (p) { p.Kill(); p.WaitForExit(); } }
    }

    /// <summary>
    /// The live jobs through StudioControl, as MainForm builds its requests and reads the replies.
    /// </summary>
    public class LiveTests : Scratch, IClassFixture<StudioStandIn> {
        readonly int port;
        public LiveTests(StudioStandIn studio) { port = studio.Port; }
        Dictionary<string, object> Send(string op, Action<Dictionary<string, object>> fill = null) {
            var request = new Dictionary<string, object> { { "op", op }, { "jobId", Guid.NewGuid().ToString("N") } }; if (fill != null) fill(request);
            return StudioControl.Execute(port, request);
        }
        /// <summary>
        /// The reply dictionary is serialized back to JSON and read as a typed snapshot.
        /// </summary>
        LiveSnapshot Scan() { return StudioConfig.Serializer().Deserialize<LiveSnapshot>(StudioConfig.Json(Send("scan"))); }
        List<SourceRef> ChangeOverlay(string op, string urlHash = null) {
            var row = Scan().Rows.Single(r => r.EntryId == "overlay-1");
            // fit is sent with every operation, but the receiving side reads it only for
            // resolution.
            var reply = Send(op, r => { r["sceneId"] = "scene-doc"; r["sources"] = new[] { new { row.EntryId, UrlHash = urlHash ?? row.UrlHash } }; r["fit"] = true; });
            Assert.StartsWith("Studio đã", StudioConfig.Str(StudioConfig.Get(reply, "message")));
            return Refs(reply);
        }
        static List<SourceRef> Refs(Dictionary<string, object> reply) { return StudioConfig.Serializer().Deserialize<List<SourceRef>>(StudioConfig.Json(StudioConfig.Get(reply, "refs"))); }
        static Dictionary<string, object> Overlay() { return Entry(StudioConfig.ConfigPath, "scene-doc", "overlay-1"); }

        [Fact]
        public void StartStudioOpensItsControlPort() {
            Assert.True(StudioControl.PortReady(port)); Assert.False(StudioControl.PortReady(0));
            Assert.True(StudioConfig.StudioRunning());
        }

        [Fact]
        public void ScanListsTheStartingStateWithUrlHashes() {
            var snapshot = Scan();
            Assert.Equal("scene-doc", snapshot.CurrentScene);
            Assert.Equal(new[] { "Dọc chính", "Ngang phụ" }, snapshot.Scenes.Select(s => s.Name));
            var overlay = snapshot.Rows.Single(r => r.EntryId == "overlay-1");
            Assert.True(overlay.Supported); Assert.Equal(StudioConfig.Hash(StudioConfig.Str(At(Overlay(), "payload.url"))), overlay.UrlHash);
            Assert.False(snapshot.Rows.Single(r => r.EntryId == "web-1").Supported);
        }

        [Fact]
        public void AddPutsTheLinkIntoTheCurrentScene() {
            var reply = Send("add", r => { r["sceneId"] = "scene-doc"; r["name"] = "Trực tiếp " + Guid.NewGuid().ToString("N"); r["url"] = "https://veltano.online/overlay/live"; r["visible"] = true; r["audio"] = false; });
            var added = Refs(reply).Single();
            Assert.Equal("https://veltano.online/overlay/live?dhz_studio_source=" + added.Marker, StudioConfig.Str(At(Entry(StudioConfig.ConfigPath, "scene-doc", added.EntryId), "payload.url")));
            // The added source must also show up in a fresh scan with the same marker that the
            // reply reported.
            Assert.Contains(Scan().Rows, r => r.EntryId == added.EntryId && r.Marker == added.Marker);
        }

        [Fact]
        public void ResolutionWithFitSavesAPortraitSource() {
            var refs = ChangeOverlay("resolution");
            Assert.Equal(StudioConfig.Marker(StudioConfig.Str(At(Overlay(), "payload.url"))), refs.Single().Marker);
            Assert.Equal(1920, Num(Overlay(), "payload.cy")); Assert.Equal(720 / 1080.0, Num(Overlay(), "transform.scaleX"), 6);
        }

        [Fact]
        public void FullscreenStretchesTheSourceOverTheScene() {
            ChangeOverlay("fullscreen");
            Assert.Equal(1280 / 1920.0, Num(Overlay(), "transform.scaleY"), 6); Assert.Equal(0, Num(Overlay(), "clip.y"));
        }

        [Fact]
        public void HideThenShow() {
            // Hiding is expected to leave no watched refs in the reply, while the saved entry's
            // visible flag turns false.
            Assert.Empty(ChangeOverlay("hide")); Assert.Equal(false, At(Overlay(), "visible"));
            ChangeOverlay("show"); Assert.Equal(true, At(Overlay(), "visible"));
        }

        [Fact]
        public void StaleUrlHashIsRefusedAndTheFileKept() {
            var before = File.ReadAllText(StudioConfig.ConfigPath);
            // The hash check fails before anything is written. The error reply then becomes an
            // InvalidOperationException in Execute, and the file stays byte for byte as it was.
            Assert.Throws<InvalidOperationException>(() => ChangeOverlay("resolution", "stale"));
            Assert.Equal(before, File.ReadAllText(StudioConfig.ConfigPath));
        }

        /// <summary>
        /// Builds a watch state that saw the same window signature become ready and made one
        /// attempt at each given time.
        /// </summary>
        static WatchState Tried(string signature, params DateTime[] times) { var state = new WatchState(); foreach (var t in times) { state.Ready(signature, t); state.Attempt(t); } return state; }

        [Fact]
        public void WindowsAreCheckedResizedAtTheirDpiAndWatched() {
            var refs = ChangeOverlay("resolution"); var marker = refs.Single().Marker; var settings = new ToolSettings { Sources = refs };
            var window = StudioWindows.Find().Single(w => w.Marker == marker);
            // The stand-in's window is 1080×1920 pixels; at 144 DPI the tool wants 1620×2880.
            Assert.False(StudioWindows.Correct(window, false));
            Func<Dictionary<string, WatchState>, DateTime, string> cycle = (watched, now) => StudioWindows.Cycle(settings, watched, StudioConfig.Parse(File.ReadAllText(StudioConfig.ConfigPath)), StudioWindows.Find(), now);
            // A window's signature joins its process id, its process start ticks and its handle.
            var signature = window.ProcessId + "/" + window.StartedTicks + "/" + window.Handle; var t0 = DateTime.UtcNow;
            var spent = new Dictionary<string, WatchState> { { marker, Tried(signature, t0, t0.AddSeconds(10), t0.AddSeconds(20)) } };
            // Three attempts already spent, at 0, 10 and 20 seconds, keep the window waiting even
            // a minute later.
            Assert.StartsWith("0 nguồn đang 1080×1920; 1 nguồn chờ", cycle(spent, t0.AddMinutes(1)));
            var states = new Dictionary<string, WatchState> { { marker, Tried(signature, t0) } };
            // After one attempt at t0, the cycle still waits at 9 seconds and resizes the window
            // at 10 seconds, after which Correct reports the window as right.
            Assert.StartsWith("0 nguồn đang 1080×1920; 1 nguồn chờ", cycle(states, t0.AddSeconds(9)));
            Assert.Equal("1 nguồn đang 1080×1920; 0 nguồn chờ scene/tải link.", cycle(states, t0.AddSeconds(10)));
            Assert.True(StudioWindows.Correct(window, false));
            ChangeOverlay("show");
            // Show rewrites the saved state, and the running process then destroys and recreates
            // its windows. The old handle no longer exists, so Correct throws.
            Assert.Equal("Nguồn đã tạo lại, chờ lượt kiểm tra tiếp.", Assert.Throws<InvalidOperationException>(() => StudioWindows.Correct(window, false)).Message);
            Assert.True(StudioControl.PortReady(port));
            // The remade window has a new signature, so its attempts start over.
            Assert.StartsWith("1 nguồn đang 1080×1920", cycle(spent, t0.AddMinutes(1)));
        }
    }
}
