/*
 * Checks the rules StudioConfig enforces on links, on preparing changes, on committing and on
 * undoing, each against a fresh copy of the starting state. Problems the user can act on give
 * InvalidOperationException with a message naming the cause. Data the code cannot interpret, such
 * as an unknown scene size, a newer schema or a backup made for another file, gives
 * InvalidDataException. A file changed under a commit gives IOException.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using VeltaNo.StudioTool;
using Xunit;

namespace VeltaNo.StudioTool.Tests {
    public class RulesTests : Scratch {
        const string Overlay = "scene-doc/overlay-1";

        [Fact]
        public void LinksAreNormalizedCheckedAndMarked() {
            // Normalizing trims the link and adds https to a bare or scheme-relative one. A host
            // that only begins with the site's name is a different host, so it is left as typed.
            Assert.Equal("https://veltano.online/a", StudioConfig.NormalizeUrl(" veltano.online/a "));
            Assert.Equal("https://veltano.online:443?x", StudioConfig.NormalizeUrl("//veltano.online:443?x"));
            Assert.Equal("veltano.online.example.com/a", StudioConfig.NormalizeUrl("veltano.online.example.com/a"));
            Assert.True(StudioConfig.Supported("veltano.online/a"));
            // An http link on another host is supported when it already carries a well-formed
            // marker, but an ftp link is not, even with a marker.
            Assert.True(StudioConfig.Supported("http://example.com/a?dhz_studio_source=0123456789abcdef"));
            // Plain http to the site, a non-default port, user credentials, or another host
            // without a marker each make a link unsupported.
            foreach (var url in new[] { "http://veltano.online/a", "https://veltano.online:8443/a", "https://u:p@veltano.online/a", "https://example.com/a", "ftp://veltano.online/a?dhz_studio_source=0123456789abcdef" }) Assert.False(StudioConfig.Supported(url), url);
            Assert.Equal("0123456789abcdef", StudioConfig.Marker("veltano.online/a?b=1&dhz_studio_source=0123456789abcdef"));
            // A 16-character upper-case value is not read as a marker.
            Assert.Equal("", StudioConfig.Marker("https://veltano.online/a?dhz_studio_source=0123456789ABCDEF"));
            // WithMarker removes the old marker, keeps the other parameters and the fragment, and
            // appends the new marker last. An empty marker drops the parameter along with the
            // query that is then left empty.
            Assert.Equal("https://x/a?b=1&dhz_studio_source=fedcba9876543210#f", StudioConfig.WithMarker("https://x/a?dhz_studio_source=0123456789abcdef&b=1#f", "fedcba9876543210"));
            Assert.Equal("https://x/a#f", StudioConfig.WithMarker("https://x/a?dhz_studio_source=0123456789abcdef#f", ""));
        }

        [Fact]
        public void ApplyRefusesOtherSitesVanishedSourcesAndUnknownSceneSize() {
            var path = Config(); var text = File.ReadAllText(path);
            // One unsupported source refuses the whole batch, and so does one entry id that no
            // longer exists.
            Assert.Contains("chỉ cấu hình link VeltaNo", Assert.Throws<InvalidOperationException>(() => StudioConfig.Prepare(text, new[] { Overlay, "scene-ngang/web-1" }, true, null, path)).Message);
            Assert.Contains("tải lại danh sách", Assert.Throws<InvalidOperationException>(() => StudioConfig.Prepare(text, new[] { Overlay, "scene-doc/gone" }, true, null, path)).Message);
            // This test treats removing preview_cx from the overlay's transform as an unknown
            // scene size; both preparers then throw InvalidDataException.
            var noSize = File.ReadAllText(Config(r => StudioConfig.Obj(At(r, "SourceService.state.sceneSource.scene-doc.data.overlay-1.transform")).Remove("preview_cx")));
            Assert.Throws<InvalidDataException>(() => StudioConfig.Prepare(noSize, new[] { Overlay }, true, null, path));
            Assert.Throws<InvalidDataException>(() => StudioConfig.PrepareFullscreen(noSize, new[] { Overlay }, null, path));
        }

        [Fact]
        public void UndoIsRefusedAfterLaterEditsOrForAnotherFile() {
            var path = Config(); var before = File.ReadAllText(path);
            var plan = StudioConfig.Prepare(before, new[] { Overlay }, true, null, path);
            var backup = StudioConfig.ReadBackup(StudioConfig.SaveBackup(plan.Backup, Path.Combine(Root, "backups")));
            // A backup restores only onto the file it was made for, and a different path is
            // refused outright.
            Assert.Throws<InvalidDataException>(() => StudioConfig.Restore(plan.Json, backup, Config()));
            // Changes one field of the overlay in the planned result and returns the message
            // Restore refuses with, so each kind of later edit is checked on its own.
            Func<string, object, string> refusedAfter = (field, value) => {
                var root = StudioConfig.Parse(plan.Json); var dotted = "SourceService.state.sceneSource.scene-doc.data.overlay-1." + field; var last = dotted.LastIndexOf('.');
                StudioConfig.Obj(At(root, dotted.Substring(0, last)))[dotted.Substring(last + 1)] = value;
                return Assert.Throws<InvalidOperationException>(() => StudioConfig.Restore(StudioConfig.Json(root), backup, path)).Message;
            };
            Assert.Contains("chỉnh sau khi dùng tool", refusedAfter("transform.scaleX", 2));
            Assert.Contains("Link nguồn đã thay đổi", refusedAfter("payload.url", "https://veltano.online/other"));
            Assert.Contains("đã xóa hoặc đổi loại", refusedAfter("type", "image"));
            var add = StudioConfig.PrepareAdd(before, "scene-doc", "Mới", "veltano.online/new", true, false, null, path);
            var added = StudioConfig.ReadBackup(StudioConfig.SaveBackup(add.Backup, Path.Combine(Root, "backups")));
            // For an added source, renaming it after the add is enough to refuse the undo.
            Assert.Contains("đã được chỉnh sau đó", Assert.Throws<InvalidOperationException>(() => StudioConfig.Restore(add.Json.Replace("\"name\":\"Mới\"", "\"name\":\"Khác\""), added, path)).Message);
        }

        [Fact]
        public void CommitIsRefusedWhenTheFileChangedUnderIt() {
            var path = Config(); var before = File.ReadAllText(path);
            var plan = StudioConfig.Prepare(before, new[] { Overlay }, true, null, path);
            // Commit compares the file with the text the plan was made from. One appended space
            // makes it throw and leave the file as it found it.
            File.AppendAllText(path, " ");
            Assert.Throws<IOException>(() => StudioConfig.Commit(path, before, plan.Json));
            Assert.Equal(before + " ", File.ReadAllText(path));
        }

        [Fact]
        public void AddRefusesBadNamesLinksLockedScenesAndNewSchemas() {
            var path = Config(); var text = File.ReadAllText(path);
            Func<string, string, string, string> refused = (sceneId, name, url) => Assert.Throws<InvalidOperationException>(() => StudioConfig.PrepareAdd(text, sceneId, name, url, true, false, null, path)).Message;
            // Names that are only whitespace, names over 100 characters, and names holding a tab
            // are all refused.
            foreach (var name in new[] { " ", new string('a', 101), "a\tb" }) Assert.Contains("Tên nguồn từ 1 đến 100", refused("scene-doc", name, "veltano.online/x"));
            Assert.Contains("đã có tên nguồn này", refused("scene-doc", "veltano CHAT", "veltano.online/x"));
            Assert.Contains("Nhập link Overlay", refused("scene-doc", "Mới", "https://example.com/x"));
            Assert.Contains("Scene không còn tồn tại", refused("scene-gone", "Mới", "veltano.online/x"));
            // Each call starts again from the starting state, so the schema check below runs on a
            // scene that is no longer locked.
            Action<string, object> scene = (key, value) => text = File.ReadAllText(Config(r => StudioConfig.Obj(((IList)At(r, "SourceService.state.scenes"))[0])[key] = value));
            scene("isLocked", true); Assert.Contains("Scene đang khóa", refused("scene-doc", "Mới", "veltano.online/x"));
            scene("schemaVersion", 2); Assert.Throws<InvalidDataException>(() => StudioConfig.PrepareAdd(text, "scene-doc", "Mới", "veltano.online/x", true, false, null, path));
        }

        [Fact]
        public void AddCreatesAMissingLayerLaneAndUndoDropsIt() {
            var path = Config(r => StudioConfig.Obj(At(r, "SourceService.state.layerMap")).Remove("vertical")); var before = File.ReadAllText(path);
            var plan = StudioConfig.PrepareAdd(before, "scene-doc", "Mới", "veltano.online/new", false, true, null, path);
            Assert.Single(StudioConfig.Obj(At(StudioConfig.Parse(plan.Json), "SourceService.state.layerMap.vertical")));
            var backup = StudioConfig.ReadBackup(StudioConfig.SaveBackup(plan.Backup, Path.Combine(Root, "backups")));
            // Restore drops the lane that the add created, giving back the starting content
            // exactly.
            Assert.Equal(StudioConfig.Json(StudioConfig.Parse(before)), StudioConfig.Restore(plan.Json, backup, path));
        }
    }
}
