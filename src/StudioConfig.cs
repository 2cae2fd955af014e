/*
 * Reads, edits and writes the studio application's services.json source configuration, handled as
 * nested dictionaries produced by JavaScriptSerializer. Parse loads the text, Scan and Scenes turn
 * it into rows, and the Prepare methods edit a parsed copy. Each edit is recorded in a
 * ChangeBackup as field-level before and after values or as added entries, and a ToolSettings list
 * of tracked sources is built alongside. Restore first checks that every recorded after value
 * still holds, then puts the before values back and removes added entries. Commit writes only
 * while no studio process runs and the file still hashes to the text that was edited. Backups are
 * DPAPI-encrypted for the current user.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Web;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Linq;

namespace VeltaNo.StudioTool {
    public static class StudioConfig {
        /// <summary>
        /// The studio's own config sits under roaming AppData, while the tool's settings.json lives
        /// in its own folder under local AppData.
        /// </summary>
        public static readonly string ConfigPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TikTok LIVE Studio", "TTStore", "services.json");
        public static readonly string DataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VeltaNo", "StudioSourceTool");
        /// <summary>
        /// Query parameter that tags a link; Marker only accepts its value when it is exactly 16
        /// lowercase hex characters.
        /// </summary>
        public const string MarkerKey = "dhz_studio_source";
        /// <summary>
        /// A new serializer is made per call, with a 64 MiB length cap and a recursion limit of
        /// 180, so large, deeply nested configs parse where the default limits would throw.
        /// </summary>
        public static JavaScriptSerializer Serializer() { return new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024, RecursionLimit = 180 }; }
        public static string Json(object value) { return Serializer().Serialize(value); }
        /// <summary>
        /// Obj yields null for anything that is not a JSON object, and Get yields null for a
        /// missing key or a non-object, so chains like Get(Get(...)) return null at any missing
        /// level instead of throwing.
        /// </summary>
        public static Dictionary<string, object> Obj(object value) { return value as Dictionary<string, object>; }
        public static object Get(object value, string key) { var d = Obj(value); object v; return d != null && d.TryGetValue(key, out v) ? v : null; }
        /// <summary>
        /// Invariant culture keeps numbers in '.'-decimal form, which Num relies on when it parses
        /// them back.
        /// </summary>
        public static string Str(object value) { return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture); }
        /// <summary>
        /// Parses the text form of any value; null becomes "" and falls back, as do "True", NaN and
        /// infinities. Example: Num(1080, 800) gives 1080, and Num(null, 800) gives 800.
        /// </summary>
        public static double Num(object value, double fallback) { double n; return double.TryParse(Str(value), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out n) && !double.IsNaN(n) && !double.IsInfinity(n) ? n : fallback; }
        /// <summary>
        /// Lowercase 64-character hex SHA-256 of the UTF-8 text, used to notice when a file or URL
        /// changed since it was read.
        /// </summary>
        public static string Hash(string text) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant(); }

        /// <summary>
        /// Returns the whole root, but only after confirming that SourceService.state is an object;
        /// otherwise it throws InvalidDataException.
        /// </summary>
        public static Dictionary<string, object> Parse(string text) {
            // A leading byte order mark is stripped so text that still carries one deserializes.
            var root = Obj(Serializer().DeserializeObject(text.TrimStart('\uFEFF')));
            var state = Obj(Get(Get(root, "SourceService"), "state"));
            if (state == null) throw new InvalidDataException("Không nhận ra cấu hình nguồn LIVE Studio.");
            return root;
        }

        static object State(Dictionary<string, object> root) { return Get(Get(root, "SourceService"), "state"); }
        /// <summary>
        /// Walks state.sceneSource[scene].data[entry] and returns null if any level is missing.
        /// </summary>
        public static Dictionary<string, object> Source(Dictionary<string, object> root, string scene, string entry) {
            return Obj(Get(Get(Get(Get(State(root), "sceneSource"), scene), "data"), entry));
        }
        public static bool Supported(string url) {
            // Rejects links that fail to parse after normalizing, use a scheme other than http or
            // https, carry user info, or have no host.
            Uri u; if (!Uri.TryCreate(NormalizeUrl(url), UriKind.Absolute, out u) || (u.Scheme != "https" && u.Scheme != "http") || !string.IsNullOrEmpty(u.UserInfo) || string.IsNullOrEmpty(u.Host)) return false;
            // A source counts as supported when it is an HTTPS veltano.online link on the default
            // port, or when it already carries a valid marker on any HTTP or HTTPS host.
            return (u.Scheme == "https" && u.Host == "veltano.online" && (u.IsDefaultPort || u.Port == 443)) || Marker(url).Length > 0;
        }
        // Adds HTTPS to bare or scheme-relative veltano.online links.
        public static string NormalizeUrl(string raw) {
            // Null input becomes an empty string, which matches neither pattern and is returned
            // unchanged.
            raw = (raw ?? "").Trim();
            if (Regex.IsMatch(raw, @"^veltano\.online(?::443)?(?:[/?#]|$)", RegexOptions.IgnoreCase)) return "https://" + raw;
            if (Regex.IsMatch(raw, @"^//veltano\.online(?::443)?(?:[/?#]|$)", RegexOptions.IgnoreCase)) return "https:" + raw;
            return raw;
        }
        /// <summary>
        /// ParseQueryString percent-decodes values and returns null for an absent key. A repeated
        /// key comes back as comma-joined values, which then fail Marker's hex check.
        /// </summary>
        static string QueryValue(Uri u, string key) { return HttpUtility.ParseQueryString(u.Query)[key]; }
        public static string Marker(string url) {
            Uri u; if (!Uri.TryCreate(NormalizeUrl(url), UriKind.Absolute, out u)) return "";
            // Anything other than exactly 16 lowercase hex characters, including uppercase hex,
            // yields "".
            var value = QueryValue(u, MarkerKey) ?? ""; return Regex.IsMatch(value, "^[a-f0-9]{16}$") ? value : "";
        }
        public static string WithMarker(string url, string marker) {
            var h = url.IndexOf('#'); var fragment = h < 0 ? "" : url.Substring(h); var core = h < 0 ? url : url.Substring(0, h);
            var q = core.IndexOf('?'); var path = q < 0 ? core : core.Substring(0,q);
            // Empty pieces from "&&", a trailing '&' or an absent query are dropped, so no stray
            // separators are written back.
            var pairs = (q < 0 ? "" : core.Substring(q + 1)).Split('&').Where(p => p.Length > 0 && System.Uri.UnescapeDataString(p.Split('=')[0]) != MarkerKey).ToList();
            if (!string.IsNullOrEmpty(marker)) pairs.Add(MarkerKey + "=" + marker);
            return path + (pairs.Count > 0 ? "?" + string.Join("&", pairs) : "") + fragment;
        }

        /// <summary>
        /// Lists every browser-type entry of every scene in sceneSource. Scene names come from
        /// state.scenes and fall back to the scene key when a scene is unnamed. Scenes without a
        /// data object are skipped, and a missing sceneSource throws.
        /// </summary>
        public static List<SourceRow> Scan(Dictionary<string, object> root) {
            var state = State(root); var names = new Dictionary<string,string>();
            var scenes = Get(state, "scenes") as System.Collections.IEnumerable;
            if (scenes != null) foreach (var s in scenes) { var id = Str(Get(s,"id")); if (id.Length>0) names[id] = Str(Get(s,"name")); }
            var source = Obj(Get(state,"sceneSource")); if (source == null) throw new InvalidDataException("Thiếu danh sách scene.");
            var rows = new List<SourceRow>();
            foreach (var scene in source) {
                var data = Obj(Get(scene.Value,"data")); if (data == null) continue;
                foreach (var entry in data) {
                    if (Str(Get(entry.Value,"type")) != "browser") continue;
                    var payload = Get(entry.Value,"payload"); var rawUrl = Str(Get(payload,"url")); var normalizedUrl = NormalizeUrl(rawUrl);
                    Uri uri; bool parsed = Uri.TryCreate(normalizedUrl, UriKind.Absolute, out uri) && (uri.Scheme == "http" || uri.Scheme == "https");
                    // The "only" query value is kept for display only when it is 1 to 64
                    // characters of lowercase letters, digits, '_' or '-'.
                    string only = parsed ? QueryValue(uri, "only") : null; if (!Regex.IsMatch(only ?? "", "^[a-z0-9_-]{1,64}$")) only = null;
                    bool supported = parsed && Supported(rawUrl);
                    // DisplayUrl cuts the link at the path, so the query, marker and fragment are
                    // not shown. Size defaults to 800x600. Visible stays true unless the entry
                    // holds boolean false. LinkStatus marks supported links that only became valid
                    // through the added HTTPS prefix.
                    rows.Add(new SourceRow { SceneId=scene.Key, EntryId=entry.Key, SceneName=names.ContainsKey(scene.Key)?names[scene.Key]:scene.Key, Name=Str(Get(entry.Value,"name")),
                        DisplayUrl=parsed?uri.GetLeftPart(UriPartial.Path)+(string.IsNullOrEmpty(only)?"":" · "+only):(string.IsNullOrWhiteSpace(rawUrl)?"(Chưa nhập link trong Studio)":"(Link chưa hợp lệ; sửa trong Studio)"), Width=(int)Num(Get(payload,"cx"),800), Height=(int)Num(Get(payload,"cy"),600), Custom=Get(payload,"enableCustomResolution") is bool && (bool)Get(payload,"enableCustomResolution"),
                        Visible=!(Get(entry.Value,"visible") is bool && !(bool)Get(entry.Value,"visible")), Supported=supported, Marker=Marker(rawUrl),
                        LinkStatus=supported ? (normalizedUrl != rawUrl ? "VeltaNo · thêm HTTPS" : "VeltaNo") : parsed ? "Giữ nguyên" : "Chờ nhập/sửa link" });
                }
            }
            return rows;
        }

        /// <summary>
        /// The field is either "key" or "parent.key"; only one level of nesting is handled. Existed
        /// and Before are captured before the overwrite so Restore can either reassign the old
        /// value or remove a key that was absent. Example: "payload.cx" reads payload, then writes
        /// cx. A missing parent throws.
        /// </summary>
        static void Change(Dictionary<string,object> source, SourceChange change, string field, object after) {
            var p = field.Split('.'); var box = p.Length == 1 ? source : Obj(Get(source, p[0])); string key = p[p.Length-1];
            if (box == null) throw new InvalidDataException("Thiếu trường nguồn: " + p[0]);
            object before; bool existed = box.TryGetValue(key, out before);
            change.Fields.Add(new FieldChange { Field=field, Existed=existed, Before=before, After=after }); box[key]=after;
        }
        /// <summary>
        /// Deep equality that survives a JSON round trip. Objects must have the same key count and
        /// recursively equal values regardless of key order. Numbers of any type are compared
        /// within max(1e-5, 1e-6·|b|), so a stored double 0.5625 matches a re-read decimal 0.5625.
        /// Anything else is compared by its serialized JSON.
        /// </summary>
        static bool Same(object a, object b) {
            var da = Obj(a); var db = Obj(b);
            if (da != null || db != null) return da != null && db != null && da.Count == db.Count && da.All(pair => db.ContainsKey(pair.Key) && Same(pair.Value, db[pair.Key]));
            bool an = a is int || a is long || a is double || a is float || a is decimal, bn = b is int || b is long || b is double || b is float || b is decimal;
            if (an && bn) { double x=Num(a,0),y=Num(b,0); return Math.Abs(x-y)<=Math.Max(0.00001,Math.Abs(y)*0.000001); }
            return Json(a)==Json(b);
        }

        /// <summary>
        /// Re-parses the text instead of trusting earlier rows. Every selected key must match a
        /// current row, and every row must be supported, or the whole call throws. Each source gets
        /// a marked HTTPS URL, a 1080x1920 custom resolution and a matching transform.size. The new
        /// settings list only these sources, with Watch on and the previous ControlPort.
        /// </summary>
        public static PreparedChange Prepare(string text, IEnumerable<string> selected, bool fit, ToolSettings previous, string path) {
            var root = Parse(text); var keys = new HashSet<string>(selected);
            var all = Scan(root); var rows = all.Where(r => keys.Contains(r.Key)).ToList();
            if (rows.Count != keys.Count || rows.Count == 0) throw new InvalidOperationException("Chọn ít nhất một nguồn hợp lệ rồi tải lại danh sách nếu nguồn đã đổi.");
            if (rows.Any(r => !r.Supported)) throw new InvalidOperationException("Bản này chỉ cấu hình link VeltaNo; nguồn khác được giữ nguyên.");
            var backup = new ChangeBackup { ConfigPath=Path.GetFullPath(path), CreatedUtc=DateTime.UtcNow.ToString("o"), BeforeSettings=previous };
            var settings = new ToolSettings { Watch=true, ControlPort=previous==null?0:previous.ControlPort };
            foreach (var row in rows) {
                var source=Source(root,row.SceneId,row.EntryId); string oldUrl=Str(Get(Get(source,"payload"),"url"));
                // An existing marker is kept only when no other source carries it;
                // a copied duplicate gets a new one.
                string marker = row.Marker.Length==16 && all.Count(r=>r.Marker==row.Marker)==1 ? row.Marker : Guid.NewGuid().ToString("N").Substring(0,16);
                var after = WithMarker(NormalizeUrl(oldUrl),marker);
                var srcChange = new SourceChange { SceneId=row.SceneId, EntryId=row.EntryId, UrlHash=Hash(after) };
                Change(source,srcChange,"payload.url",after); Change(source,srcChange,"payload.cx",1080); Change(source,srcChange,"payload.cy",1920); Change(source,srcChange,"payload.enableCustomResolution",true);
                // Sources without a transform object keep their layout; only the payload fields
                // change.
                if (Obj(Get(source,"transform")) != null) {
                    var tr=Get(source,"transform"); Change(source,srcChange,"transform.size",new Dictionary<string,object>{{"cx",1080},{"cy",1920}});
                    // Fitting uses the smaller of the two ratios so the 9:16 frame fits and is
                    // centred. Example: a 1920x1080 preview gives scale = min(1.778, 0.5625) =
                    // 0.5625 and width 607.5, so translateX = (1920−607.5)/2 = 656.25 and
                    // translateY = 0. A missing preview size throws.
                    if (fit) { double w=Num(Get(tr,"preview_cx"),0), h=Num(Get(tr,"preview_cy"),0); if (w<=0||h<=0) throw new InvalidDataException("Không đọc được kích thước scene; bỏ chọn canh vừa khung rồi thử lại."); double scale=Math.Min(w/1080.0,h/1920.0); Change(source,srcChange,"transform.scaleX",scale); Change(source,srcChange,"transform.scaleY",scale); Change(source,srcChange,"transform.translateX",(w-1080*scale)/2.0); Change(source,srcChange,"transform.translateY",(h-1920*scale)/2.0); }
                }
                // The hash of the new URL lets Restore refuse to undo once the link was edited in
                // the studio.
                backup.Sources.Add(srcChange); settings.Sources.Add(new SourceRef { SceneId=row.SceneId, EntryId=row.EntryId, Marker=marker, UrlHash=Hash(after) });
            }
            return new PreparedChange { Json=Json(root), Backup=backup, Settings=settings };
        }

        public static string Restore(string text, ChangeBackup backup, string path) {
            // Only v1 and v2 backups are accepted, and only for the same config file, with full
            // paths compared case-insensitively.
            if ((backup.Kind != "VeltaNo-StudioTool-v1" && backup.Kind != "VeltaNo-StudioTool-v2") || !string.Equals(Path.GetFullPath(path), backup.ConfigPath, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Bản sao không thuộc file cấu hình này.");
            // Every check in this loop and in RestoreAdditions runs before any value in root is
            // changed.
            var root = Parse(text);
            foreach (var s in backup.Sources) {
                var src=Source(root,s.SceneId,s.EntryId); if (src==null || Str(Get(src,"type"))!="browser") throw new InvalidOperationException("Nguồn đã xóa hoặc đổi loại. Không hoàn tác nhầm nguồn.");
                // Backups with an empty UrlHash skip the link comparison.
                if (!string.IsNullOrEmpty(s.UrlHash) && Hash(Str(Get(Get(src,"payload"),"url")))!=s.UrlHash) throw new InvalidOperationException("Link nguồn đã thay đổi sau thao tác. Không hoàn tác nhầm nguồn.");
                // Each recorded field must still equal its After value; any later edit in the
                // studio stops the undo.
                foreach (var f in s.Fields) { var p=f.Field.Split('.'); var box=p.Length==1?src:Obj(Get(src,p[0])); if (box==null || !Same(Get(box,p[p.Length-1]), f.After)) throw new InvalidOperationException("Nguồn đã chỉnh sau khi dùng tool. Hoàn tác bị dừng để giữ thay đổi mới."); }
            }
            RestoreAdditions(root,backup);
            // Fields that were absent before the change are removed rather than set to null.
            foreach (var s in backup.Sources) foreach (var f in s.Fields) { var p=f.Field.Split('.'); var src=Source(root,s.SceneId,s.EntryId); var box=p.Length==1?src:Obj(Get(src,p[0])); string key=p[p.Length-1]; if (f.Existed) box[key]=f.Before; else box.Remove(key); }
            return Json(root);
        }

        /// <summary>
        /// Checks for a process with the studio's executable name and disposes the returned Process
        /// handles.
        /// </summary>
        public static bool StudioRunning() { var ps=Process.GetProcessesByName("TikTok LIVE Studio"); bool r=ps.Length>0; foreach(var p in ps)p.Dispose(); return r; }
        public static void EnsureClosed() { if (StudioRunning()) throw new InvalidOperationException("Hãy tắt TikTok LIVE Studio trước khi áp dụng hoặc hoàn tác. Tool không tự đóng ứng dụng."); }
        /// <summary>
        /// An existing path that is a reparse point, such as a symbolic link or junction, is
        /// refused.
        /// </summary>
        static void CheckRegular(string path) { if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("Đường dẫn liên kết không được hỗ trợ."); }
        public static void AtomicWrite(string path, string value) {
            // The temp file sits next to the target so Replace or Move stays on the same volume.
            // It is written as UTF-8 without a BOM, and the finally block removes it if the swap
            // failed.
            Directory.CreateDirectory(Path.GetDirectoryName(path)); CheckRegular(path); string tmp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
            try { File.WriteAllText(tmp,value,new UTF8Encoding(false)); if (File.Exists(path)) File.Replace(tmp,path,null); else File.Move(tmp,path); }
            finally { if (File.Exists(tmp)) File.Delete(tmp); }
        }
        public static void Commit(string path, string original, string changed) {
            // The file must still hash to the text that was edited, so changes made after loading
            // abort the write. The changed JSON is parsed once more to confirm its shape, and the
            // process check is repeated just before writing to narrow the window in which the
            // studio could start.
            EnsureClosed(); CheckRegular(path); if (Hash(File.ReadAllText(path))!=Hash(original)) throw new IOException("Cấu hình vừa thay đổi; hãy tải lại trước khi áp dụng."); Parse(changed); EnsureClosed(); AtomicWrite(path,changed);
        }
        public static string SaveBackup(ChangeBackup backup, string directory) {
            // A UTC timestamp plus 8 GUID characters keeps backups saved in the same second apart.
            // The content is encrypted under the CurrentUser scope, so only the same Windows user
            // can read it back through ReadBackup.
            Directory.CreateDirectory(directory); string path=Path.Combine(directory,"backup-"+DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N").Substring(0,8)+".bin");
            File.WriteAllBytes(path,ProtectedData.Protect(Encoding.UTF8.GetBytes(Json(backup)),null,DataProtectionScope.CurrentUser)); return path;
        }
        public static ChangeBackup ReadBackup(string path) { return Serializer().Deserialize<ChangeBackup>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path),null,DataProtectionScope.CurrentUser))); }
        public static ToolSettings LoadSettings() {
            // A missing settings file yields defaults, but a file with a Version other than 1 or a
            // null Sources list throws.
            string path=Path.Combine(DataRoot,"settings.json"); if (!File.Exists(path)) return new ToolSettings(); var s=Serializer().Deserialize<ToolSettings>(File.ReadAllText(path)); if (s==null || s.Version!=1 || s.Sources==null) throw new InvalidDataException("Cấu hình tool không hợp lệ."); return s;
        }
        public static void SaveSettings(ToolSettings settings) { AtomicWrite(Path.Combine(DataRoot,"settings.json"),Json(settings)); }

        /// <summary>
        /// Lists scenes that have a sceneSource data object and estimates each scene's canvas size.
        /// Unknown orientations are treated as vertical. The size comes from the first track-0
        /// entry with a preview size in (0, 16384], searching this scene first and then every scene
        /// of the same orientation. Without one it falls back to 1920x1080 for horizontal,
        /// otherwise 1080x1920.
        /// </summary>
        public static List<SceneRow> Scenes(Dictionary<string, object> root) {
            var rows = new List<SceneRow>(); var state = State(root); var scenes = Get(state, "scenes") as System.Collections.IEnumerable;
            if (scenes == null) throw new InvalidDataException("Thiếu danh sách scene Studio.");
            foreach (var item in scenes) {
                string id = Str(Get(item,"id")); string orientation = Str(Get(item,"orientation"));
                var source = Obj(Get(Get(State(root),"sceneSource"), id));
                if (id.Length == 0 || source == null || Obj(Get(source,"data")) == null) continue;
                if (orientation != "horizontal" && orientation != "vertical" && orientation != "dual") orientation = "vertical";
                var row = new SceneRow { Id=id, Name=Str(Get(item,"name")), Orientation=orientation };
                var entries = Obj(Get(source,"data")).Values.ToList();
                var states=Obj(Get(State(root),"sceneSource")); var ids=scenes.Cast<object>().Where(s=>Str(Get(s,"orientation"))==orientation).Select(s=>Str(Get(s,"id"))).ToList();
                foreach (var sharedId in ids.Where(s=>s!=id)) { var shared=Obj(Get(Get(states,sharedId),"data")); if (shared!=null) entries.AddRange(shared.Values); }
                foreach (var entry in entries) {
                    // A missing track reads as 0, so untracked entries count as track 0.
                    if (Num(Get(entry,"track"),0) != 0) continue;
                    var layout=Get(entry,"transform"); double w=Num(Get(layout,"preview_cx"),0), h=Num(Get(layout,"preview_cy"),0);
                    if (w>0&&h>0&&w<=16384&&h<=16384) { row.Width=w; row.Height=h; break; }
                }
                if (row.Width<=0) { row.Width=orientation=="horizontal"?1920:1080; row.Height=orientation=="horizontal"?1080:1920; }
                rows.Add(row);
            }
            return rows;
        }
        static List<object> Items(object value) {
            var values = value as System.Collections.IEnumerable;
            // Strings are excluded because they are enumerable as characters; non-enumerable
            // values also give null.
            return values == null || value is string ? null : values.Cast<object>().ToList();
        }
        /// <summary>
        /// Deep copy through a JSON round trip, so edits never reach the caller's previous
        /// settings. Null becomes fresh defaults.
        /// </summary>
        static ToolSettings CopySettings(ToolSettings settings) { return Serializer().Deserialize<ToolSettings>(Json(settings ?? new ToolSettings())); }
        static ChangeBackup Backup(ToolSettings previous, string path) { return new ChangeBackup { Kind="VeltaNo-StudioTool-v2", ConfigPath=Path.GetFullPath(path), CreatedUtc=DateTime.UtcNow.ToString("o"), BeforeSettings=CopySettings(previous) }; }

        /// <summary>
        /// Only the visible flag changes. UrlHash is taken from the current, unchanged URL, and the
        /// tracked settings are copied as they were.
        /// </summary>
        public static PreparedChange PrepareVisibility(string text, IEnumerable<string> selected, bool visible, ToolSettings previous, string path) {
            var root=Parse(text); var keys=new HashSet<string>(selected); var rows=Scan(root).Where(r=>keys.Contains(r.Key)).ToList();
            if (rows.Count==0 || rows.Count!=keys.Count || rows.Any(r=>!r.Supported)) throw new InvalidOperationException("Chọn các nguồn VeltaNo hợp lệ rồi tải lại nếu nguồn đã đổi.");
            var backup=Backup(previous,path);
            foreach (var row in rows) { var source=Source(root,row.SceneId,row.EntryId); var c=new SourceChange{SceneId=row.SceneId,EntryId=row.EntryId,UrlHash=Hash(Str(Get(Get(source,"payload"),"url")))}; Change(source,c,"visible",visible); backup.Sources.Add(c); }
            return new PreparedChange { Json=Json(root), Backup=backup, Settings=CopySettings(previous) };
        }

        /// <summary>
        /// Runs Prepare without fitting, marks the result v2, then stretches each source over the
        /// whole preview: scaleX = w/1080 and scaleY = h/1920. For example, 1920x1080 gives 1.7778
        /// and 0.5625. Offset, rotation and flips are reset, layout is set to 1, and every existing
        /// clip and effectiveClip key is zeroed. All of this is recorded in the same SourceChange,
        /// so one Restore undoes both steps.
        /// </summary>
        public static PreparedChange PrepareFullscreen(string text, IEnumerable<string> selected, ToolSettings previous, string path) {
            var changed=Prepare(text,selected,false,previous,path); changed.Backup.Kind="VeltaNo-StudioTool-v2"; var root=Parse(changed.Json);
            foreach (var c in changed.Backup.Sources) {
                var source=Source(root,c.SceneId,c.EntryId); var tr=Get(source,"transform");
                double w=Num(Get(tr,"preview_cx"),0), h=Num(Get(tr,"preview_cy"),0);
                // A source without a transform reads size 0 and fails here.
                if (w<=0||h<=0||w>16384||h>16384) throw new InvalidDataException("Chưa đọc được kích thước scene của nguồn. Mở scene trong Studio, lưu rồi thử lại.");
                Change(source,c,"transform.scaleX",w/1080.0); Change(source,c,"transform.scaleY",h/1920.0);
                Change(source,c,"transform.translateX",0); Change(source,c,"transform.translateY",0); Change(source,c,"transform.rotateAngle",0);
                Change(source,c,"transform.flipH",false); Change(source,c,"transform.flipV",false); Change(source,c,"transform.layout",1);
                foreach (var part in new[]{"clip","effectiveClip"}) if (Obj(Get(source,part))!=null) foreach (var key in Obj(Get(source,part)).Keys.ToList()) Change(source,c,part+"."+key,0);
            }
            changed.Json=Json(root); changed.Settings=MergeWatched(previous,changed.Settings); return changed;
        }
        /// <summary>
        /// Keeps the previous tracked sources except those with the same scene and entry as a new
        /// one, then appends the new ones. Watch and ControlPort come from the previous settings.
        /// </summary>
        static ToolSettings MergeWatched(ToolSettings previous, ToolSettings next) {
            var s=CopySettings(previous); s.Sources=s.Sources.Where(x=>!next.Sources.Any(n=>n.SceneId==x.SceneId&&n.EntryId==x.EntryId)).Concat(next.Sources).ToList(); return s;
        }

        /// <summary>
        /// Validates before touching anything. The scene must appear in Scenes, be unlocked and use
        /// schemaVersion 1, with a missing version counting as 1. The URL must be supported and at
        /// most 8192 characters after normalizing. The name must be 1 to 100 non-control
        /// characters, unique case-insensitively within the scene, and the scene's order must be
        /// distinct strings. Only then is a new browser entry built with fresh GUIDs.
        /// </summary>
        public static PreparedChange PrepareAdd(string text, string sceneId, string name, string rawUrl, bool visible, bool audio, ToolSettings previous, string path) {
            var root=Parse(text); var scene=Scenes(root).SingleOrDefault(s=>s.Id==sceneId);
            if (scene==null) throw new InvalidOperationException("Scene không còn tồn tại. Tải lại danh sách scene.");
            var stateScene=Get(State(root),"scenes") as System.Collections.IEnumerable; var stateItem=stateScene.Cast<object>().Single(s=>Str(Get(s,"id"))==sceneId);
            // Only a boolean true counts as locked.
            if (true.Equals(Get(stateItem,"isLocked"))) throw new InvalidOperationException("Scene đang khóa. Mở khóa scene trong Studio rồi lưu lại trước khi thêm link.");
            if (Num(Get(stateItem,"schemaVersion"),1)!=1) throw new InvalidDataException("Scene dùng schema mới. Dùng kết nối trực tiếp để Studio tự tạo nguồn theo phiên bản hiện tại.");
            rawUrl=NormalizeUrl(rawUrl); if (rawUrl.Length>8192 || !Supported(rawUrl)) throw new InvalidOperationException("Nhập link Overlay HTTPS hợp lệ của veltano.online (kèm mã bảo vệ nếu có).");
            name=(name??"").Trim(); if (name.Length==0 || name.Length>100 || name.Any(char.IsControl)) throw new InvalidOperationException("Tên nguồn từ 1 đến 100 ký tự.");
            var sceneSource=Obj(Get(State(root),"sceneSource")); var states=Obj(Get(sceneSource,sceneId)); var data=Obj(Get(states,"data")); var oldOrder=Items(Get(states,"order"));
            if (oldOrder==null || oldOrder.Any(item=>!(item is string)) || oldOrder.Select(Str).Distinct().Count()!=oldOrder.Count) throw new InvalidDataException("Thứ tự nguồn scene chưa hợp lệ; mở Studio lưu scene rồi thử lại.");
            if (data.Values.Any(s=>Str(Get(s,"name")).Equals(name,StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("Scene đã có tên nguồn này. Đặt tên khác để dễ nhận diện.");
            string entryId = Guid.NewGuid().ToString();
            string sourceId = Guid.NewGuid().ToString();
            // WithMarker replaces any marker already present in the entered link with this fresh
            // one.
            string marker = Guid.NewGuid().ToString("N").Substring(0,16); rawUrl=WithMarker(rawUrl,marker);
            var clip=new Dictionary<string,object>{{"x",0},{"y",0},{"z",0},{"w",0}};
            // The transform scales the 1080x1920 frame to the scene size estimated by Scenes.
            var added=new Dictionary<string,object>{{"id",entryId},{"name",name},{"type","browser"},{"track",0},{"lock",false},{"visualId",entryId},{"visible",visible},{"payload",new Dictionary<string,object>{{"url",rawUrl},{"cx",1080},{"cy",1920},{"enableCustomResolution",true},{"enableAudio",audio},{"zoom",1}}},{"clip",clip},{"effectiveClip",new Dictionary<string,object>(clip)},{"alwaysTop",false},{"advancedFilters",new object[0]},{"sourceId",sourceId},{"schemaVersion",1},{"deactiveWhenNotShow",true},{"transform",new Dictionary<string,object>{{"translateX",0},{"translateY",0},{"rotateAngle",0},{"scaleX",scene.Width/1080.0},{"scaleY",scene.Height/1920.0},{"flipH",false},{"flipV",false},{"size",new Dictionary<string,object>{{"cx",1080},{"cy",1920}}},{"preview_cx",scene.Width},{"preview_cy",scene.Height},{"layout",1}}}};
            var state=Obj(State(root)); var layers=Obj(Get(state,"layerMap")); if (layers==null) throw new InvalidDataException("Thiếu layerMap của Studio. Mở Studio và lưu scene trước.");
            // layerMap is keyed by orientation. A missing orientation is created here and flagged,
            // so undo removes it only if it is empty again.
            var lane=Obj(Get(layers,scene.Orientation)); bool createdOrientation=lane==null; if (createdOrientation) { lane=new Dictionary<string,object>(); layers[scene.Orientation]=lane; }
            data.Add(entryId,added);
            // The new entry is placed first in the scene's order.
            states["order"]=new[]{entryId}.Concat(oldOrder.Cast<object>()).ToArray();
            lane[sourceId]=new[]{entryId};
            // Expected keeps the full added entry, so the undo can compare it field by field.
            var backup=Backup(previous,path); backup.AddedSources.Add(new AddedSourceChange { SceneId=sceneId, EntryId=entryId, Orientation=scene.Orientation, Expected=added, CreatedOrientation=createdOrientation });
            var settings=CopySettings(previous); settings.Sources.Add(new SourceRef { SceneId=sceneId, EntryId=entryId, Marker=marker, UrlHash=Hash(rawUrl) });
            return new PreparedChange { Json=Json(root), Backup=backup, Settings=settings };
        }

        /// <summary>
        /// Does nothing when the backup added no sources. Otherwise it checks every added entry
        /// first: it must still be a browser entry with its id, its listed fields must still match
        /// Expected, and its id must appear exactly once in order. Only then does it remove each
        /// entry from data, from order and from every layer track. Tracks left empty are removed,
        /// and an orientation is removed only when the add created it and it is now empty.
        /// </summary>
        static void RestoreAdditions(Dictionary<string,object> root, ChangeBackup backup) {
            if (backup.AddedSources == null || backup.AddedSources.Count == 0) return;
            var sceneSource=Obj(Get(State(root),"sceneSource")); var layers=Obj(Get(State(root),"layerMap"));
            if (layers==null) throw new InvalidOperationException("Danh sách layer đã thay đổi; không xóa nhầm nguồn.");
            foreach (var added in backup.AddedSources) {
                var source=Source(root,added.SceneId,added.EntryId); var expected=added.Expected;
                if (source==null || expected==null || Str(Get(source,"type"))!="browser" || Str(Get(source,"id"))!=added.EntryId) throw new InvalidOperationException("Nguồn đã xóa hoặc đổi loại; không hoàn tác nhầm.");
                foreach (var field in new[]{"name","type","track","lock","visualId","visible","payload","clip","effectiveClip","transform","advancedFilters","alwaysTop","deactiveWhenNotShow"}) if (!Same(Get(source,field), Get(expected,field))) throw new InvalidOperationException("Nguồn vừa thêm đã được chỉnh sau đó. Hoàn tác dừng để giữ thay đổi mới.");
                var order=Items(Get(Get(sceneSource,added.SceneId),"order")); if (order==null || order.Count(v=>Str(v)==added.EntryId)!=1) throw new InvalidOperationException("Thứ tự nguồn đã đổi không hợp lệ; không hoàn tác.");
            }
            foreach (var added in backup.AddedSources) {
                var states=Obj(Get(sceneSource,added.SceneId)); Obj(Get(states,"data")).Remove(added.EntryId); states["order"]=Items(Get(states,"order")).Where(v=>Str(v)!=added.EntryId).ToArray();
                foreach (var lane in layers.Values) { var lanes=Obj(lane); if (lanes==null) continue; foreach (var track in lanes.Keys.ToList()) { var values=Items(lanes[track]); if (values==null || !values.Any(v=>Str(v)==added.EntryId)) continue; var filtered=values.Where(v=>Str(v)!=added.EntryId).ToArray(); if (filtered.Length==0) lanes.Remove(track); else lanes[track]=filtered; } }
                if (added.CreatedOrientation && Obj(Get(layers,added.Orientation))!=null && Obj(Get(layers,added.Orientation)).Count==0) layers.Remove(added.Orientation);
            }
        }
    }
}
