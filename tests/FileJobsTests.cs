/*
 * Runs each file-mode job against a fresh copy of the starting state and checks both the change
 * and its undo. Change prepares a plan from the file's current text, saves the plan's backup under
 * the data folder before committing, and hands Commit the text it started from. Undo restores from
 * that backup against whatever the file now holds. Each undo test ends by comparing the parsed and
 * re-serialized file with its form before the change, so a full round trip must leave no
 * difference in content.
 */
using System;
using System.IO;
using System.Linq;
using VeltaNo.StudioTool;
using Xunit;

namespace VeltaNo.StudioTool.Tests {
    /// <summary>
    /// The file-mode jobs as MainForm runs them: a plan, its encrypted backup, the commit, and the
    /// undo from that backup.
    /// </summary>
    public class FileJobsTests : Scratch {
        const string Overlay = "scene-doc/overlay-1";
        static string Change(string path, Func<string, PreparedChange> prepare) {
            var before = File.ReadAllText(path); var plan = prepare(before);
            var backup = StudioConfig.SaveBackup(plan.Backup, Path.Combine(StudioConfig.DataRoot, "backups"));
            StudioConfig.Commit(path, before, plan.Json); return backup;
        }
        /// <summary>
        /// Restore is given the file's current text, not the text the change produced, and its
        /// result is committed against that same current text.
        /// </summary>
        static void Undo(string path, string backup) { var text = File.ReadAllText(path); StudioConfig.Commit(path, text, StudioConfig.Restore(text, StudioConfig.ReadBackup(backup), path)); }
        /// <summary>
        /// Parsing and re-serializing drops layout differences, so the comparisons below see
        /// content only.
        /// </summary>
        static string Canonical(string path) { return StudioConfig.Json(StudioConfig.Parse(File.ReadAllText(path))); }

        [Fact]
        public void ReloadListsBrowserSourcesAndScenes() {
            var root = StudioConfig.Parse(File.ReadAllText(Config()));
            var rows = StudioConfig.Scan(root);
            // Scan gives one row per browser source, keyed as scene id, slash, entry id, in this
            // order; later tests rely on the overlay being row 0.
            Assert.Equal(new[] { Overlay, "scene-ngang/web-1" }, rows.Select(r => r.Key));
            Assert.True(rows[0].Supported); Assert.Equal("VeltaNo · thêm HTTPS", rows[0].LinkStatus); Assert.Equal("https://veltano.online/overlay/chat · chat", rows[0].DisplayUrl);
            Assert.False(rows[1].Supported); Assert.Equal("Giữ nguyên", rows[1].LinkStatus);
            var scenes = StudioConfig.Scenes(root);
            Assert.Equal(new[] { "Dọc chính 720×1280 vertical", "Ngang phụ 1920×1080 horizontal" }, scenes.Select(s => s + " " + s.Width + "×" + s.Height + " " + s.Orientation));
        }

        [Theory, InlineData(true), InlineData(false)]
        public void ApplyMakesPortraitSourceAndUndoRestoresIt(bool fit) {
            var path = Config(); var original = Canonical(path);
            var backup = Change(path, t => StudioConfig.Prepare(t, new[] { Overlay }, fit, new ToolSettings { ControlPort = 5 }, path));
            var source = Entry(path, "scene-doc", "overlay-1"); var row = StudioConfig.Scan(StudioConfig.Parse(File.ReadAllText(path)))[0];
            Assert.Equal("1080×1920 True", row.Width + "×" + row.Height + " " + row.Custom);
            Assert.StartsWith("https://veltano.online/overlay/chat?only=chat&dhz_studio_source=", StudioConfig.Str(At(source, "payload.url"))); Assert.Equal(16, row.Marker.Length);
            Assert.Equal(1080, Num(source, "transform.size.cx"));
            // With fit, a 1080-wide source scaled by 720/1080 is exactly 720 wide, the width of
            // the vertical scene, so its x offset is 0; without fit, the test expects half scale
            // and an offset of 40.
            Assert.Equal(fit ? 720 / 1080.0 : 0.5, Num(source, "transform.scaleX"), 6); Assert.Equal(fit ? 0 : 40, Num(source, "transform.translateX"), 6);
            Undo(path, backup);
            Assert.Equal(original, Canonical(path));
        }

