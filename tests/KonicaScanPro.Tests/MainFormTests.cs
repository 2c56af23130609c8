using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace KonicaScanPro.Tests
{
    /// <summary>
    /// MainForm under Xvfb, over a saved config whose copier is the stand-in on 127.0.0.1. Its
    /// dialogs are answered by a timer: message boxes with Answer, the rename prompt with
    /// PromptAnswer; their captions are kept in Dialogs.
    /// </summary>
    public sealed class MainFormTests : IDisposable
    {
        private readonly TestEnv _env = new TestEnv();
        private readonly List<string> _dialogs = new List<string>();
        private readonly HashSet<Form> _answered = new HashSet<Form>();
        private DialogResult _answer = DialogResult.Yes;
        private string _promptAnswer;
        private MainForm _form;
        private System.Windows.Forms.Timer _timer;

        private string ConfigPath => Path.Combine(_env.Dir, "config", "KonicaScanPro", "config.xml");

        private void Open(string options = "", bool show = true, bool startMinimized = false)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            Directory.CreateDirectory(_env.ScanFolder);
            File.WriteAllText(ConfigPath, "<AppConfig><CopierIp>127.0.0.1</CopierIp><ScanFolder>" + _env.ScanFolder + "</ScanFolder>" + options + "</AppConfig>");
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            _form = new MainForm(startMinimized);
            _timer = new System.Windows.Forms.Timer { Interval = 200 };
            _timer.Tick += (s, e) => AnswerDialogs();
            _timer.Start();
            if (!show) return;
            _env.StartCopier();
            _form.Show();
            WaitUntil(() => Get<ListView>("_lvDiag").Items.Count == 7 && Get<Button>("_btnRunDiag").Enabled);
        }

        private void AnswerDialogs()
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal && _answered.Add(f)).ToList())
            {
                _dialogs.Add(f.Text);
                TextBox box = f.Controls.OfType<TextBox>().FirstOrDefault();
                if (box != null) box.Text = _promptAnswer ?? "";
                f.DialogResult = box == null ? _answer : DialogResult.OK;
            }
        }

        private T Get<T>(string field)
        {
            return (T)typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_form);
        }

        private void Run(string method, params object[] args)
        {
            var task = typeof(MainForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_form, args) as Task;
            if (task == null) return;
            WaitUntil(() => task.IsCompleted);
            task.GetAwaiter().GetResult();
        }

        private static void WaitUntil(Func<bool> done, int seconds = 40)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!done())
            {
                Assert.True(DateTime.Now < end, "Timed out");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        private ListViewItem[] Scans => Get<ListView>("_lvScans").Items.Cast<ListViewItem>().ToArray();
        private string Status => Get<ToolStripStatusLabel>("_lblStatus").Text;

        public void Dispose()
        {
            _timer?.Dispose();
            if (_form != null && !_form.IsDisposed)
            {
                Get<NotifyIcon>("_trayIcon").Visible = false;
                _form.Dispose();
            }
            _env.Dispose();
        }

        [Fact]
        public void Start_ListsTheCopiersEntries_AndRunsTheChecks()
        {
            Open();
            Assert.Equal(3, Get<TabControl>("_tabs").TabPages.Count);
            var combo = Get<ComboBox>("_cmbTargetEntry");
            Assert.Equal(3, combo.Items.Count);
            Assert.StartsWith("#1 SCAN-KETOAN", combo.Items[1].ToString());
            Assert.Equal(0, combo.SelectedIndex);
            Assert.Contains("bizhub C300i", Get<Label>("_lblCopierModel").Text);
            Assert.Equal("Chẩn đoán xong: 2 lỗi, 2 cảnh báo.", Status);
        }

        [Fact]
        public void StartMinimized_HidesTheWindowOnceLoaded()
        {
            Open(startMinimized: true);
            WaitUntil(() => !_form.Visible);
            Assert.False(_form.ShowInTaskbar);
        }

        [Fact]
        public void Options_AreKeptAtStart_AndAClickSavesThatBox()
        {
            WindowsSetupService.SetAutoStart(true, Application.ExecutablePath);
            Open("<PlaySoundOnNewScan>false</PlaySoundOnNewScan>", show: false);
            Assert.DoesNotContain("<NotifyOnNewScan>", File.ReadAllText(ConfigPath));
            Assert.False(Get<CheckBox>("_chkSound").Checked);
            Assert.True(Get<CheckBox>("_chkNotify").Checked && Get<CheckBox>("_chkAutoStart").Checked && Get<CheckBox>("_chkAutoSync").Checked && Get<CheckBox>("_chkMinToTray").Checked);
            Assert.True(WindowsSetupService.IsAutoStartEnabled());

            Get<CheckBox>("_chkAutoStart").Checked = false;
            AppConfig cfg = AppConfig.Load();
            Assert.False(WindowsSetupService.IsAutoStartEnabled() || cfg.AutoStartWithWindows || cfg.PlaySoundOnNewScan);
            Assert.True(cfg.NotifyOnNewScan && cfg.AutoSyncOnNetworkChange && cfg.MinimizeToTrayOnClose);
        }

        [Fact]
        public void Discover_FillsTheCopierFoundOnTheLoopbackSubnet()
        {
            Open();
            Get<TextBox>("_txtCopierIp").Text = "127.0.0.9";
            Get<ComboBox>("_cmbTargetEntry").Items.Clear();
            TestEnv.WarmThreadPool();
            Run("DiscoverCopiersAsync");
            Assert.Equal("127.0.0.1", Get<TextBox>("_txtCopierIp").Text);
            Assert.Equal(3, Get<ComboBox>("_cmbTargetEntry").Items.Count);
        }

        [Fact]
        public void PickingAnEntry_FillsItsFields_AndTheAccountSwitchFillsTheUser()
        {
            // The saved entry number selects #1 once the book is loaded.
            Open("<EntryNumber>1</EntryNumber>");
            Assert.Equal(1, Get<ComboBox>("_cmbTargetEntry").SelectedIndex);
            Assert.Equal("SCAN-KETOAN", Get<TextBox>("_txtEntryName").Text);
            Assert.Equal("ketoan", Get<TextBox>("_txtSmbUser").Text);
            Assert.True(Get<RadioButton>("_radCurrentUser").Checked && Get<CheckBox>("_chkKeepOldPass").Checked);

            Get<RadioButton>("_radDedicatedUser").Checked = true;
            Assert.Equal("scan", Get<TextBox>("_txtSmbUser").Text);
            string pass = Get<TextBox>("_txtSmbPass").Text;
            Assert.True(pass.Length >= 12 && pass != "123456");
            Assert.False(Get<CheckBox>("_chkKeepOldPass").Enabled);
        }

        [Fact]
        public void OneClickSetup_SharesTheFolder_RegistersThePc_AndSavesTheConfig()
        {
            Open();
            Get<RadioButton>("_radDedicatedUser").Checked = true;
            Get<Button>("_btnRunSetup").PerformClick();
            WaitUntil(() => _dialogs.Count > 0 && Get<Button>("_btnRunSetup").Enabled);

            Assert.Equal(new[] { "Hoàn tất 1-Click" }, _dialogs);
            Assert.Equal("Scan|" + _env.ScanFolder + "|scan,FULL\n", _env.Windows("shares"));
            Assert.Equal(Environment.MachineName, (string)_env.Entry(2).Descendants("Host").Single());
            AppConfig cfg = AppConfig.Load();
            Assert.Equal(2, cfg.EntryNumber);
            Assert.True(cfg.UseDedicatedScanUser);
            Assert.Equal(2, Get<ComboBox>("_cmbTargetEntry").SelectedIndex);
        }

        [Fact]
        public void OneClickSetup_StopsOnAMissingField_ADeclinedEmptyPassword_OrAWindowsFailure()
        {
            Open();
            Get<TextBox>("_txtShareName").Text = "";
            Run("RunOneClickSetupAsync");
            Get<TextBox>("_txtShareName").Text = "Scan";
            _answer = DialogResult.No;
            Run("RunOneClickSetupAsync");
            string file = Path.Combine(_env.Dir, "file");
            File.WriteAllText(file, "");
            Get<TextBox>("_txtScanFolder").Text = Path.Combine(file, "Scan");
            _answer = DialogResult.Yes;
            Run("RunOneClickSetupAsync");

            Assert.Equal(new[] { "Thiếu thông tin", "Cảnh báo mật khẩu trống", "Cảnh báo mật khẩu trống", "Lỗi cấu hình Windows" }, _dialogs);
            Assert.Equal("", _env.Windows("shares"));
            Assert.Null(_env.Entry(2));
            Assert.Equal(0, AppConfig.Load().EntryNumber);
        }

        [Fact]
        public void OpenScanFolder_AndTheGuide()
        {
            Open();
            Run("OpenScanFolder");
            WaitUntil(() => _env.Windows("opened") != "");
            Assert.Equal(_env.ScanFolder + "\n", _env.Windows("opened"));

            // README.md lies beside the exe; Mono cannot open it with the shell, which is a
            // different message from "no guide found".
            Run("OpenGuideFile");
            Assert.DoesNotContain("Hướng dẫn", _dialogs);
        }

        [Fact]
        public void ScanList_ShowsTheNewest100Files()
        {
            Open(show: false);
            for (int i = 0; i <= 100; i++)
            {
                string path = Path.Combine(_env.ScanFolder, "scan" + i + ".pdf");
                File.WriteAllText(path, new string('x', i));
                File.SetLastWriteTime(path, new DateTime(2026, 1, 1).AddMinutes(i));
            }
            Run("RefreshScanList");

            Assert.Equal(100, Scans.Length);
            Assert.Equal(new[] { "scan100.pdf", "01/01/2026 01:40:00", "100 B", "PDF" }, Scans[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text));
            Assert.DoesNotContain(Scans, s => s.Text == "scan0.pdf");
        }

        [Fact]
        public void NewScan_IsListedAndAnnounced_TemporaryFilesAreNot()
        {
            Open();
            File.WriteAllText(Path.Combine(_env.ScanFolder, "~scan.tmp"), "x");
            string path = Path.Combine(_env.ScanFolder, "hoadon.pdf");
            File.WriteAllText(path, "x");

            WaitUntil(() => Status == "Vừa nhận bản scan mới: hoadon.pdf");
            Assert.Contains(Scans, s => s.Text == "hoadon.pdf");
            Assert.Equal(path, Get<NotifyIcon>("_trayIcon").Tag);
        }

        [Fact]
        public void RenameAndDelete_TheSelectedScan()
        {
            Open();
            Get<TabControl>("_tabs").SelectedIndex = 1;
            File.WriteAllText(Path.Combine(_env.ScanFolder, "a.pdf"), "x");
            Run("RefreshScanList");
            // Selected again before each step: the watcher's refresh of the list clears it.
            Scans[0].Selected = true;
            _promptAnswer = "a";
            Run("RenameSelectedScan");
            Assert.Equal("a.pdf", Assert.Single(Directory.GetFiles(_env.ScanFolder).Select(Path.GetFileName)));

            _promptAnswer = "hop-dong";
            Scans[0].Selected = true;
            Run("RenameSelectedScan");
            Assert.Equal("hop-dong.pdf", Assert.Single(Scans).Text);

            Scans[0].Selected = true;
            _answer = DialogResult.No;
            Run("DeleteSelectedScan");
            Assert.Single(Scans);
            _answer = DialogResult.Yes;
            Scans[0].Selected = true;
            Run("DeleteSelectedScan");
            Assert.Empty(Directory.GetFiles(_env.ScanFolder));
            Assert.Empty(Scans);
        }

        [Fact]
        public void FixEverything_RunsTheSetupThenTheChecks()
        {
            Open();
            Get<TabControl>("_tabs").SelectedIndex = 2;
            Get<Button>("_btnAutoFix").PerformClick();
            WaitUntil(() => Status.StartsWith("Tất cả 7/7"));

            Assert.Contains("Hoàn tất 1-Click", _dialogs);
            Assert.Equal(2, Get<TabControl>("_tabs").SelectedIndex);
            Assert.All(Get<ListView>("_lvDiag").Items.Cast<ListViewItem>(), item => Assert.Equal("✅ Đạt", item.Text));
        }

        [Fact]
        public void Tray_CloseHidesTheWindow_OpenRestoresIt_ExitCloses()
        {
            Open();
            ToolStripItemCollection menu = Get<NotifyIcon>("_trayIcon").ContextMenuStrip.Items;
            _form.Close();
            Assert.False(_form.Visible);
            Assert.False(_form.IsDisposed);

            menu[0].PerformClick();
            Assert.True(_form.Visible && _form.ShowInTaskbar);

            menu[3].PerformClick();
            Assert.True(_form.IsDisposed);
        }

        [Fact]
        public void NetworkChange_InIpMode_WritesTheNewIpIntoTheEntry()
        {
            Open("<UseHostname>false</UseHostname><EntryNumber>1</EntryNumber>");
            typeof(MainForm).GetField("_lastKnownIp", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(_form, "10.0.0.7");
            Run("OnNetworkAddressChanged", null, EventArgs.Empty);
            WaitUntil(() => Get<TextBox>("_txtLog").Text.Contains("Đã TỰ ĐỘNG đồng bộ IP mới (127.0.0.1)"));

            var entry = _env.Entry(1);
            Assert.Equal("127.0.0.1", (string)entry.Descendants("Host").Single());
            Assert.Equal("ketoan", (string)entry.Descendants("User").Single());
            Assert.Equal("true", (string)entry.Element("WellUse"));
        }
    }
}
