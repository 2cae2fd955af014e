using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace VeltaNo.StudioTool
{
    /// <summary>
    /// Modal dialog that gathers the scene, source name, overlay link and two flags for a new
    /// source; the caller reads the public properties once the dialog returns OK.
    /// </summary>
    public class AddLinkForm : Form
    {
        /// <summary>
        /// The cast assumes a selected SceneRow. The Add handler only sets OK when a scene is
        /// selected, so reading this after an OK result finds one.
        /// </summary>
        public string SceneId { get { return ((SceneRow)scene.SelectedItem).Id; } }
        public string SourceName { get { return name.Text.Trim(); } }
        public string Url { get { return url.Text.Trim(); } }
        public bool VisibleSource { get { return visible.Checked; } }
        public bool Audio { get { return audio.Checked; } }
        private readonly ComboBox scene = new ComboBox();
        private readonly TextBox name = new TextBox();
        private readonly TextBox url = new TextBox();
        private readonly CheckBox visible = new CheckBox();
        private readonly CheckBox audio = new CheckBox();
        public AddLinkForm(List<SceneRow> scenes)
        {
            Text = "Thêm link Overlay vào Studio"; Width = 700; Height = 385; MinimumSize = new Size(590, 385);
            StartPosition = FormStartPosition.CenterParent; Font = new Font("Segoe UI", 10f); MinimizeBox = false; MaximizeBox = false;
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 9, Padding = new Padding(16) };
            Controls.Add(root);
            root.Controls.Add(new Label { Text = "Scene nhận nguồn (trực tiếp: scene đang mở)", AutoSize = true });
            scene.Dock = DockStyle.Fill; scene.DropDownStyle = ComboBoxStyle.DropDownList; scene.DataSource = scenes;
            root.Controls.Add(scene);
            root.Controls.Add(new Label { Text = "Tên nguồn", AutoSize = true });
            name.Text = "VeltaNo Overlay"; name.Dock = DockStyle.Fill; root.Controls.Add(name);
            root.Controls.Add(new Label { Text = "Link VeltaNo đầy đủ, kèm mã bảo vệ nếu có", AutoSize = true });
            // The link is masked by default because it may carry a protection code.
            url.Dock = DockStyle.Fill; url.UseSystemPasswordChar = true; root.Controls.Add(url);
            var flags = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
            var reveal = new CheckBox { Text = "Hiện link để kiểm tra", AutoSize = true };
            // Checking the reveal box clears the mask so the link can be checked; unchecking masks
            // it again.
            reveal.CheckedChanged += delegate { url.UseSystemPasswordChar = !reveal.Checked; };
            visible.Text = "Hiện nguồn"; visible.Checked = true; visible.AutoSize = true;
            // Audio stays unchecked by default, so the new source does not play sound alongside
            // other sources unless the user asks.
            audio.Text = "Phát âm thanh nguồn"; audio.AutoSize = true;
            flags.Controls.AddRange(new Control[] { reveal, visible, audio });
            root.Controls.Add(flags);
            root.Controls.Add(new Label { Text = "Nguồn mới 1080×1920, khớp toàn scene. Âm thanh mặc định tắt để tránh phát trùng.", AutoSize = true });
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
            var add = new Button { Text = "Thêm link", AutoSize = true };
            add.Click += delegate {
                // Fields are validated on trimmed text: the name must be 1–100 characters and the
                // link at most 8192 characters and accepted by StudioConfig.Supported. For
                // example, a name of "   " trims to length 0 and is rejected. Returning without
                // setting DialogResult keeps the dialog open for correction.
                if (scene.SelectedItem == null || !StudioConfig.Supported(Url) || Url.Length > 8192 || SourceName.Length == 0 || SourceName.Length > 100) { MessageBox.Show(this, "Chọn scene, tên nguồn và link Overlay VeltaNo hợp lệ.", "VeltaNo"); return; }
                // Setting DialogResult on a modal form closes it and hands OK to the caller.
                DialogResult = DialogResult.OK;
            };
            // Cancel closes the dialog through its DialogResult alone, with no handler.
            var cancel = new Button { Text = "Hủy", AutoSize = true, DialogResult = DialogResult.Cancel };
            buttons.Controls.AddRange(new Control[] { add, cancel });
            // Enter runs the same validating Add handler, and Esc cancels.
            root.Controls.Add(buttons); AcceptButton = add; CancelButton = cancel;
        }
    }
    /// <summary>
    /// Entry point that allows one running copy per user and asks an existing copy to show itself.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            // The user's SID goes into both kernel object names so each Windows user gets a
            // separate single-copy lock and show signal. Mono has no SID, so the user's name
            // stands in there.
            string sid; try { sid = WindowsIdentity.GetCurrent().User.Value; } catch (NotImplementedException) { sid = Environment.UserName; } bool owner;
            // The mutex starts unowned; ownership comes only from the WaitOne call below.
            using (var mutex = new Mutex(false, @"Local\VeltaNo-StudioTool-" + sid, out owner))
            using (var show = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\VeltaNo-StudioTool-Show-" + sid))
            {
                var got = false;
                // With --wait, the process waits up to 10 seconds for a running copy to exit;
                // otherwise it checks once without waiting. An abandoned mutex still passes
                // ownership to this thread, so it counts as acquired.
                try { got = mutex.WaitOne(args.Contains("--wait") ? 10000 : 0); } catch (AbandonedMutexException) { got = true; }
                // Another copy holds the lock, so this process signals that copy to show its
                // window and exits.
                if (!got) { show.Set(); return; }
                // The show event goes to MainForm so the running copy can react to later launches.
                // The mutex is released in finally on the same thread that acquired it.
                try { Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new MainForm(args.Contains("--background"), show)); }
                catch { MessageBox.Show("Không mở được công cụ. Cấu hình cục bộ có thể hỏng hoặc Windows chặn quyền truy cập.", "VeltaNo"); }
                finally { mutex.ReleaseMutex(); }
            }
        }
    }
}