        [Fact]
        public void FullscreenStretchesToSceneKeepsOtherWatchedSourcesAndUndoes() {
            var path = Config(); var original = Canonical(path);
            var other = new SourceRef { SceneId = "scene-x", EntryId = "e", Marker = "0123456789abcdef" };
            var plan = StudioConfig.PrepareFullscreen(File.ReadAllText(path), new[] { Overlay }, new ToolSettings { Sources = { other } }, path);
            // The ref already watched in another scene is kept, and the newly changed source is
            // appended after it.
            Assert.Equal(new[] { "scene-x/e", Overlay }, plan.Settings.Sources.Select(s => s.SceneId + "/" + s.EntryId));
            var backup = Change(path, t => plan);
            var source = Entry(path, "scene-doc", "overlay-1");
            // Both axes scale a 1080×1920 source onto the 720×1280 scene: 720/1080 and 1280/1920
            // are each about 0.667, so the source covers the scene exactly and nothing is clipped
            // at the top.
            Assert.Equal(720 / 1080.0, Num(source, "transform.scaleX"), 6); Assert.Equal(1280 / 1920.0, Num(source, "transform.scaleY"), 6);
            Assert.Equal(0, Num(source, "clip.y")); Assert.Equal(0, Num(source, "effectiveClip.y")); Assert.Equal(1, Num(source, "transform.layout"));
            Undo(path, backup);
            Assert.Equal(original, Canonical(path));
        }

        [Fact]
        public void HideAndShowAreUndoneOneByOne() {
            var path = Config(); var original = Canonical(path);
            Func<bool, string> visibility = visible => Change(path, t => StudioConfig.PrepareVisibility(t, new[] { Overlay }, visible, new ToolSettings(), path));
            Func<bool> shown = () => StudioConfig.Scan(StudioConfig.Parse(File.ReadAllText(path)))[0].Visible;
            var hide = visibility(false); Assert.False(shown());
            var show = visibility(true); Assert.True(shown());
            // Backups are undone in reverse order: undoing the show leaves the source hidden, and
            // undoing the hide then brings back the starting content.
            Undo(path, show); Assert.False(shown());
            Undo(path, hide); Assert.Equal(original, Canonical(path));
        }

        [Fact]
        public void AddPutsNewSourceFirstAndUndoRemovesIt() {
            var path = Config(); var original = Canonical(path);
            PreparedChange plan = null;
            // The padded name and the scheme-less link are stored as a trimmed name and an https
            // link with the new source's marker appended.
            var backup = Change(path, t => plan = StudioConfig.PrepareAdd(t, "scene-doc", "  Mới  ", "veltano.online/overlay/new", true, false, new ToolSettings(), path));
            var added = plan.Settings.Sources.Single(); var root = StudioConfig.Parse(File.ReadAllText(path));
            // The new entry goes first in the scene's order list, while its source id becomes the
            // last key of the vertical layer map.
            Assert.Equal(added.EntryId, StudioConfig.Str(((System.Collections.IList)At(root, "SourceService.state.sceneSource.scene-doc.order"))[0]));
            var source = StudioConfig.Source(root, "scene-doc", added.EntryId);
            Assert.Equal("Mới", StudioConfig.Str(At(source, "name"))); Assert.Equal(StudioConfig.Str(At(source, "sourceId")), StudioConfig.Obj(At(root, "SourceService.state.layerMap.vertical")).Keys.Last());
            Assert.Equal("https://veltano.online/overlay/new?dhz_studio_source=" + added.Marker, StudioConfig.Str(At(source, "payload.url")));
            Assert.Equal(720 / 1080.0, Num(source, "transform.scaleX"), 6);
            Undo(path, backup);
            Assert.Equal(original, Canonical(path));
        }

        [Fact]
        public void SettingsAreSavedAndLoaded() {
            StudioConfig.SaveSettings(new ToolSettings { Watch = false, ControlPort = 4321, Sources = { new SourceRef { SceneId = "s", EntryId = "e", Marker = "0123456789abcdef", UrlHash = "h" } } });
            var loaded = StudioConfig.LoadSettings();
            Assert.Equal("False 4321 s/e/0123456789abcdef/h", loaded.Watch + " " + loaded.ControlPort + " " + string.Join(",", loaded.Sources.Select(s => s.SceneId + "/" + s.EntryId + "/" + s.Marker + "/" + s.UrlHash)));
            // A settings file with this version must make LoadSettings throw InvalidDataException.
            // The file is deleted afterwards because the data folder is set once for the whole
            // test run and shared by every test.
            File.WriteAllText(Path.Combine(StudioConfig.DataRoot, "settings.json"), "{\"Version\":2}");
            Assert.Throws<InvalidDataException>(() => StudioConfig.LoadSettings());
            File.Delete(Path.Combine(StudioConfig.DataRoot, "settings.json"));
        }
    }
}
