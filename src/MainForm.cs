/*
 * Builds the main window of a scan-to-PC helper with three tabs: setup, received scans and
 * diagnostics. The setup tab turns its fields into a SetupRequest. That request configures
 * Windows, in this process when it already has admin rights or in an elevated copy of the program,
 * and then writes an SMB destination into the copier's address book. The chosen values go into
 * AppConfig, which also drives a FileSystemWatcher on the scan folder that refreshes the list and
 * can notify, play a sound or open new files. A network-change handler can push the PC's new LAN
 * IP to the saved copier entry. Background work returns to the UI thread through BeginInvoke,
 * AppendLog or SetStatus.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace KonicaScanPro
{
    /// <summary>
    /// UI controls are touched on the UI thread; code running in Task.Run or in watcher and network
    /// callbacks reaches them through BeginInvoke, AppendLog or SetStatus.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Loaded once in the constructor and then changed in place by setup, diagnostics and the
        /// option boxes; only RunOneClickSetupAsync and SaveWatcherOptions call Save.
        /// </summary>
        private AppConfig _config;
        /// <summary>
        /// When true, the Load handler hides the window after its startup checks, so the program
        /// starts in the tray.
        /// </summary>
        private readonly bool _startMinimized;
        /// <summary>
        /// Set only by the tray menu's exit item; it lets OnFormClosing really close instead of
        /// hiding to the tray.
        /// </summary>
        private bool _forceExit = false;
        /// <summary>
        /// Replaced by each StartFolderWatcher call and disposed when the form really closes; null
        /// while the scan folder is missing.
        /// </summary>
        private FileSystemWatcher _watcher;

        // UI Components
        private Label _lblHeaderSub;
        /// <summary>
        /// Its text and colour are fixed at construction from a single admin check and are not
        /// updated later.
        /// </summary>
        private Label _lblAdminBadge;
        private TabControl _tabs;
        private NotifyIcon _trayIcon;
        private StatusStrip _statusStrip;
        private ToolStripStatusLabel _lblStatus;

        // Tab 1: Cài Đặt UI
        private TextBox _txtCopierIp;
        private Button _btnDiscover;
        private Button _btnLoadBook;
        private Label _lblCopierModel;
        /// <summary>
        /// Item 0 is always the "create new entry" item, and item i + 1 shows _addressBook[i];
        /// GetSelectedExistingEntry relies on this offset.
        /// </summary>
        private ComboBox _cmbTargetEntry;
        private TextBox _txtEntryName;
        private CheckBox _chkWellUse;
        private TextBox _txtScanFolder;
        private Button _btnBrowseFolder;
        private TextBox _txtShareName;
        private RadioButton _radUseHostname;
        private RadioButton _radUseIp;
        private Label _lblPcSummary;
        private RadioButton _radDedicatedUser;
        private RadioButton _radCurrentUser;
        private TextBox _txtSmbUser;
        private TextBox _txtSmbPass;
        /// <summary>
        /// Counts for setup only while it is also enabled, and dedicated-account mode always
        /// disables it.
        /// </summary>
        private CheckBox _chkKeepOldPass;
        private CheckBox _chkHideLogin;
        private Button _btnRunSetup;
        private Button _btnOpenWeb;
        private Button _btnOpenGuide;
        private TextBox _txtLog;

        // Tab 2: Nhận Scan UI
        private ListView _lvScans;
        private Label _lblWatcherState;
        private CheckBox _chkNotify;
        private CheckBox _chkSound;
        private CheckBox _chkAutoOpen;
        private CheckBox _chkAutoStart;
        private CheckBox _chkAutoSync;
        private CheckBox _chkMinToTray;

        // Tab 3: Chẩn Đoán UI
        private ListView _lvDiag;
        private Button _btnRunDiag;
        private Button _btnAutoFix;

        // State
        private List<AddressBookEntry> _addressBook = new List<AddressBookEntry>();
        /// <summary>
        /// Last scan path announced and when, used by OnScanFileEvent to drop a second event for
        /// the same file within 5 seconds.
        /// </summary>
        private DateTime _lastNotifyTime = DateTime.MinValue;
        private string _lastNotifyFile = "";
        /// <summary>
        /// LAN address the network handler last acted on; it is seeded in the constructor so the
        /// first network change is compared against the startup address.
        /// </summary>
        private string _lastKnownIp = "";
        /// <summary>
        /// True only while ApplyConfigToUi is filling controls, so the CheckedChanged handlers that
        /// call SaveWatcherOptions do not save half-applied values.
        /// </summary>
        private bool _applyingConfig;

        /// <summary>
        /// Order matters: controls must exist before ApplyConfigToUi fills them, and the tray icon
        /// must exist before watcher events try to show balloons.
        /// </summary>
        public MainForm(bool startMinimized)
        {
            _startMinimized = startMinimized;
            _config = AppConfig.Load();
            // Passing the copier IP lets DetectBestLanIp choose the address that matches the
            // copier's network when the PC has several.
            _lastKnownIp = WindowsSetupService.DetectBestLanIp(_config.CopierIp);

            InitializeUi();
            ApplyConfigToUi();
            InitializeTrayIcon();
            StartFolderWatcher();

            // Subscribe to network changes
            NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;

            // The handler returns at its first await, so the window is already showing while the
            // copier probe and the diagnostics run.
            Load += async (s, e) =>
            {
                RefreshScanList();
                await LoadCopierInfoAndAddressBookAsync(silent: true);
                await RunDiagnosticsAsync();

                if (_startMinimized)
                {
                    // The hide is posted instead of called directly so it runs after the form has
                    // finished showing; a plain Hide inside Load would be undone when the form
                    // becomes visible.
                    BeginInvoke(new Action(() =>
                    {
                        Hide();
                        ShowInTaskbar = false;
                    }));
                }
            };
        }

        /// <summary>
        /// Sets up the window, the header, the status bar and the three tab pages; each tab's
        /// content is built by its own Build method before the page is added.
        /// </summary>
        private void InitializeUi()
        {
            Text = "Konica Scan Pro — Cài đặt & Nhận Scan Tự Động (Konica Minolta)";
            Size = new Size(920, 710);
            MinimumSize = new Size(860, 650);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = BgLight;
            Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);
            Icon = CreateAppIcon();

            // Header
            Panel headerPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 68,
                BackColor = PrimaryBlue,
                Padding = new Padding(18, 10, 18, 10)
            };
            Label lblTitle = new Label
            {
                Text = "KONICA SCAN PRO",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 14.5f, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(18, 10)
            };
            _lblHeaderSub = new Label
            {
                Text = "Tự động cài đặt 1-Click, chống mất kết nối khi đổi IP & nhận bản scan trực tiếp",
                ForeColor = Color.FromArgb(219, 234, 254),
                Font = new Font("Segoe UI", 9f),
                AutoSize = true,
                Location = new Point(18, 38)
            };
            // Checked once here; the badge stays the same even after setup has run an elevated
            // helper.
            bool isAdmin = WindowsSetupService.IsAdministrator();
            _lblAdminBadge = new Label
            {
                Text = isAdmin ? "● Quyền Administrator" : "● Chế độ thường (tự xin Admin khi cài)",
                ForeColor = isAdmin ? Color.FromArgb(187, 247, 208) : Color.FromArgb(254, 240, 138),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                AutoSize = true,
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Location = new Point(620, 24)
            };
            headerPanel.Controls.Add(lblTitle);
            headerPanel.Controls.Add(_lblHeaderSub);
            headerPanel.Controls.Add(_lblAdminBadge);

            // Status bar
            _statusStrip = new StatusStrip { BackColor = Color.White };
            _lblStatus = new ToolStripStatusLabel("Sẵn sàng");
            _statusStrip.Items.Add(_lblStatus);

            // Tabs
            _tabs = new TabControl
            {
                Dock = DockStyle.Fill,
                Padding = new Point(14, 6),
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold)
            };
            TabPage tabSetup = new TabPage("⚡ Cài đặt 1-Click") { BackColor = BgLight, Font = new Font("Segoe UI", 9.2f) };
            TabPage tabScans = new TabPage("📥 Nhận bản Scan") { BackColor = BgLight, Font = new Font("Segoe UI", 9.2f) };
            TabPage tabDiag = new TabPage("🩺 Chẩn đoán & Sửa lỗi") { BackColor = BgLight, Font = new Font("Segoe UI", 9.2f) };

            BuildSetupTab(tabSetup);
            BuildScansTab(tabScans);
            BuildDiagTab(tabDiag);

            _tabs.TabPages.Add(tabSetup);
            _tabs.TabPages.Add(tabScans);
            _tabs.TabPages.Add(tabDiag);

            // Docked controls are laid out from the end of the collection backwards, so adding the
            // Fill tab control first lets the header and status strip take their edges before the
            // tabs fill the rest.
            Controls.Add(_tabs);
            Controls.Add(headerPanel);
            Controls.Add(_statusStrip);
        }

        /// <summary>
        /// Cards are placed at absolute positions down a scrolling panel: y starts at 10 and grows
        /// by each card's height plus a 10-pixel gap.
        /// </summary>
        private void BuildSetupTab(TabPage tab)
        {
            Panel scrollPanel = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(12) };
            tab.Controls.Add(scrollPanel);

            int y = 10;
            // Shared width for the cards and the log box, so their right edges line up.
            int cardW = 845;

            // --- Card 1: Máy Photo & Danh bạ ---
            Panel card1 = CreateCard("1. Máy photo Konica Minolta & Địa chỉ trong Danh bạ", 10, y, cardW, 134);
            scrollPanel.Controls.Add(card1);

            card1.Controls.Add(MakeLabel("IP máy photo:", 16, 36));
            _txtCopierIp = new TextBox { Location = new Point(125, 33), Width = 145 };
            card1.Controls.Add(_txtCopierIp);
            _btnDiscover = MakeSecondaryButton("🔍 Tìm máy photo LAN", 280, 31, 165, 28);
            // Discovery fills the IP box and then loads that copier's address book.
            _btnDiscover.Click += async (s, e) => await DiscoverCopiersAsync();
            card1.Controls.Add(_btnDiscover);
            _btnLoadBook = MakeSecondaryButton("🔄 Tải danh bạ", 453, 31, 125, 28);
            _btnLoadBook.Click += async (s, e) => await LoadCopierInfoAndAddressBookAsync(silent: false);
            card1.Controls.Add(_btnLoadBook);
            _lblCopierModel = new Label { Location = new Point(588, 36), Width = 245, ForeColor = TextMuted, Text = "Chưa kiểm tra kết nối..." };
            card1.Controls.Add(_lblCopierModel);

            card1.Controls.Add(MakeLabel("Mục danh bạ:", 16, 70));
            _cmbTargetEntry = new ComboBox { Location = new Point(125, 67), Width = 453, DropDownStyle = ComboBoxStyle.DropDownList };
            // Picking an entry copies its name, share and account into the fields below; see
            // OnTargetEntryChanged.
            _cmbTargetEntry.SelectedIndexChanged += OnTargetEntryChanged;
            card1.Controls.Add(_cmbTargetEntry);

            card1.Controls.Add(MakeLabel("Tên nút scan:", 16, 102));
            // Limits the entry name typed here; names that come from a chosen copier entry are set
            // in code.
            _txtEntryName = new TextBox { Location = new Point(125, 99), Width = 220, MaxLength = 24 };
            card1.Controls.Add(_txtEntryName);

            _chkWellUse = new CheckBox { Text = "Đưa lên mục Hay dùng (Main/Favorite)", Location = new Point(360, 101), AutoSize = true, Checked = true };
            card1.Controls.Add(_chkWellUse);

            // 144 is card 1's height of 134 plus a 10-pixel gap; the later steps of 142 and 128
            // follow the same rule for cards 2 and 3.
            y += 144;

            // --- Card 2: Thư mục & Kiểu kết nối ---
            Panel card2 = CreateCard("2. Thư mục nhận scan & Chống mất kết nối khi đổi IP", 10, y, cardW, 132);
            scrollPanel.Controls.Add(card2);

            card2.Controls.Add(MakeLabel("Thư mục lưu:", 16, 36));
            _txtScanFolder = new TextBox { Location = new Point(125, 33), Width = 330 };
            card2.Controls.Add(_txtScanFolder);
            _btnBrowseFolder = MakeSecondaryButton("Chọn thư mục...", 462, 31, 125, 28);
            _btnBrowseFolder.Click += (s, e) =>
            {
                using (FolderBrowserDialog dlg = new FolderBrowserDialog())
                {
                    // An empty SelectedPath lets the dialog open at its default location when the
                    // typed folder does not exist.
                    dlg.SelectedPath = Directory.Exists(_txtScanFolder.Text) ? _txtScanFolder.Text : "";
                    if (dlg.ShowDialog() == DialogResult.OK)
                        _txtScanFolder.Text = dlg.SelectedPath;
                }
            };
            card2.Controls.Add(_btnBrowseFolder);

            card2.Controls.Add(MakeLabel("Tên Share:", 605, 36));
            _txtShareName = new TextBox { Location = new Point(682, 33), Width = 140 };
            card2.Controls.Add(_txtShareName);

            card2.Controls.Add(MakeLabel("Kiểu kết nối:", 16, 70));
            // These two radios decide whether setup registers the machine name or the current LAN
            // IP as the SMB host; they are saved as UseHostname.
            _radUseHostname = new RadioButton { Text = "Dùng Tên máy tính (Hostname — Khuyên dùng, KHÔNG mất khi đổi IP DHCP)", Location = new Point(125, 68), AutoSize = true, ForeColor = AccentGreen, Font = new Font("Segoe UI", 9.2f, FontStyle.Bold) };
            _radUseIp = new RadioButton { Text = "Dùng địa chỉ IP LAN hiện tại (tự đồng bộ khi đổi IP)", Location = new Point(125, 93), AutoSize = true };
            card2.Controls.Add(_radUseHostname);
            card2.Controls.Add(_radUseIp);

            // Rewritten by ApplyConfigToUi and by the network-change handler when a new LAN IP is
            // seen.
            _lblPcSummary = new Label { Location = new Point(540, 95), Width = 290, ForeColor = TextMuted, TextAlign = ContentAlignment.MiddleRight };
            card2.Controls.Add(_lblPcSummary);

            y += 142;

            // --- Card 3: Tài khoản SMB ---
            Panel card3 = CreateCard("3. Tài khoản đăng nhập SMB (máy photo dùng để gửi file vào PC)", 10, y, cardW, 118);
            scrollPanel.Controls.Add(card3);

            _radDedicatedUser = new RadioButton { Text = "Tạo/dùng tài khoản riêng 'scan' (Khuyên dùng cho máy khác, không lộ mật khẩu Windows cá nhân)", Location = new Point(16, 32), AutoSize = true };
            _radCurrentUser = new RadioButton { Text = "Dùng tài khoản Windows hiện tại (" + Environment.UserName + ")", Location = new Point(16, 56), AutoSize = true };
            // Both radios use one handler, so a switch raises it twice (one radio unchecked, one
            // checked); the handler reads the current state, so both calls give the same result.
            _radDedicatedUser.CheckedChanged += OnAuthModeChanged;
            _radCurrentUser.CheckedChanged += OnAuthModeChanged;
            card3.Controls.Add(_radDedicatedUser);
            card3.Controls.Add(_radCurrentUser);

            card3.Controls.Add(MakeLabel("User SMB:", 16, 86));
            _txtSmbUser = new TextBox { Location = new Point(95, 83), Width = 155 };
            card3.Controls.Add(_txtSmbUser);

            card3.Controls.Add(MakeLabel("Mật khẩu:", 265, 86));
            _txtSmbPass = new TextBox { Location = new Point(338, 83), Width = 155, UseSystemPasswordChar = true };
            card3.Controls.Add(_txtSmbPass);

            _chkKeepOldPass = new CheckBox { Text = "Giữ mật khẩu cũ trên máy photo", Location = new Point(505, 85), AutoSize = true };
            // Keeping the copier's stored password makes the password box irrelevant, so it is
            // greyed out while this is checked.
            _chkKeepOldPass.CheckedChanged += (s, e) => _txtSmbPass.Enabled = !_chkKeepOldPass.Checked;
            card3.Controls.Add(_chkKeepOldPass);

            // Matters only for the dedicated account; OnAuthModeChanged disables it in
            // current-user mode.
            _chkHideLogin = new CheckBox { Text = "Ẩn user 'scan' ở màn hình đăng nhập", Location = new Point(505, 56), AutoSize = true, Checked = true };
            card3.Controls.Add(_chkHideLogin);

            y += 128;

            // --- Buttons and Log ---
            _btnRunSetup = new Button
            {
                Text = "⚡ CÀI ĐẶT & ĐĂNG KÝ TỰ ĐỘNG (1-CLICK)",
                Location = new Point(10, y),
                Size = new Size(370, 44),
                BackColor = AccentGreen,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            _btnRunSetup.FlatAppearance.BorderSize = 0;
            // The auto-fix button on the diagnostics tab runs this same setup.
            _btnRunSetup.Click += async (s, e) => await RunOneClickSetupAsync();
            scrollPanel.Controls.Add(_btnRunSetup);

            _btnOpenWeb = MakeSecondaryButton("🌐 Mở Web máy photo", 392, y + 4, 170, 36);
            // The URL is built from the IP box at click time, so it follows whatever is typed; any
            // failure to launch is swallowed in OpenUrl.
            _btnOpenWeb.Click += (s, e) => OpenUrl("http://" + _txtCopierIp.Text.Trim() + "/wcd/index.html?access=ABR_ABR");
            scrollPanel.Controls.Add(_btnOpenWeb);

            _btnOpenGuide = MakeSecondaryButton("📖 Hướng dẫn có hình", 572, y + 4, 175, 36);
            _btnOpenGuide.Click += (s, e) => OpenGuideFile();
            scrollPanel.Controls.Add(_btnOpenGuide);

            // Like the other open-folder buttons, this uses the folder typed in the text box, not
            // the saved config.
            Button btnOpenFolder = MakeSecondaryButton("📂 Mở Scan", 757, y + 4, 98, 36);
            btnOpenFolder.Click += (s, e) => OpenScanFolder();
            scrollPanel.Controls.Add(btnOpenFolder);

            y += 54;

            // Receives timestamped lines from AppendLog, including progress from setup, discovery,
            // the elevated helper and IP sync.
            _txtLog = new TextBox
            {
                Location = new Point(10, y),
                Size = new Size(cardW, 118),
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                BackColor = Color.FromArgb(15, 23, 42),
                ForeColor = Color.FromArgb(226, 232, 240),
                Font = new Font("Consolas", 9f)
            };
            scrollPanel.Controls.Add(_txtLog);
        }

        /// <summary>
        /// Lays out the action bar on top, the option boxes on the bottom and the file list filling
        /// the middle.
        /// </summary>
        private void BuildScansTab(TabPage tab)
        {
            Panel topBar = new Panel { Dock = DockStyle.Top, Height = 96, Padding = new Padding(12, 10, 12, 6), BackColor = BgLight };
            tab.Controls.Add(topBar);

            _lblWatcherState = new Label
            {
                Location = new Point(14, 10),
                Size = new Size(840, 22),
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                ForeColor = AccentGreen,
                Text = "● Đang theo dõi thư mục nhận scan..."
            };
            topBar.Controls.Add(_lblWatcherState);

            Button btnOpen = MakePrimaryButton("📄 Mở file", 14, 38, 110, 30);
            btnOpen.Click += (s, e) => OpenSelectedScan();
            topBar.Controls.Add(btnOpen);

            Button btnFolder = MakeSecondaryButton("📂 Mở thư mục", 132, 38, 125, 30);
            btnFolder.Click += (s, e) => OpenScanFolder();
            topBar.Controls.Add(btnFolder);

            Button btnRename = MakeSecondaryButton("✏️ Đổi tên", 265, 38, 105, 30);
            btnRename.Click += (s, e) => RenameSelectedScan();
            topBar.Controls.Add(btnRename);

            Button btnDelete = MakeSecondaryButton("🗑️ Xóa file", 378, 38, 105, 30);
            btnDelete.Click += (s, e) => DeleteSelectedScan();
            topBar.Controls.Add(btnDelete);

            Button btnRefresh = MakeSecondaryButton("🔄 Làm mới", 491, 38, 110, 30);
            btnRefresh.Click += (s, e) => RefreshScanList();
            topBar.Controls.Add(btnRefresh);

            Panel optBar = new Panel { Dock = DockStyle.Bottom, Height = 74, BackColor = CardBg, Padding = new Padding(14, 10, 14, 10) };
            tab.Controls.Add(optBar);

            _chkNotify = new CheckBox { Text = "Hiện thông báo khi có bản scan mới", Location = new Point(16, 12), AutoSize = true };
            _chkSound = new CheckBox { Text = "Phát âm báo nhẹ", Location = new Point(285, 12), AutoSize = true };
            _chkAutoOpen = new CheckBox { Text = "Tự mở file ngay khi nhận", Location = new Point(450, 12), AutoSize = true };
            _chkAutoStart = new CheckBox { Text = "Tự chạy ẩn cùng Windows", Location = new Point(16, 40), AutoSize = true };
            _chkAutoSync = new CheckBox { Text = "Tự đồng bộ IP lên máy photo khi đổi mạng", Location = new Point(285, 40), AutoSize = true };
            _chkMinToTray = new CheckBox { Text = "Thu gọn xuống khay hệ thống khi bấm X", Location = new Point(580, 40), AutoSize = true };

            // Every option box shares this handler, so any single change saves all six options
            // together.
            EventHandler saveOpts = (s, e) => SaveWatcherOptions();
            _chkNotify.CheckedChanged += saveOpts;
            _chkSound.CheckedChanged += saveOpts;
            _chkAutoOpen.CheckedChanged += saveOpts;
            _chkAutoStart.CheckedChanged += saveOpts;
            _chkAutoSync.CheckedChanged += saveOpts;
            _chkMinToTray.CheckedChanged += saveOpts;

            optBar.Controls.AddRange(new Control[] { _chkNotify, _chkSound, _chkAutoOpen, _chkAutoStart, _chkAutoSync, _chkMinToTray });

            // Each row's Tag holds the file's full path, which open, rename and delete read back.
            _lvScans = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                GridLines = true,
                MultiSelect = false,
                BackColor = Color.White,
                Font = new Font("Segoe UI", 9.5f)
            };
            _lvScans.Columns.Add("Tên file scan", 380);
            _lvScans.Columns.Add("Thời gian nhận", 180);
            _lvScans.Columns.Add("Dung lượng", 120);
            _lvScans.Columns.Add("Định dạng", 120);
            _lvScans.DoubleClick += (s, e) => OpenSelectedScan();

            tab.Controls.Add(_lvScans);
            // Bringing the Fill list to the front makes it dock last, so it takes only the space
            // left between the top and bottom bars.
            _lvScans.BringToFront();
        }

        /// <summary>
        /// Builds the diagnostics tab: two action buttons above a four-column result list.
        /// </summary>
        private void BuildDiagTab(TabPage tab)
        {
            Panel topBar = new Panel { Dock = DockStyle.Top, Height = 58, Padding = new Padding(12), BackColor = BgLight };
            tab.Controls.Add(topBar);

            _btnRunDiag = MakePrimaryButton("🩺 Kiểm tra toàn diện ngay", 14, 12, 210, 34);
            _btnRunDiag.Click += async (s, e) => await RunDiagnosticsAsync();
            topBar.Controls.Add(_btnRunDiag);

            _btnAutoFix = new Button
            {
                Text = "🔧 Tự sửa tất cả lỗi ngay (1-Click)",
                Location = new Point(236, 12),
                Size = new Size(255, 34),
                BackColor = AccentGreen,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            _btnAutoFix.FlatAppearance.BorderSize = 0;
            // Switches to the setup tab so its log is visible during setup, then returns to the
            // diagnostics tab and runs the checks again. A successful setup has already run
            // diagnostics once itself.
            _btnAutoFix.Click += async (s, e) =>
            {
                _tabs.SelectedIndex = 0;
                await RunOneClickSetupAsync();
                _tabs.SelectedIndex = 2;
                await RunDiagnosticsAsync();
            };
            topBar.Controls.Add(_btnAutoFix);

            _lvDiag = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                GridLines = true,
                BackColor = Color.White,
                Font = new Font("Segoe UI", 9.3f)
            };
            _lvDiag.Columns.Add("Trạng thái", 95);
            _lvDiag.Columns.Add("Hạng mục kiểm tra", 225);
            _lvDiag.Columns.Add("Kết quả", 265);
            _lvDiag.Columns.Add("Chi tiết / Khuyến nghị", 275);

            tab.Controls.Add(_lvDiag);
            _lvDiag.BringToFront();
        }

        // UI Helpers
        private Panel CreateCard(string title, int x, int y, int width, int height)
        {
            // Creates a white card with a bold title at the top left; callers place their own
            // controls below the title, starting near y = 32.
            Panel p = new Panel { Location = new Point(x, y), Size = new Size(width, height), BackColor = CardBg };
            // DrawRectangle covers width + 1 by height + 1 pixels, so the size is reduced by 1 to
            // keep the right and bottom edges inside the panel.
            p.Paint += (s, e) =>
            {
                using (Pen border = new Pen(BorderColor))
                    e.Graphics.DrawRectangle(border, 0, 0, p.Width - 1, p.Height - 1);
            };
            Label lblTitle = new Label { Text = title, Location = new Point(14, 8), AutoSize = true, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), ForeColor = PrimaryBlueDark };
            p.Controls.Add(lblTitle);
            return p;
        }

        private Label MakeLabel(string text, int x, int y)
        {
            return new Label { Text = text, Location = new Point(x, y), AutoSize = true, ForeColor = TextDark };
        }

        /// <summary>
        /// The nested FlatAppearance initializer sets properties on the button's existing
        /// FlatAppearance object rather than assigning a new one.
        /// </summary>
        private Button MakePrimaryButton(string text, int x, int y, int w, int h)
        {
            return new Button
            {
                Text = text,
                Location = new Point(x, y),
                Size = new Size(w, h),
                BackColor = PrimaryBlue,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9.2f, FontStyle.Bold),
                Cursor = Cursors.Hand,
                FlatAppearance = { BorderSize = 0 }
            };
        }

        /// <summary>
        /// Secondary buttons keep the default font and a thin themed border, unlike the bold
        /// borderless primary style.
        /// </summary>
        private Button MakeSecondaryButton(string text, int x, int y, int w, int h)
        {
            return new Button
            {
                Text = text,
                Location = new Point(x, y),
                Size = new Size(w, h),
                BackColor = Color.White,
                ForeColor = TextDark,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                FlatAppearance = { BorderColor = BorderColor }
            };
        }

        // Apply states
        private void ApplyConfigToUi()
        {
            // Setting checkboxes and radios below raises their CheckedChanged handlers; the flag
            // stops SaveWatcherOptions from saving while the values are only partly applied.
            _applyingConfig = true;
            _txtCopierIp.Text = _config.CopierIp;
            _txtScanFolder.Text = _config.ScanFolder;
            _txtShareName.Text = _config.ShareName;
            _txtEntryName.Text = _config.EntryName;
            _radUseHostname.Checked = _config.UseHostname;
            _radUseIp.Checked = !_config.UseHostname;
            _radDedicatedUser.Checked = _config.UseDedicatedScanUser;
            _radCurrentUser.Checked = !_config.UseDedicatedScanUser;
            _chkHideLogin.Checked = _config.HideDedicatedUserOnLogin;

            // Shown for information only; setup and the network handler detect the IP again
            // themselves.
            string lanIp = WindowsSetupService.DetectBestLanIp(_config.CopierIp);
            _lblPcSummary.Text = string.Format("Máy: {0}  |  IP LAN: {1}", Environment.MachineName, string.IsNullOrEmpty(lanIp) ? "(chưa có)" : lanIp);

            _chkNotify.Checked = _config.NotifyOnNewScan;
            _chkSound.Checked = _config.PlaySoundOnNewScan;
            _chkAutoOpen.Checked = _config.AutoOpenNewScan;
            _chkAutoStart.Checked = WindowsSetupService.IsAutoStartEnabled();
            _chkAutoSync.Checked = _config.AutoSyncOnNetworkChange;
            _chkMinToTray.Checked = _config.MinimizeToTrayOnClose;

            OnAuthModeChanged(null, EventArgs.Empty);
            // Set after it, as it puts the Windows user name in the box. Dedicated mode always
            // shows the "scan" account.
            _txtSmbUser.Text = _config.UseDedicatedScanUser ? "scan" : _config.SmbUserName;
            _applyingConfig = false;
        }

        /// <summary>
        /// Sets the account fields for the selected mode. It runs from either radio's
        /// CheckedChanged, from ApplyConfigToUi, and through the radio changes that
        /// OnTargetEntryChanged makes.
        /// </summary>
        private void OnAuthModeChanged(object sender, EventArgs e)
        {
            if (_radDedicatedUser.Checked)
            {
                _txtSmbUser.Text = "scan";
                _txtSmbUser.ReadOnly = false;
                // An empty box gets a random password; setup writes the same one to the account
                // and to the copier entry.
                if (string.IsNullOrEmpty(_txtSmbPass.Text)) _txtSmbPass.Text = "Sc" + Guid.NewGuid().ToString("N").Substring(0, 16);
                // A new dedicated password must always reach the copier, so keeping the old one is
                // not offered in this mode.
                _chkKeepOldPass.Checked = false;
                _chkKeepOldPass.Enabled = false;
                _txtSmbPass.Enabled = true;
                _chkHideLogin.Enabled = true;
            }
            else
            {
                _txtSmbUser.Text = Environment.UserName;
                _txtSmbUser.ReadOnly = false;
                _chkKeepOldPass.Enabled = true;
                // Keeping the old password is ticked by default only when an existing entry is
                // selected, since a new entry has no stored password to keep.
                _chkKeepOldPass.Checked = GetSelectedExistingEntry() != null;
                _txtSmbPass.Enabled = !_chkKeepOldPass.Checked;
                _chkHideLogin.Enabled = false;
            }
        }

        /// <summary>
        /// Runs when the address-book choice changes, including when
        /// LoadCopierInfoAndAddressBookAsync sets SelectedIndex after reloading the list.
        /// </summary>
        private void OnTargetEntryChanged(object sender, EventArgs e)
        {
            AddressBookEntry entry = GetSelectedExistingEntry();
            if (entry != null)
            {
                _txtEntryName.Text = entry.Name;
                if (!string.IsNullOrWhiteSpace(entry.Folder)) _txtShareName.Text = entry.Folder;

                // If the dedicated radio is already checked, no CheckedChanged fires here, so the
                // user and password fields keep their current values.
                if (string.Equals(entry.User, "scan", StringComparison.OrdinalIgnoreCase))
                    _radDedicatedUser.Checked = true;
                else
                {
                    // Checking this radio runs OnAuthModeChanged first, which sets the Windows
                    // user name and a default keep-old flag; the two lines below then override
                    // them with the entry's own values.
                    _radCurrentUser.Checked = true;
                    _txtSmbUser.Text = string.IsNullOrWhiteSpace(entry.User) ? Environment.UserName : entry.User;
                    _chkKeepOldPass.Checked = entry.PasswordExist;
                }
            }
            else
            {
                // With the "create new" item chosen there is no stored password to keep, so the
                // password box must be used.
                _chkKeepOldPass.Checked = false;
                _chkKeepOldPass.Enabled = false;
                _txtSmbPass.Enabled = true;
            }
        }

        private AddressBookEntry GetSelectedExistingEntry()
        {
            int idx = _cmbTargetEntry.SelectedIndex;
            // Index 0 and -1 (nothing selected) mean no existing entry. Example: SelectedIndex 3
            // gives _addressBook[2]; an index past the list, possible if the list and items drift
            // apart, also gives null.
            if (idx <= 0 || idx - 1 >= _addressBook.Count) return null;
            return _addressBook[idx - 1];
        }

        /// <summary>
        /// Safe to call from any thread; off-thread calls are posted without waiting, so lines
        /// appear in the order they were posted.
        /// </summary>
        private void AppendLog(string text)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string>(AppendLog), text);
                return;
            }
            _txtLog.AppendText(string.Format("[{0:HH:mm:ss}] {1}{2}", DateTime.Now, text, Environment.NewLine));
        }

        /// <summary>
        /// Thread-safe in the same way as AppendLog; discovery's progress callback calls it from a
        /// background thread.
        /// </summary>
        private void SetStatus(string text)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string>(SetStatus), text);
                return;
            }
            _lblStatus.Text = text;
        }

        /// <summary>
        /// Scans the subnet of the LAN address chosen for the typed IP, takes the first copier
        /// found, and loads its address book.
        /// </summary>
        private async Task DiscoverCopiersAsync()
        {
            _btnDiscover.Enabled = false;
            SetStatus("Đang quét mạng LAN tìm máy photo Konica Minolta...");
            AppendLog("Bắt đầu quét mạng LAN tìm máy photo Konica Minolta...");

            try
            {
                string lanIp = WindowsSetupService.DetectBestLanIp(_txtCopierIp.Text.Trim());
                // The scan runs off the UI thread; its progress text reaches the status bar
                // through SetStatus's marshalling.
                List<CopierInfo> found = await Task.Run(() => KonicaWcdClient.DiscoverCopiersOnSubnet(lanIp, (p) => SetStatus(p)));

                if (found.Count == 0)
                {
                    AppendLog("Không tìm thấy máy photo Konica Minolta nào trong dải mạng " + lanIp);
                    MessageBox.Show("Không tìm thấy máy photo Konica Minolta trên mạng LAN.", "Tìm máy photo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // When several copiers answer, only the first is used; the log still lists all of
                // them.
                CopierInfo c = found[0];
                _txtCopierIp.Text = c.Ip;
                _lblCopierModel.Text = c.ProductName + " (Trực tuyến)";
                _lblCopierModel.ForeColor = AccentGreen;
                AppendLog(string.Format("Đã tìm thấy {0} máy photo: {1}", found.Count, string.Join(", ", found.Select(f => f.ProductName + " (" + f.Ip + ")"))));

                // Silent mode: connection failures during this follow-up load are only logged and
                // do not show a message box.
                await LoadCopierInfoAndAddressBookAsync(silent: true);
            }
            catch (Exception ex)
            {
                AppendLog("Lỗi quét LAN: " + ex.Message);
            }
            finally
            {
                _btnDiscover.Enabled = true;
                SetStatus("Sẵn sàng");
            }
        }

        /// <summary>
        /// Probes the copier in the IP box and, if it answers, refills the address-book combo and
        /// selects the entry that best matches this PC. With silent set, errors are only logged,
        /// without message boxes.
        /// </summary>
        private async Task LoadCopierInfoAndAddressBookAsync(bool silent)
        {
            string ip = _txtCopierIp.Text.Trim();
            // An empty IP box makes this a no-op, which keeps startup quiet before any copier is
            // configured.
            if (string.IsNullOrEmpty(ip)) return;

            _btnLoadBook.Enabled = false;
            SetStatus("Đang kết nối máy photo " + ip + "...");

            try
            {
                var client = new KonicaWcdClient(ip, 7000);
                CopierInfo info = await Task.Run(() => client.ProbeDevice());

                if (!info.Reachable)
                {
                    _lblCopierModel.Text = "Không kết nối được (" + ip + ")";
                    _lblCopierModel.ForeColor = Color.Crimson;
                    if (!silent) MessageBox.Show("Không kết nối được tới máy photo " + ip, "Lỗi kết nối", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                _lblCopierModel.Text = info.ProductName + " — Trực tuyến";
                _lblCopierModel.ForeColor = AccentGreen;

                // The discarded out value is not used here; only the returned entries are kept.
                _addressBook = await Task.Run(() => client.GetAddressBook(out _));

                // Clearing the items resets the selection, so the SelectedIndex assignment below
                // always raises SelectedIndexChanged and refills the detail fields.
                _cmbTargetEntry.Items.Clear();
                _cmbTargetEntry.Items.Add("➕ Tạo địa chỉ SMB mới trên máy photo");
                foreach (var ab in _addressBook)
                    _cmbTargetEntry.Items.Add(ab.DisplayLabel);

                string machine = Environment.MachineName;
                string lanIp = WindowsSetupService.DetectBestLanIp(ip);
                int autoSelectIdx = -1;
                // The first entry in list order that matches wins: either its AbbrNo equals the
                // saved EntryNumber, or its host is this machine name or LAN IP, or its user is
                // the Windows user. Example: if entry 0 has this PC's host and entry 4 has the
                // saved number, entry 0 wins and combo index 1 is selected.
                for (int i = 0; i < _addressBook.Count; i++)
                {
                    var ab = _addressBook[i];
                    if ((_config.EntryNumber > 0 && ab.AbbrNo == _config.EntryNumber) ||
                        (string.Equals(ab.Host, machine, StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(ab.Host, lanIp, StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(ab.User, Environment.UserName, StringComparison.OrdinalIgnoreCase)))
                    {
                        autoSelectIdx = i + 1;
                        break;
                    }
                }
                // With no match, the "create new" item (index 0) is selected.
                _cmbTargetEntry.SelectedIndex = autoSelectIdx >= 0 ? autoSelectIdx : 0;

                AppendLog(string.Format("Đã tải danh bạ máy photo {0}: {1} địa chỉ.", info.ProductName, _addressBook.Count));
            }
            catch (Exception ex)
            {
                AppendLog("Lỗi tải danh bạ máy photo: " + ex.Message);
                if (!silent) MessageBox.Show("Lỗi tải danh bạ: " + ex.Message, "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                _btnLoadBook.Enabled = true;
                SetStatus("Sẵn sàng");
            }
        }

        /// <summary>
        /// Checks the inputs, configures Windows (directly or through an elevated copy), writes the
        /// SMB entry to the copier, and then saves the config, restarts the watcher and re-checks
        /// everything. A failure at any step stops the rest and shows an error.
        /// </summary>
        private async Task RunOneClickSetupAsync()
        {
            string copierIp = _txtCopierIp.Text.Trim();
            string scanFolder = _txtScanFolder.Text.Trim();
            string shareName = _txtShareName.Text.Trim();
            string entryName = _txtEntryName.Text.Trim();
            string user = _txtSmbUser.Text.Trim();
            string pass = _txtSmbPass.Text;
            // A checked but disabled box (dedicated mode) does not count, so the new password is
            // always sent in that mode.
            bool keepOld = _chkKeepOldPass.Checked && _chkKeepOldPass.Enabled;

            AddressBookEntry selectedEntry = GetSelectedExistingEntry();

            if (string.IsNullOrEmpty(scanFolder) || string.IsNullOrEmpty(shareName))
            {
                MessageBox.Show("Vui lòng nhập đầy đủ Thư mục lưu và Tên Share.", "Thiếu thông tin", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (string.IsNullOrEmpty(entryName))
            {
                MessageBox.Show("Vui lòng nhập Tên hiển thị trên máy photo (ví dụ: SCANLONG).", "Thiếu thông tin", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // An empty password is allowed only after the user confirms; when keeping the old
            // copier password, the box is not checked at all.
            if (!keepOld && string.IsNullOrEmpty(pass))
            {
                if (MessageBox.Show("Bạn chưa nhập mật khẩu SMB. Windows thường yêu cầu tài khoản có mật khẩu để máy photo gửi file qua SMB.\n\nBạn có muốn tiếp tục không?", "Cảnh báo mật khẩu trống", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    return;
            }

            string lanIp = WindowsSetupService.DetectBestLanIp(copierIp);
            // In IP mode an empty result from DetectBestLanIp leaves nothing to register, which
            // the next check catches.
            string hostToRegister = _radUseHostname.Checked ? Environment.MachineName : lanIp;
            if (string.IsNullOrEmpty(hostToRegister))
            {
                MessageBox.Show("Không xác định được IP LAN hoặc Tên máy tính.", "Lỗi mạng", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // TargetAbbrNo is 0 when the "create new" item is chosen, and UpsertSmbEntry receives
            // it as given.
            var req = new SetupRequest
            {
                CopierIp = copierIp,
                ScanFolder = scanFolder,
                ShareName = shareName,
                UseDedicatedScanUser = _radDedicatedUser.Checked,
                SmbUserName = user,
                SmbPassword = pass,
                ChangePasswordOnCopier = !keepOld,
                HideDedicatedUserOnLogin = _chkHideLogin.Checked,
                UseHostname = _radUseHostname.Checked,
                EntryName = entryName,
                TargetAbbrNo = selectedEntry?.AbbrNo ?? 0,
                MarkWellUse = _chkWellUse.Checked,
                RegisterOnCopier = true
            };

            _btnRunSetup.Enabled = false;
            SetStatus("Đang cấu hình Windows & đăng ký lên máy photo...");
            AppendLog("========== BẮT ĐẦU CÀI ĐẶT TỰ ĐỘNG 1-CLICK ==========");

            try
            {
                OperationResult winResult;
                bool isAdmin = WindowsSetupService.IsAdministrator();

                // An admin process applies the Windows changes in-process and streams log lines
                // live; otherwise the elevated helper's log lines arrive all at once after it
                // exits.
                if (isAdmin)
                {
                    winResult = await Task.Run(() => WindowsSetupService.ApplyWindowsSideSetup(req, msg => AppendLog(msg)));
                }
                else
                {
                    AppendLog("Đang yêu cầu quyền Administrator để cấu hình chia sẻ SMB & Tường lửa Windows...");
                    winResult = await Task.Run(() => RunElevatedHelper(req));
                    foreach (string log in winResult.Logs) AppendLog(log);
                }

                // The copier is not touched if the Windows side failed, so the address book never
                // points at a share that was not set up.
                if (!winResult.Success)
                {
                    MessageBox.Show(winResult.Message, "Lỗi cấu hình Windows", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                AppendLog("Đang tự động cập nhật danh bạ trên máy photo " + copierIp + "...");
                var client = new KonicaWcdClient(copierIp, 12000);
                // The entry returned by the copier, not the typed values, supplies the saved name
                // and number and the success message, so the number assigned to a new entry is
                // recorded.
                AddressBookEntry saved = await Task.Run(() => client.UpsertSmbEntry(
                    req.TargetAbbrNo,
                    req.EntryName,
                    hostToRegister,
                    req.ShareName,
                    req.SmbUserName,
                    req.SmbPassword,
                    req.ChangePasswordOnCopier,
                    req.MarkWellUse,
                    msg => AppendLog(msg)
                ));

                // Cập nhật cấu hình
                _config.CopierIp = copierIp;
                // Only setup fields are written here; the option-box fields are saved by
                // SaveWatcherOptions.
                _config.ScanFolder = scanFolder;
                _config.ShareName = shareName;
                _config.EntryName = saved.Name;
                _config.EntryNumber = saved.AbbrNo;
                _config.UseHostname = req.UseHostname;
                _config.UseDedicatedScanUser = req.UseDedicatedScanUser;
                _config.SmbUserName = req.SmbUserName;
                _config.HideDedicatedUserOnLogin = req.HideDedicatedUserOnLogin;
                // Saved before the watcher restarts because StartFolderWatcher and RefreshScanList
                // read the folder from _config, not from the text box.
                _config.Save();

                // Tự động khởi động lại thư mục theo dõi nhận scan
                StartFolderWatcher();
                RefreshScanList();

                // Kiểm tra lại sau cài đặt
                await LoadCopierInfoAndAddressBookAsync(silent: true);
                // Reloading the book selects the new entry through the saved EntryNumber, and the
                // diagnostics then check the fresh setup.
                await RunDiagnosticsAsync();

                AppendLog("========== HOÀN TẤT THÀNH CÔNG! ==========");
                // HostCheckOn comes from the copier's saved entry, so the message reports what the
                // copier stored rather than the radio choice.
                string dest = saved.HostCheckOn ? "Tên máy tính — KHÔNG mất khi đổi IP" : "Địa chỉ IP";
                string msgOk = string.Format(
                    "ĐÃ CÀI ĐẶT & ĐĂNG KÝ SCAN TO PC THÀNH CÔNG!\n\n" +
                    "• Tên nút trên máy photo: #{0} {1}\n" +
                    "• Đích kết nối: \\\\{2}\\{3} ({4})\n" +
                    "• Thư mục lưu trên máy: {5}\n" +
                    "• Tài khoản SMB: {6}\n\n" +
                    "Bây giờ bạn có thể đặt giấy lên máy photo, chọn [{1}] và bấm Start!",
                    saved.AbbrNo, saved.Name, saved.Host, saved.Folder, dest, scanFolder, saved.User);
                MessageBox.Show(msgOk, "Hoàn tất 1-Click", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                AppendLog("LỖI: " + ex.Message);
                MessageBox.Show("Quá trình cài đặt gặp lỗi:\n\n" + ex.Message, "Lỗi cài đặt", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                _btnRunSetup.Enabled = true;
                SetStatus("Sẵn sàng");
            }
        }

        /// <summary>
        /// Passes the request to an elevated copy of this executable through XML files in the temp
        /// folder, with unique names per call. It blocks until the child exits, so callers run it
        /// inside Task.Run.
        /// </summary>
        private OperationResult RunElevatedHelper(SetupRequest req)
        {
            string tempDir = Path.Combine(Path.GetTempPath(), "KonicaScanPro");
            Directory.CreateDirectory(tempDir);
            string reqFile = Path.Combine(tempDir, "req_" + Guid.NewGuid().ToString("N") + ".xml");
            string resFile = Path.Combine(tempDir, "res_" + Guid.NewGuid().ToString("N") + ".xml");

            try
            {
                // The request file must be complete and closed before the child starts, because
                // the child reads it from its command-line argument.
                using (FileStream fs = File.Create(reqFile))
                {
                    var ser = new XmlSerializer(typeof(SetupRequest));
                    ser.Serialize(fs, req);
                }

                // Verb "runas" with UseShellExecute asks Windows for elevation through UAC; a
                // "runas" launch does not work without shell execute.
                var psi = new ProcessStartInfo
                {
                    FileName = Application.ExecutablePath,
                    Arguments = string.Format("--apply-windows \"{0}\" \"{1}\"", reqFile, resFile),
                    Verb = "runas",
                    UseShellExecute = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                using (Process p = Process.Start(psi))
                {
                    // Waits with no timeout; the result file is read only after the child has
                    // exited.
                    p.WaitForExit();
                }

                // A missing result file, for example when the child failed before writing it,
                // becomes a failed result rather than an exception.
                if (File.Exists(resFile))
                {
                    using (FileStream fs = File.OpenRead(resFile))
                    {
                        var ser = new XmlSerializer(typeof(OperationResult));
                        return (OperationResult)ser.Deserialize(fs);
                    }
                }
                return new OperationResult { Success = false, Message = "Không nhận được kết quả từ tiến trình Administrator." };
            }
            catch (Win32Exception)
            {
                // Process.Start throws Win32Exception when the user cancels the UAC prompt; this
                // is reported as a cancellation failure.
                return new OperationResult { Success = false, Message = "Bạn đã hủy hộp thoại cấp quyền Administrator (UAC)." };
            }
            finally
            {
                // Both temp files are removed whatever happened; delete errors are ignored so
                // cleanup cannot hide the real result.
                try { if (File.Exists(reqFile)) File.Delete(reqFile); } catch { }
                try { if (File.Exists(resFile)) File.Delete(resFile); } catch { }
            }
        }

        /// <summary>
        /// Runs the full check list in the background and shows each result as a coloured row, with
        /// error and warning counts in the status bar.
        /// </summary>
        private async Task RunDiagnosticsAsync()
        {
            _btnRunDiag.Enabled = false;
            SetStatus("Đang kiểm tra toàn diện hệ thống...");

            try
            {
                // Copies the typed values into the in-memory config, without saving, so the checks
                // test what is on screen.
                _config.CopierIp = _txtCopierIp.Text.Trim();
                _config.ScanFolder = _txtScanFolder.Text.Trim();
                _config.ShareName = _txtShareName.Text.Trim();

                // Any exception from the checks is not caught here; the finally block still
                // re-enables the button.
                var results = await Task.Run(() => WindowsSetupService.RunFullDiagnostics(_config));

                _lvDiag.Items.Clear();
                int errors = 0, warnings = 0;

                foreach (var d in results)
                {
                    // Any severity other than Ok or Warning is shown as an error, in both the text
                    // and the colour below.
                    string statusStr = d.Severity == DiagSeverity.Ok ? "✅ Đạt" :
                                       d.Severity == DiagSeverity.Warning ? "⚠️ Lưu ý" : "❌ Lỗi";
                    if (d.Severity == DiagSeverity.Error) errors++;
                    if (d.Severity == DiagSeverity.Warning) warnings++;

                    var item = new ListViewItem(statusStr);
                    item.SubItems.Add(d.Title);
                    item.SubItems.Add(d.Summary);
                    item.SubItems.Add(d.Detail);

                    item.ForeColor = d.Severity == DiagSeverity.Ok ? AccentGreen :
                                     d.Severity == DiagSeverity.Warning ? Color.DarkGoldenrod : Color.Crimson;
                    _lvDiag.Items.Add(item);
                }

                // The success text gives a fixed count of seven items, whatever number of results
                // came back.
                if (errors == 0 && warnings == 0)
                    SetStatus("Tất cả 7/7 hạng mục đều ĐẠT — Hệ thống sẵn sàng nhận scan!");
                else
                    SetStatus(string.Format("Chẩn đoán xong: {0} lỗi, {1} cảnh báo.", errors, warnings));
            }
            finally
            {
                _btnRunDiag.Enabled = true;
            }
        }

        /// <summary>
        /// Replaces any existing watcher with one on the configured scan folder. A missing folder
        /// or a watcher error only changes the state label; nothing is thrown.
        /// </summary>
        private void StartFolderWatcher()
        {
            try
            {
                // The old watcher is stopped and disposed first, so two watchers never fire for
                // the same folder.
                if (_watcher != null)
                {
                    _watcher.EnableRaisingEvents = false;
                    _watcher.Dispose();
                    _watcher = null;
                }

                string folder = _config.ScanFolder;
                // Leaves _watcher null, so OnFormClosing's dispose is a no-op until a valid folder
                // is configured.
                if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                {
                    _lblWatcherState.Text = "● Thư mục nhận scan chưa tồn tại: " + folder;
                    _lblWatcherState.ForeColor = Color.Crimson;
                    return;
                }

                _watcher = new FileSystemWatcher(folder);
                // Only the top level of the folder is watched; scans saved into subfolders raise
                // no events.
                _watcher.IncludeSubdirectories = false;
                _watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite;
                _watcher.Created += OnScanFileEvent;
                _watcher.Renamed += OnScanFileEvent;
                // Watcher events arrive on thread-pool threads, so the list refresh is posted to
                // the UI thread.
                _watcher.Deleted += (s, e) => BeginInvoke(new Action(RefreshScanList));
                _watcher.EnableRaisingEvents = true;

                _lblWatcherState.Text = "● Đang trực nhận bản scan trực tiếp tại: " + folder;
                _lblWatcherState.ForeColor = AccentGreen;
            }
            catch (Exception ex)
            {
                _lblWatcherState.Text = "● Không theo dõi được thư mục: " + ex.Message;
                _lblWatcherState.ForeColor = Color.Crimson;
            }
        }

        /// <summary>
        /// Handles Created and Renamed events: it waits for the file to settle, refreshes the list
        /// and then notifies once per file.
        /// </summary>
        private void OnScanFileEvent(object sender, FileSystemEventArgs e)
        {
            // Names starting with "~" or ending in ".tmp" are skipped as temporary files; a later
            // rename to the final name raises Renamed and is handled then.
            if (e.Name.StartsWith("~") || e.Name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
                return;

            // Chờ file ghi xong hoàn toàn
            Task.Run(async () =>
            {
                // The 1.2-second wait gives the sender time to finish writing; a file deleted or
                // renamed away in that time is dropped.
                await Task.Delay(1200);
                if (!File.Exists(e.FullPath)) return;

                BeginInvoke(new Action(() =>
                {
                    // The list refreshes for every event; only the sound, balloon and auto-open
                    // below are deduplicated. Example: Created and then Renamed to the same path 2
                    // seconds apart notify once, while the same path 6 seconds later notifies
                    // again.
                    RefreshScanList();

                    // Chống hiển thị trùng lặp sự kiện
                    if (e.FullPath == _lastNotifyFile && (DateTime.Now - _lastNotifyTime).TotalSeconds < 5)
                        return;
                    _lastNotifyFile = e.FullPath;
                    _lastNotifyTime = DateTime.Now;

                    SetStatus("Vừa nhận bản scan mới: " + e.Name);

                    if (_config.PlaySoundOnNewScan)
                    {
                        try { System.Media.SystemSounds.Asterisk.Play(); } catch { }
                    }

                    if (_config.NotifyOnNewScan && _trayIcon != null)
                    {
                        _trayIcon.ShowBalloonTip(6000, "Đã nhận bản scan mới!", e.Name + "\nNhấn vào đây để mở file.", ToolTipIcon.Info);
                        // The tray icon's Tag keeps the last announced path for the balloon-click
                        // handler in InitializeTrayIcon.
                        _trayIcon.Tag = e.FullPath;
                    }

                    // Auto-open applies only to extensions that IsDocumentType accepts, so
                    // executable types are not launched automatically.
                    if (_config.AutoOpenNewScan && IsDocumentType(e.FullPath))
                        OpenFileSafe(e.FullPath);
                }));
            });
        }

        /// <summary>
        /// Clears the list first, so a missing folder or a read error leaves it empty rather than
        /// stale.
        /// </summary>
        private void RefreshScanList()
        {
            _lvScans.Items.Clear();
            string folder = _config.ScanFolder;
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return;

            try
            {
                var dirInfo = new DirectoryInfo(folder);
                // Only the 100 most recently written files are shown, newest first.
                var files = dirInfo.GetFiles()
                    .OrderByDescending(f => f.LastWriteTime)
                    .Take(100)
                    .ToArray();

                foreach (var f in files)
                {
                    var item = new ListViewItem(f.Name);
                    // The full path in Tag is what the open, rename and delete actions use, not
                    // the displayed name.
                    item.Tag = f.FullName;
                    item.SubItems.Add(f.LastWriteTime.ToString("dd/MM/yyyy HH:mm:ss"));
                    item.SubItems.Add(FormatSize(f.Length));
                    item.SubItems.Add(f.Extension.TrimStart('.').ToUpperInvariant());
                    _lvScans.Items.Add(item);
                }
            }
            catch { }
        }

        /// <summary>
        /// Does nothing when no row is selected; OpenFileSafe handles a path that no longer exists.
        /// </summary>
        private void OpenSelectedScan()
        {
            if (_lvScans.SelectedItems.Count == 0) return;
            string path = _lvScans.SelectedItems[0].Tag as string;
            OpenFileSafe(path);
        }

        /// <summary>
        /// Asks for a new base name and keeps the old extension; cancelling, a blank name or an
        /// unchanged name leaves the file alone.
        /// </summary>
        private void RenameSelectedScan()
        {
            if (_lvScans.SelectedItems.Count == 0) return;
            string path = _lvScans.SelectedItems[0].Tag as string;
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;

            string ext = Path.GetExtension(path);
            string baseName = Path.GetFileNameWithoutExtension(path);
            string newName = PromptInput("Đổi tên bản scan", "Nhập tên file mới (không cần gõ đuôi " + ext + "):", baseName);
            if (string.IsNullOrWhiteSpace(newName) || newName == baseName) return;

            try
            {
                string dir = Path.GetDirectoryName(path);
                // Only the ends of the name are trimmed; characters not allowed in file names make
                // the move throw, and the message box below reports it.
                string target = Path.Combine(dir, newName.Trim() + ext);
                // File.Move throws when the target already exists, so another scan is never
                // overwritten; the watcher's Renamed event may also refresh the list.
                File.Move(path, target);
                RefreshScanList();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Không thể đổi tên file: " + ex.Message, "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Deletes the selected file for good after a Yes/No confirmation; it does not go to the
        /// Recycle Bin.
        /// </summary>
        private void DeleteSelectedScan()
        {
            if (_lvScans.SelectedItems.Count == 0) return;
            string path = _lvScans.SelectedItems[0].Tag as string;
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;

            var resp = MessageBox.Show("Xóa vĩnh viễn file:\n" + Path.GetFileName(path) + "?", "Xác nhận xóa", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (resp == DialogResult.Yes)
            {
                try
                {
                    File.Delete(path);
                    RefreshScanList();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Không xóa được file: " + ex.Message, "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        private void SaveWatcherOptions()
        {
            // Runs on every change of any option box, except while ApplyConfigToUi assigns them.
            // Each run saves the whole config and rewrites the auto-start setting.
            if (_applyingConfig) return;
            _config.NotifyOnNewScan = _chkNotify.Checked;
            _config.PlaySoundOnNewScan = _chkSound.Checked;
            _config.AutoOpenNewScan = _chkAutoOpen.Checked;
            _config.AutoStartWithWindows = _chkAutoStart.Checked;
            _config.AutoSyncOnNetworkChange = _chkAutoSync.Checked;
            _config.MinimizeToTrayOnClose = _chkMinToTray.Checked;
            _config.Save();

            // Runs with every save, so toggling any option, not only auto-start, rewrites the
            // auto-start setting.
            WindowsSetupService.SetAutoStart(_config.AutoStartWithWindows, Application.ExecutablePath);
        }

        /// <summary>
        /// NetworkAddressChanged is raised on a background thread and often several times for one
        /// change; the work runs in a task so the event thread is not blocked.
        /// </summary>
        private void OnNetworkAddressChanged(object sender, EventArgs e)
        {
            // Read at event time, so unticking the option stops later syncs without unsubscribing.
            if (!_config.AutoSyncOnNetworkChange) return;

            Task.Run(async () =>
            {
                await Task.Delay(3000); // Chờ mạng ổn định lại
                string newIp = WindowsSetupService.DetectBestLanIp(_config.CopierIp);
                // Repeated events for the same change stop here once _lastKnownIp holds the new
                // address. An empty result keeps the old value, so the next change is still
                // compared against it.
                // The exchange checks and sets it in one step, so only one of the tasks goes on.
                if (string.IsNullOrEmpty(newIp) || System.Threading.Interlocked.Exchange(ref _lastKnownIp, newIp) == newIp) return;

                // Posted without waiting, so the copier sync below can start before the label and
                // log update.
                BeginInvoke(new Action(() =>
                {
                    _lblPcSummary.Text = string.Format("Máy: {0}  |  IP LAN: {1}", Environment.MachineName, newIp);
                    AppendLog("Phát hiện đổi IP mạng LAN -> " + newIp);
                }));

                // Nếu đang dùng IP mode, tự động đăng ký IP mới lên máy photo
                if (!_config.UseHostname && _config.EntryNumber > 0)
                {
                    try
                    {
                        // Only IP mode with a saved entry number needs a sync, since a hostname
                        // entry does not change when the IP changes.
                        var client = new KonicaWcdClient(_config.CopierIp, 8000);
                        var entry = client.GetEntryDetail(_config.EntryNumber, out _);
                        if (entry != null)
                        {
                            // The entry is rewritten with the new host and its own name, folder,
                            // user and WellUse flag. The empty password goes with the change flag
                            // set to false, and the null callback means no progress lines are
                            // logged.
                            client.UpsertSmbEntry(_config.EntryNumber, entry.Name, newIp, entry.Folder,
                                entry.User, "", false, entry.WellUse, null);

                            BeginInvoke(new Action(() =>
                            {
                                AppendLog("Đã TỰ ĐỘNG đồng bộ IP mới (" + newIp + ") lên máy photo!");
                                _trayIcon?.ShowBalloonTip(4000, "Konica Scan Pro", "Đã tự cập nhật IP mới (" + newIp + ") lên máy photo!", ToolTipIcon.Info);
                            }));
                        }
                    }
                    catch (Exception ex)
                    {
                        BeginInvoke(new Action(() =>
                        {
                            AppendLog("Lỗi tự đồng bộ IP mới (" + newIp + ") lên máy photo: " + ex.Message);
                            _trayIcon?.ShowBalloonTip(4000, "Konica Scan Pro", "Chưa cập nhật được IP mới (" + newIp + ") lên máy photo!", ToolTipIcon.Warning);
                        }));
                    }
                }
            });
        }

        /// <summary>
        /// Builds the tray icon and its menu; the icon is visible from startup, not only when the
        /// window is hidden.
        /// </summary>
        private void InitializeTrayIcon()
        {
            ContextMenuStrip cms = new ContextMenuStrip();
            cms.Items.Add("Mở Konica Scan Pro", null, (s, e) => RestoreFromTray());
            cms.Items.Add("Mở thư mục Scan", null, (s, e) => OpenScanFolder());
            cms.Items.Add(new ToolStripSeparator());
            // Sets _forceExit before Close so OnFormClosing does not hide the window to the tray
            // again.
            cms.Items.Add("Thoát hoàn toàn", null, (s, e) => { _forceExit = true; _trayIcon.Visible = false; Close(); });

            _trayIcon = new NotifyIcon
            {
                Icon = CreateAppIcon(),
                Text = "Konica Scan Pro — Đang nhận bản scan",
                ContextMenuStrip = cms,
                Visible = true
            };
            _trayIcon.DoubleClick += (s, e) => RestoreFromTray();
            // Tag is set only by new-scan balloons, so a click on any later balloon opens the last
            // announced scan if it still exists and is a document type; otherwise it restores the
            // window.
            _trayIcon.BalloonTipClicked += (s, e) =>
            {
                string p = _trayIcon.Tag as string;
                if (!string.IsNullOrEmpty(p) && File.Exists(p) && IsDocumentType(p))
                    OpenFileSafe(p);
                else
                    RestoreFromTray();
            };
        }

        /// <summary>
        /// Undoes the hide-to-tray steps: taskbar button, visibility and a minimized state, then
        /// brings the window to the front.
        /// </summary>
        private void RestoreFromTray()
        {
            ShowInTaskbar = true;
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        }

        /// <summary>
        /// A user close with the tray option on only hides the window so the watcher keeps running.
        /// Exit from the tray menu, or a close for any other reason such as Windows shutting down,
        /// really closes.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!_forceExit && _config.MinimizeToTrayOnClose && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                ShowInTaskbar = false;
                _trayIcon?.ShowBalloonTip(3000, "Konica Scan Pro đang chạy ẩn", "Phần mềm tiếp tục trực nhận bản scan dưới khay hệ thống.", ToolTipIcon.Info);
                return;
            }

            // Hiding the icon before exit removes it from the tray at once.
            if (_trayIcon != null) _trayIcon.Visible = false;
            _watcher?.Dispose();
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Uses the folder typed in the setup tab, which can differ from the watched folder until
        /// setup saves it.
        /// </summary>
        private void OpenScanFolder()
        {
            string folder = _txtScanFolder.Text.Trim();
            if (Directory.Exists(folder))
            {
                Process.Start("explorer.exe", "\"" + folder + "\"");
            }
            else
            {
                MessageBox.Show("Thư mục chưa tồn tại: " + folder, "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Looks in the program's own folder and prefers the HTML guide over the README when both
        /// exist.
        /// </summary>
        private void OpenGuideFile()
        {
            string appDir = AppDomain.CurrentDomain.BaseDirectory;
            string html = Path.Combine(appDir, "HUONG_DAN_SU_DUNG.html");
            string md = Path.Combine(appDir, "README.md");

            if (File.Exists(html)) OpenFileSafe(html);
            else if (File.Exists(md)) OpenFileSafe(md);
            else MessageBox.Show("Không tìm thấy file hướng dẫn đi kèm.", "Hướng dẫn", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Any failure to launch the browser is ignored without a message.
        /// </summary>
        private static void OpenUrl(string url)
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
        }

        /// <summary>
        /// Opens the file with its associated program; a null, empty or missing path does nothing,
        /// and a launch error shows a message box.
        /// </summary>
        private static void OpenFileSafe(string path)
        {
            try
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                    Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Không thể mở file: " + ex.Message, "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Shell API that reports whether Windows treats a file extension, passed with its leading
        /// dot, as dangerous to open.
        /// </summary>
        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool AssocIsDangerous(string pszAssoc);

        /// <summary>
        /// Decides whether a file may be opened automatically: it must have an extension that
        /// Windows does not mark as dangerous.
        /// </summary>
        private static bool IsDocumentType(string path)
        {
            string ext = Path.GetExtension(path);
            // A file with no extension counts as a document; the shell then decides how to open
            // it.
            if (string.IsNullOrEmpty(ext)) return true;
            // If the native call fails, the file is treated as unsafe to auto-open, so errors
            // never lead to launching a file.
            try { return !AssocIsDangerous(ext); }
            catch { return false; }
        }

        /// <summary>
        /// Uses 1024-based units and the current culture's decimal separator. Example: 500 gives
        /// "500 B", 1536 gives "1.5 KB", and 1048576 gives "1.00 MB".
        /// </summary>
        private static string FormatSize(long bytes)
        {
            if (bytes < 1024) return bytes + " B";
            if (bytes < 1024 * 1024) return (bytes / 1024.0).ToString("0.0") + " KB";
            return (bytes / (1024.0 * 1024.0)).ToString("0.00") + " MB";
        }

        /// <summary>
        /// Shows a small modal input box with OK and Cancel bound to Enter and Esc; it returns the
        /// typed text, or null on Cancel or when the window is closed.
        /// </summary>
        private static string PromptInput(string title, string prompt, string defaultVal)
        {
            using (Form frm = new Form
            {
                Text = title,
                Size = new Size(420, 155),
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MaximizeBox = false,
                MinimizeBox = false
            })
            {
                Label lbl = new Label { Text = prompt, Location = new Point(14, 14), AutoSize = true };
                TextBox txt = new TextBox { Text = defaultVal, Location = new Point(14, 40), Width = 374 };
                Button btnOk = new Button { Text = "Lưu", DialogResult = DialogResult.OK, Location = new Point(226, 76), Width = 75 };
                Button btnCancel = new Button { Text = "Hủy", DialogResult = DialogResult.Cancel, Location = new Point(312, 76), Width = 75 };

                frm.Controls.AddRange(new Control[] { lbl, txt, btnOk, btnCancel });
                frm.AcceptButton = btnOk;
                frm.CancelButton = btnCancel;
                // The text box is read after ShowDialog returns but before the form is disposed at
                // the end of the using block.
                return frm.ShowDialog() == DialogResult.OK ? txt.Text : null;
            }
        }

        /// <summary>
        /// Draws a 32 by 32 icon: a blue circle holding a white square crossed by a horizontal
        /// line.
        /// </summary>
        private static Icon CreateAppIcon()
        {
            using (Bitmap bmp = new Bitmap(32, 32))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    using (SolidBrush bg = new SolidBrush(PrimaryBlue))
                        g.FillEllipse(bg, 1, 1, 30, 30);
                    using (Pen pen = new Pen(Color.White, 2.2f))
                    {
                        g.DrawRectangle(pen, 8, 8, 16, 16);
                        g.DrawLine(pen, 6, 16, 26, 16);
                    }
                    // GetHicon creates a new icon handle that outlives the bitmap, so the returned
                    // icon stays usable after the bitmap is disposed.
                    return Icon.FromHandle(bmp.GetHicon());
                }
            }
        }

        // Color Theme
        private static readonly Color PrimaryBlue = Color.FromArgb(24, 98, 214);
        /// <summary>
        /// Theme colours are static so the static CreateAppIcon can use them as well as the
        /// instance layout code.
        /// </summary>
        private static readonly Color PrimaryBlueDark = Color.FromArgb(16, 74, 168);
        private static readonly Color AccentGreen = Color.FromArgb(20, 140, 72);
        private static readonly Color BgLight = Color.FromArgb(245, 247, 251);
        private static readonly Color CardBg = Color.White;
        private static readonly Color TextDark = Color.FromArgb(30, 41, 59);
        private static readonly Color TextMuted = Color.FromArgb(100, 116, 139);
        private static readonly Color BorderColor = Color.FromArgb(220, 226, 236);
    }
}
