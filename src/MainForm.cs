/*
 * Lists the link sources found in a studio scene configuration and lets the user change their
 * size, fit and visibility, or add new links, in one of two modes. In direct mode, requests go to
 * the running Studio's control port through StudioControl.Execute, and FinishLive records the
 * returned references and corrects matching windows. In file mode, the config file is read, a
 * change is prepared, a backup is saved and the new JSON is written through CommitPlan. The busy
 * flag set by RunLive makes the other handlers return early, and the direct flag decides which
 * path each button takes. A two-second timer also polls a show signal and, while watching is on,
 * hands the tracked sources to StudioWindows.Tick.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
namespace VeltaNo.StudioTool {
public class MainForm : Form {
 /// <summary>
 /// RunName is the value name under the per-user Run key: the constructor reads it and SetStartup
 /// writes or deletes it.
 /// </summary>
 const string RunName="VeltaNoStudioSourceTool"; readonly DataGridView grid=new DataGridView(); readonly Label status=new Label(); readonly CheckBox fit=new CheckBox(),watch=new CheckBox(),startup=new CheckBox();
 /// <summary>
 /// states is the per-source tracking passed to StudioWindows.Tick; it is cleared whenever the
 /// tracked sources or the watch setting change, so the next tick starts fresh.
 /// </summary>
 readonly NotifyIcon tray=new NotifyIcon(); readonly System.Windows.Forms.Timer timer=new System.Windows.Forms.Timer(); readonly Dictionary<string,WatchState> states=new Dictionary<string,WatchState>();
 /// <summary>
 /// showEvent is polled with a zero timeout on each timer tick, so signalling it from elsewhere
 /// brings the form forward; InstalledExe is the copy target that SetStartup registers.
 /// </summary>
 readonly EventWaitHandle showEvent; readonly string configPath; static string InstalledExe{get{return Path.Combine(StudioConfig.DataRoot,"app","VeltaNo-Studio-1080.exe");}}
 /// <summary>
 /// direct becomes true only after ConnectStudio sees the port answer; loading stays true until the
 /// end of the constructor, and both check box handlers ignore changes while it is set.
 /// </summary>
 ToolSettings settings; LiveSnapshot liveSnapshot; bool direct, busy, loading=true;
 /// <summary>
 /// background only hides the form once it has been shown and its first load has started.
 /// </summary>
 public MainForm(bool background,EventWaitHandle show):this(background,show,StudioConfig.ConfigPath){}
 /// <summary>
 /// The path is made absolute once; the layout has five rows: a fixed note, a stretching grid, the
 /// options, the buttons and the status line.
 /// </summary>
 public MainForm(bool background,EventWaitHandle show,string sourceConfigPath){configPath=Path.GetFullPath(sourceConfigPath);showEvent=show;Text="VeltaNo · LIVE Studio 1080×1920 · v1.1.0";Width=1220;Height=760;MinimumSize=new Size(1040,660);StartPosition=FormStartPosition.CenterScreen;Font=new Font("Segoe UI",10);Icon=SystemIcons.Application;var l=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=5,Padding=new Padding(16)};l.RowStyles.Add(new RowStyle(SizeType.Absolute,95));l.RowStyles.Add(new RowStyle(SizeType.Percent,100));l.RowStyles.Add(new RowStyle(SizeType.Absolute,102));l.RowStyles.Add(new RowStyle(SizeType.Absolute,105));l.RowStyles.Add(new RowStyle(SizeType.Absolute,78));Controls.Add(l);
 var note=new Label{Dock=DockStyle.Fill,Text="TRỰC TIẾP: dùng Mở / kết nối Studio, rồi chọn nguồn để thêm link, đổi 1080×1920, toàn khung, ẩn/hiện ngay.\nMở Studio qua tool ở mỗi phiên để có kênh điều khiển cục bộ. Tool không tự đóng Studio đang chạy.\nNếu Studio đang mở theo cách cũ: thoát lúc chưa LIVE, rồi mở bằng nút trong tool. Chế độ file cũ vẫn dùng khi Studio đã tắt.\nToàn khung = khớp cả chiều rộng và cao của scene; nguồn khác tỷ lệ có thể bị giãn. Âm thanh nguồn mới mặc định tắt."};l.Controls.Add(note);
 grid.Dock=DockStyle.Fill;grid.AllowUserToAddRows=false;grid.AllowUserToDeleteRows=false;grid.RowHeadersVisible=false;grid.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill;grid.BackgroundColor=Color.White;grid.SelectionMode=DataGridViewSelectionMode.FullRowSelect;grid.MultiSelect=false;grid.Columns.Add(new DataGridViewCheckBoxColumn{Name="Pick",HeaderText="Chọn",FillWeight=10});
 // Each triple is column name, header and fill weight; all of these columns are read-only, so only
 // the Pick check box column is editable.
 foreach(var c in new[]{new[]{"Scene","Scene","25"},new[]{"Name","Nguồn","17"},new[]{"Link","Link (ẩn mã bảo vệ)","70"},new[]{"Size","Đang lưu","23"},new[]{"Mode","Hỗ trợ","22"}})grid.Columns.Add(new DataGridViewTextBoxColumn{Name=c[0],HeaderText=c[1],FillWeight=float.Parse(c[2]),ReadOnly=true});
 // A grid check box edit stays uncommitted until the cell loses focus, so clicks in column 0 are
 // committed at once for the code that reads Cells[0].Value.
 grid.Columns.Add(new DataGridViewTextBoxColumn{Name="Visibility",HeaderText="Hiển thị",FillWeight=12,ReadOnly=true});grid.CellContentClick+=(s,e)=>{if(e.ColumnIndex==0)grid.CommitEdit(DataGridViewDataErrorContexts.Commit);};l.Controls.Add(grid);
 var ops=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false};fit.Text="Canh nguồn vừa scene, giữ tỷ lệ (bỏ chọn nếu muốn giữ vị trí và scale hiện tại)";fit.AutoSize=true;fit.Checked=true;watch.Text="Tự giữ 1080×1920 cho các link đã áp dụng khi tool đang chạy";watch.AutoSize=true;startup.Text="Mở tool chạy nền cùng Windows trên tài khoản này";startup.AutoSize=true;ops.Controls.AddRange(new Control[]{fit,watch,startup});l.Controls.Add(ops);
 // Every button goes through Run except connect, which is asynchronous and goes through RunLive;
 // minimizing only hides the form while the tray icon stays.
 var row=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=true};AsyncButton(row,"Mở / kết nối Studio",ConnectStudio);Button(row,"Tải lại danh sách",Reload);Button(row,"Thêm link",AddLink);Button(row,"Áp dụng 1080×1920",Apply);Button(row,"Toàn khung scene",()=>ChangeSelected("fullscreen"));Button(row,"Ẩn nguồn",()=>ChangeSelected("hide"));Button(row,"Hiện nguồn",()=>ChangeSelected("show"));Button(row,"Hoàn tác file gần nhất",Restore);Button(row,"Thu nhỏ chạy nền",()=>{Hide();tray.ShowBalloonTip(2000,"VeltaNo","Tool đang theo dõi các link đã áp dụng.",ToolTipIcon.Info);});Button(row,"Quyền quản trị",Elevate);l.Controls.Add(row);
 status.Dock=DockStyle.Fill;status.BorderStyle=BorderStyle.FixedSingle;status.Padding=new Padding(8);status.Text="Chưa thay đổi nguồn nào.";l.Controls.Add(status);
 // The exit item closes the form, and FormClosed then stops the timer.
 tray.Icon=Icon;tray.Text="VeltaNo · Giữ nguồn 1080×1920";tray.Visible=true;tray.DoubleClick+=(s,e)=>ShowForm();var m=new ContextMenuStrip();m.Items.Add("Mở công cụ",null,(s,e)=>ShowForm());m.Items.Add("Thoát và dừng theo dõi",null,(s,e)=>Close());tray.ContextMenuStrip=m;
 // The box reflects only whether the Run value exists, not where it points; the key is disposed
 // even if reading it throws.
 settings=StudioConfig.LoadSettings();watch.Checked=settings.Watch;var r=Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");try{startup.Checked=r!=null&&r.GetValue(RunName)!=null;}finally{if(r!=null)r.Dispose();}
 watch.CheckedChanged+=(s,e)=>{if(!loading)Run(()=>{settings.Watch=watch.Checked;StudioConfig.SaveSettings(settings);states.Clear();});};startup.CheckedChanged+=(s,e)=>{if(!loading)Run(SetStartup);};
 // The show signal is checked before the busy test so the form can be raised during a live
 // request, while the watch work waits; any exception becomes a fixed status message.
 timer.Interval=2000;timer.Tick+=(s,e)=>{if(showEvent.WaitOne(0))ShowForm();if(busy)return;try{if(settings.Watch)status.Text=(direct?"Kết nối trực tiếp · ":"")+StudioWindows.Tick(settings,states);}catch{status.Text="Chưa đọc được cấu hình Studio. Bấm tải lại khi ứng dụng đã sẵn sàng.";}};timer.Start();
 // If the saved control port already answers, the first show connects directly; otherwise it loads
 // in file mode. The tray icon is disposed on close so it does not linger.
 Shown+=(s,e)=>{if(StudioControl.PortReady(settings.ControlPort))RunLive(ConnectStudio);else Run(Reload);if(background)Hide();};FormClosed+=(s,e)=>{timer.Stop();tray.Visible=false;tray.Dispose();};loading=false;
 }
 /// <summary>
 /// The form is found at click time because this method is static; Run then skips the handler while
 /// busy and reports exceptions.
 /// </summary>
 static void Button(FlowLayoutPanel panel,string text,Action handler){var b=new Button{Text=text,AutoSize=true,Height=35,Padding=new Padding(7,3,7,3)};b.Click+=(s,e)=>{var f=panel.FindForm() as MainForm;if(f!=null)f.Run(handler);};panel.Controls.Add(b);}
 static void AsyncButton(FlowLayoutPanel panel,string text,Func<Task> handler){var b=new Button{Text=text,AutoSize=true,Height=35,Padding=new Padding(7,3,7,3)};b.Click+=(s,e)=>{var f=panel.FindForm() as MainForm;if(f!=null)f.RunLive(handler);};panel.Controls.Add(b);}
 /// <summary>
 /// This is async void, so the caller continues at the first await. While busy, the grid and both
 /// check boxes are disabled. InvalidOperationException and InvalidDataException messages are shown
 /// as they are; anything else gets a generic text that advises reloading rather than adding again,
 /// because the request may already have reached Studio.
 /// </summary>
 async void RunLive(Func<Task> action){if(busy)return;busy=true;grid.Enabled=watch.Enabled=startup.Enabled=false;status.Text="Đang trao đổi trực tiếp với Studio…";try{await action();}catch(Exception ex){status.Text=ex is InvalidOperationException||ex is InvalidDataException?ex.Message:"Chưa xác nhận được kết quả. Tải lại danh sách trước khi thử lại; không tự thêm nguồn lần nữa.";MessageBox.Show(this,status.Text,"VeltaNo",MessageBoxButtons.OK,MessageBoxIcon.Information);}finally{busy=false;grid.Enabled=watch.Enabled=startup.Enabled=true;}}
 /// <summary>
 /// When Studio is not running, it is started through StartStudio and the returned port is saved.
 /// When it is running but the port does not answer, it was opened without the control channel, and
 /// this refuses rather than closing it. The loop then waits up to 60 × 500 ms = 30 seconds for the
 /// port. Direct is set only once the port answers, so a failed connect leaves later actions in
 /// file mode.
 /// </summary>
 async Task ConnectStudio(){direct=false;if(!StudioConfig.StudioRunning()){settings.ControlPort=StudioControl.StartStudio();StudioConfig.SaveSettings(settings);}else if(!StudioControl.PortReady(settings.ControlPort))throw new InvalidOperationException("Studio đang mở theo cách cũ hoặc có quyền cao hơn. Nếu chưa bật điều khiển: thoát lúc chưa LIVE rồi mở bằng nút này. Nếu Studio chạy Admin: dùng Quyền quản trị trên tool.");for(int i=0;i<60&&!StudioControl.PortReady(settings.ControlPort);i++)await Task.Delay(500);if(!StudioControl.PortReady(settings.ControlPort))throw new InvalidOperationException("Studio chưa mở kênh điều khiển sau 30 giây. Đợi Studio mở xong rồi bấm kết nối lại.");direct=true;await ReloadLive();}
 /// <summary>
 /// Each request carries its operation and a fresh jobId; the "N" format gives 32 hex digits with
 /// no hyphens.
 /// </summary>
 Dictionary<string,object> Request(string op){return new Dictionary<string,object>{{"op",op},{"jobId",Guid.NewGuid().ToString("N")}};}
 /// <summary>
 /// The scan runs on the thread pool, and its reply is converted to JSON and then deserialized into
 /// LiveSnapshot. Missing rows or scenes raise InvalidDataException, so RunLive shows the message
 /// text.
 /// </summary>
 async Task ReloadLive(){var request=Request("scan");var reply=await Task.Run(()=>StudioControl.Execute(settings.ControlPort,request));liveSnapshot=StudioConfig.Serializer().Deserialize<LiveSnapshot>(StudioConfig.Json(reply));if(liveSnapshot.Rows==null||liveSnapshot.Scenes==null)throw new InvalidDataException("Studio chưa trả danh sách nguồn.");RenderRows(liveSnapshot.Rows);status.Text="TRỰC TIẾP · "+liveSnapshot.Rows.Count+" nguồn. Chọn nguồn thuộc scene đang mở trong Studio; không cần đóng/mở lại để áp dụng.";}
 /// <summary>
 /// Unlike RunLive, this does not set busy, and it also passes IOException messages straight
 /// through.
 /// </summary>
 void Run(Action action){if(busy)return;try{action();}catch(Exception ex){status.Text=ex is InvalidOperationException||ex is InvalidDataException||ex is IOException?ex.Message:"Không thực hiện được. Kiểm tra quyền ghi hoặc tải lại cấu hình.";MessageBox.Show(this,status.Text,"VeltaNo",MessageBoxButtons.OK,MessageBoxIcon.Information);}}
 void ShowForm(){Show();WindowState=FormWindowState.Normal;Activate();}
 /// <summary>
 /// In direct mode with Studio still running, this only starts the live reload and returns;
 /// otherwise it drops direct mode and scans the file. The status counts all link rows and the
 /// Supported ones separately.
 /// </summary>
 void Reload(){if(busy)return;if(direct&&StudioConfig.StudioRunning()){RunLive(ReloadLive);return;}direct=false;if(!File.Exists(configPath))throw new InvalidOperationException("Chưa tìm thấy cấu hình LIVE Studio. Mở Studio và tạo scene rồi thử lại.");var rows=StudioConfig.Scan(StudioConfig.Parse(File.ReadAllText(configPath)));RenderRows(rows);status.Text="CHẾ ĐỘ FILE · "+rows.Count+" nguồn link; "+rows.Count(r=>r.Supported)+" nguồn VeltaNo. Bản lưu lúc "+File.GetLastWriteTime(configPath).ToString("HH:mm:ss")+". Dùng Mở / kết nối Studio để điều khiển trực tiếp.";}
 /// <summary>
 /// Keys of ticked rows are gathered before clearing so ticks survive a re-render. A row is enabled
 /// only if it is Supported and, in direct mode, belongs to the current scene; it is ticked only if
 /// it is enabled and was ticked before or matches a tracked source by SceneId and EntryId.
 /// Example: in direct mode with current scene A, a ticked supported row from scene B comes back
 /// grey, read-only and unticked.
 /// </summary>
 void RenderRows(List<SourceRow> rows){var selected=new HashSet<string>(grid.Rows.Cast<DataGridViewRow>().Where(r=>true.Equals(r.Cells[0].Value)).Select(r=>((SourceRow)r.Tag).Key));grid.Rows.Clear();foreach(var row in rows){var on=row.Supported&&(!direct||row.SceneId==liveSnapshot.CurrentScene);var idx=grid.Rows.Add(on&&(selected.Contains(row.Key)||settings.Sources.Any(s=>s.SceneId==row.SceneId&&s.EntryId==row.EntryId)),row.SceneName,row.Name,row.DisplayUrl,row.Width+"×"+row.Height+(row.Custom?" · tùy chỉnh":" · mặc định"),row.LinkStatus,row.Visible?"Hiện":"Ẩn");grid.Rows[idx].Tag=row;if(!on){grid.Rows[idx].Cells[0].ReadOnly=true;grid.Rows[idx].DefaultCellStyle.ForeColor=Color.Gray;}}}
 /// <summary>
 /// Direct mode reuses the live "resolution" operation. File mode commits any pending tick, calls
 /// EnsureClosed before reading, and unlike Selected accepts an empty pick list.
 /// </summary>
 void Apply(){if(busy)return;if(direct){ChangeSelected("resolution");return;}grid.EndEdit();StudioConfig.EnsureClosed();var picked=grid.Rows.Cast<DataGridViewRow>().Where(r=>true.Equals(r.Cells[0].Value)).Select(r=>((SourceRow)r.Tag).Key).ToList();var before=File.ReadAllText(configPath);var plan=StudioConfig.Prepare(before,picked,fit.Checked,settings,configPath);CommitPlan(before,plan,"Đã lưu nguồn 1080×1920. Mở lại Studio hoặc dùng kết nối trực tiếp cho lần sau.");}
 /// <summary>
 /// The backup is renamed to .pending while the config is written and renamed back afterwards, so
 /// if Commit throws it keeps the suffix. Settings come from the plan but keep the box's watch
 /// state. The status set by Reload is then replaced by the message and backup path.
 /// </summary>
 void CommitPlan(string before,PreparedChange plan,string message){var backup=StudioConfig.SaveBackup(plan.Backup,Path.Combine(StudioConfig.DataRoot,"backups"));var pending=backup+".pending";File.Move(backup,pending);StudioConfig.Commit(configPath,before,plan.Json);File.Move(pending,backup);settings=plan.Settings;settings.Watch=watch.Checked;StudioConfig.SaveSettings(settings);states.Clear();Reload();status.Text=message+" Bản hoàn tác đã mã hóa tại "+backup;}
 /// <summary>
 /// Disabled rows have read-only check boxes, so the result holds only ticked, enabled rows; an
 /// empty selection throws before any change.
 /// </summary>
 List<SourceRow> Selected(){grid.EndEdit();var rows=grid.Rows.Cast<DataGridViewRow>().Where(r=>true.Equals(r.Cells[0].Value)).Select(r=>(SourceRow)r.Tag).ToList();if(rows.Count==0)throw new InvalidOperationException("Tích chọn ít nhất một nguồn VeltaNo.");return rows;}
 /// <summary>
 /// Rows are captured before RunLive so the live call uses the selection made at click time. In
 /// file mode, every operation except "fullscreen" goes through PrepareVisibility with show set by
 /// op == "show".
 /// </summary>
 void ChangeSelected(string op){if(busy)return;var rows=Selected();if(direct){RunLive(()=>ChangeLive(op,rows));return;}StudioConfig.EnsureClosed();var before=File.ReadAllText(configPath);var plan=op=="fullscreen"?StudioConfig.PrepareFullscreen(before,rows.Select(r=>r.Key),settings,configPath):StudioConfig.PrepareVisibility(before,rows.Select(r=>r.Key),op=="show",settings,configPath);CommitPlan(before,plan,"Đã lưu "+(op=="fullscreen"?"toàn khung scene":op=="show"?"hiện nguồn":"ẩn nguồn")+". Mở lại Studio để áp dụng.");}
 /// <summary>
 /// Each source is identified by its EntryId and UrlHash together, sent with the current scene and
 /// the fit choice.
 /// </summary>
 async Task ChangeLive(string op,List<SourceRow> rows){var request=Request(op);request["sceneId"]=liveSnapshot.CurrentScene;request["sources"]=rows.Select(r=>new{r.EntryId,r.UrlHash}).ToArray();request["fit"]=fit.Checked;var reply=await Task.Run(()=>StudioControl.Execute(settings.ControlPort,request));await FinishLive(reply);}
 /// <summary>
 /// Returned refs replace tracked sources with the same SceneId and EntryId, and are then matched
 /// to windows by Marker for up to 16 scans, with a 250 ms pause after each scan that leaves work,
 /// so about 4 s at most. Exactly one match is corrected; several matches, or a Correct failure,
 /// drop the source with a note. Later notes overwrite earlier ones, and anything still pending
 /// gets the unloaded-window text.
 /// </summary>
 async Task FinishLive(Dictionary<string,object> result){var refs=StudioConfig.Serializer().Deserialize<List<SourceRef>>(StudioConfig.Json(StudioConfig.Get(result,"refs")??new object[0]));var viewportDetail="";if(refs.Count>0){settings.Sources=settings.Sources.Where(s=>!refs.Any(r=>r.SceneId==s.SceneId&&r.EntryId==s.EntryId)).Concat(refs).ToList();StudioConfig.SaveSettings(settings);states.Clear();var pending=new List<SourceRef>(refs);for(int attempt=0;attempt<16&&pending.Count>0;attempt++){var windows=StudioWindows.Find();foreach(var source in pending.ToList()){var matches=windows.Where(w=>w.Marker==source.Marker).ToList();if(matches.Count>1){viewportDetail="Có nhiều cửa sổ trùng mã nguồn; tải lại danh sách để kiểm tra.";pending.Remove(source);continue;}if(matches.Count==1){try{StudioWindows.Correct(matches[0],true);pending.Remove(source);}catch(InvalidOperationException ex){viewportDetail=ex.Message;pending.Remove(source);}}}if(pending.Count>0)await Task.Delay(250);}if(pending.Count>0)viewportDetail="Nguồn chưa tải xong cửa sổ. Tích Tự giữ 1080×1920 để tiếp tục kiểm tra, hoặc bấm áp dụng lại sau khi nguồn nạp xong.";}await ReloadLive();status.Text=StudioConfig.Str(StudioConfig.Get(result,"message"))+" "+(viewportDetail.Length>0?"Viewport chưa xác nhận: "+viewportDetail:"Lệnh trực tiếp dùng Undo trong Studio để hoàn tác; tool không ghi services.json.");}
 /// <summary>
 /// Direct mode offers only the current scene and normalizes the URL here; file mode lists every
 /// parsed scene and passes form.Url to PrepareAdd as entered.
 /// </summary>
 void AddLink(){if(busy)return;var scenes=direct?liveSnapshot.Scenes.Where(s=>s.Id==liveSnapshot.CurrentScene).ToList():StudioConfig.Scenes(StudioConfig.Parse(File.ReadAllText(configPath)));using(var form=new AddLinkForm(scenes)){if(form.ShowDialog(this)!=DialogResult.OK)return;if(direct){var request=Request("add");request["sceneId"]=form.SceneId;request["name"]=form.SourceName;request["url"]=StudioConfig.NormalizeUrl(form.Url);request["visible"]=form.VisibleSource;request["audio"]=form.Audio;RunLive(async()=>{var reply=await Task.Run(()=>StudioControl.Execute(settings.ControlPort,request));await FinishLive(reply);});return;}StudioConfig.EnsureClosed();var before=File.ReadAllText(configPath);var plan=StudioConfig.PrepareAdd(before,form.SceneId,form.SourceName,form.Url,form.VisibleSource,form.Audio,settings,configPath);CommitPlan(before,plan,"Đã thêm link vào scene. Mở lại Studio để xem nguồn mới.");}}
 /// <summary>
 /// This is refused while direct and running. Otherwise it restores the newest backup-*.bin by UTC
 /// write time, takes that backup's earlier settings or defaults, and syncs the watch box. Renaming
 /// the file with .restored stops it from matching the pattern again.
 /// </summary>
 void Restore(){if(busy)return;if(direct&&StudioConfig.StudioRunning())throw new InvalidOperationException("Đang điều khiển trực tiếp: dùng Undo trong Studio để hoàn tác lệnh vừa thực hiện. Bản hoàn tác file chỉ áp dụng khi Studio đã tắt.");StudioConfig.EnsureClosed();var dir=Path.Combine(StudioConfig.DataRoot,"backups");var file=Directory.Exists(dir)?Directory.GetFiles(dir,"backup-*.bin").OrderByDescending(p=>File.GetLastWriteTimeUtc(p)).FirstOrDefault():null;if(file==null)throw new InvalidOperationException("Chưa có bản hoàn tác trên tài khoản Windows này.");var backup=StudioConfig.ReadBackup(file);var before=File.ReadAllText(configPath);var restored=StudioConfig.Restore(before,backup,configPath);StudioConfig.Commit(configPath,before,restored);settings=backup.BeforeSettings??new ToolSettings();StudioConfig.SaveSettings(settings);states.Clear();watch.Checked=settings.Watch;File.Move(file,file+".restored");Reload();status.Text="Đã hoàn tác các trường tool chỉnh; các cài đặt khác được giữ nguyên.";}
 /// <summary>
 /// The running executable is copied over InstalledExe unless it already runs from there (paths
 /// compared case-insensitively). The Run value quotes the path and adds --background; unticking
 /// deletes the value without throwing when it is absent.
 /// </summary>
 void SetStartup(){using(var key=Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")){if(startup.Checked){Directory.CreateDirectory(Path.GetDirectoryName(InstalledExe));if(!string.Equals(Application.ExecutablePath,InstalledExe,StringComparison.OrdinalIgnoreCase))File.Copy(Application.ExecutablePath,InstalledExe,true);key.SetValue(RunName,"\""+InstalledExe+"\" --background");}else key.DeleteValue(RunName,false);}status.Text=startup.Checked?"Đã bật tự mở cùng Windows; công cụ chạy theo quyền của tài khoản đăng nhập.":"Đã tắt tự mở cùng Windows. Tool hiện tại vẫn chạy tới khi thoát.";}
 /// <summary>
 /// Otherwise this relaunches through the shell's runas verb with --wait and closes. If the
 /// elevation prompt is declined, Process.Start throws, Run reports the error, and this instance
 /// stays open because Close is never reached.
 /// </summary>
 void Elevate(){var p=new WindowsPrincipal(WindowsIdentity.GetCurrent());if(p.IsInRole(WindowsBuiltInRole.Administrator)){status.Text="Tool đang có quyền quản trị.";return;}var info=new ProcessStartInfo(Application.ExecutablePath,"--wait"){UseShellExecute=true,Verb="runas",WorkingDirectory=Path.GetDirectoryName(Application.ExecutablePath)};Process.Start(info);Close();}
}
}
