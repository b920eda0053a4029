/*
 * Builds and drives the main window: a menu, a connection bar with the device list, the
 * automatic-connection box and the Connect button, page buttons and tabs, a log panel with a timed
 * progress bar, and a status line for service messages and the interface state. The constructor
 * records the creating thread as the UI thread and reads the saved settings from Config.db before
 * laying out the controls. It then forces the window handle so that calls from other threads work
 * at once. User actions leave the form as events such as ClickOnConnect, SwitchToManualConnection
 * and ClickOnClose, and settings the user changes are written back to Config.db one row at a time.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using PRG007_V3.Gui;
using PRG007_V3.Properties;

namespace PRG007_V3
{
    /// <summary>
    /// The main window: menu, connection bar, device tabs (GuiManager.Pages.cs), log and status line.
    /// Members called by the main loop, the USB thread or the polling worker only touch cached
    /// fields on the caller's thread and pass control work to the UI thread through RunOnUi.
    /// </summary>
    public partial class GuiManager : Form
    {
        #region Events
        /// <summary>
        /// ClickOnConnect comes from ConnectClick, SwitchToManualConnection from turning the
        /// automatic box off, and ClickOnClose, once only, from RaiseClickOnClose; handlers run on
        /// the thread that raises the event, which is the UI thread for the first two.
        /// </summary>
        public event EventHandler<ChoosedDevice> ClickOnConnect;
        public event EventHandler SwitchToManualConnection;
        public event EventHandler RestartApplication;
        public event EventHandler<EERowsToStore> ClickOnSaveCfg;
        public event EventHandler<EESelectedCells> ClickOnLoadCfg;
        public event EventHandler ClickOnReset;
        public event EventHandler ClickOnLoadParameters;
        public event EventHandler<ParametersToStore> ClickOnSaveParameters;
        public event EventHandler ClickOnResetParameters;
        public event EventHandler<ParametersToStore> ParameterModified;
        public event EventHandler ClickOnClose;
        public event EventHandler<FileStream> GenerateReport;
        public event EventHandler<ManualUpdateData> ManualUpdate;
        public event EventHandler StartRendering;
        public event EventHandler EndRendering;
        public event EventHandler ClickOnLoadLog;
        public event EventHandler ClickOnResetLog;
        public event EventHandler ClickOnResetReg;
        public event EventHandler<FileStream> FwUpdate_FromTestMode;
        public event EventHandler<MessageToSend> MessageManualySent;
        #endregion Events

        #region Shared with GuiManager.Pages.cs
        private TabControl _TabPages;
        private MenuStrip _Menu;
        private ToolStripMenuItem _MenuFile;
        private ToolStripMenuItem _MenuTools;
        private ToolStripMenuItem _MenuHelp;
        private FlowLayoutPanel _PageButtons;
        private RichTextBox _LogBox;                    // the log panel (report source)
        private SqlLiteManager _GuiConfig;              // Config.db
        private Languages _Language = Languages.LANG_ENGLISH;
        /// <summary>
        /// Volatile so that the DebugLvl property, read from other threads, sees the value loaded
        /// in the constructor.
        /// </summary>
        private volatile DebugLevel _DebugLvl = DebugLevel.DEBUG_LVL_0;
        private volatile bool _IsConnect;
        private volatile bool _EditUnlocked = true;     // false from PasswordRequired until PasswordOk

        /// <summary>Implemented in GuiManager.Pages.cs: adds its buttons and menu items.</summary>
        partial void InitPagesUi();

        /// <summary>Implemented in GuiManager.Pages.cs: runs on the UI thread once the password is OK.</summary>
        partial void OnEditUnlocked();
        #endregion Shared with GuiManager.Pages.cs

        #region Private fields
        /// <summary>
        /// An entry of the device combo box: the list shows ToString, that is Name, and Key is the
        /// idx passed to AddSuportedDevice, which SelectDevice searches for.
        /// </summary>
        private class DeviceItem
        {
            public int Key;
            public string Name;
            public override string ToString() { return Name; }
        }

        /// <summary>
        /// The thread that ran the constructor; RunOnUi compares against it, so the form has to be
        /// created on the thread that later runs its message loop.
        /// </summary>
        private readonly Thread _UiThread;
        private readonly FormsFactory _FormsFactory = new FormsFactory();
        private InfoData _Infos;
        private ComboBox _DeviceList;
        private CheckBox _AutoConnectBox;
        private Button _ConnectButton;
        private Label _ProductLabel;
        private Label _ModuleLabel;
        private Label _StatusLabel;
        private Label _InterfaceLabel;
        private Label _ProgressLabel;
        private ProgressBar _ProgressBar;
        /// <summary>
        /// A Windows Forms timer raises Tick on the UI thread, so ProgressTimer_Tick can set the
        /// bar directly.
        /// </summary>
        private System.Windows.Forms.Timer _ProgressTimer;
        private DateTime _ProgressStart;
        private int _ProgressDurationMs;

        /// <summary>
        /// These fields are written on one thread and read on another (through the properties or
        /// ShowInterfaceState), hence volatile; _AutoConnect starts true and LoadGuiConfig may
        /// override it.
        /// </summary>
        private volatile bool _AutoConnect = true;
        private volatile int _SelectedDeviceId = -1;
        private volatile string _SelectedDeviceName = "";
        /// <summary>
        /// Key of the last device the user chose, -1 until Config.db provides one;
        /// AddSuportedDevice selects the entry with this key when it arrives.
        /// </summary>
        private int _LastDeviceIdx = -1;
        private volatile bool _UsbConnected;
        /// <summary>
        /// False until the first IsUsbConnected call, which therefore always redraws the interface
        /// state even if the value is unchanged.
        /// </summary>
        private volatile bool _UsbStateShown;
        private volatile bool _UsbFail;
        private volatile bool _InterfaceOld;
        private volatile bool _InterfaceFail;
        private volatile string _InterfaceText;
        /// <summary>
        /// Set once in RaiseClickOnClose, so ClickOnClose is raised a single time even when both
        /// FormClosed and ApplicationExit arrive.
        /// </summary>
        private bool _CloseRaised;
        private byte _ShownDeviceId;
        /// <summary>
        /// Cap on the log text: past 200000 characters, AppendLog keeps only the last 100000 before
        /// appending.
        /// </summary>
        private const int _MaxLogChars = 200000;
        #endregion Private fields

        public GuiManager(bool isMsProg, bool isBetaVersion, bool isAutoUpdate, string debugLevelPassword, string superUser,
                          int maxParametersPerPanel, byte[] usbManagerVersion, byte[] mtBusVersion,
                          byte[] contentManagerVersion, byte[] sqlLiteManagerVersion, UpdatePatchData updatePatchData)
        {
            // Captured before anything else, so RunOnUi calls made during construction run
            // directly.
            _UiThread = Thread.CurrentThread;
            _Infos.UsbVersion = VersionText(usbManagerVersion);
            _Infos.MtBusVersion = VersionText(mtBusVersion);
            _Infos.ContentManagerVersion = VersionText(contentManagerVersion);
            _Infos.SqlLiteManagerVersion = VersionText(sqlLiteManagerVersion);
            _Infos.ProtocolsPatchVersion = updatePatchData.ProtocolsVersion;
            _Infos.Prj007Version = Application.ProductVersion;
            _Infos.SupportedDevices = "";

            // The config must be read before BuildLayout, which uses _AutoConnect for the initial
            // check box state and for enabling the device list; InitPagesUi then adds to the menu
            // and button panel that BuildLayout created.
            LoadGuiConfig();
            BuildLayout();
            InitPagesUi();

            // PasswordOk unlocks editing; ApplicationExit lets the close event fire even when no
            // FormClosed arrives.
            _FormsFactory.PasswordOk += FormsFactory_PasswordOk;
            Application.ApplicationExit += Application_ApplicationExit;
            // Calls from the other threads can come before Application.Run: the handle must exist.
            IntPtr handle = Handle;
        }

        #region Layout
        private void BuildLayout()
        {
            SuspendLayout();
            Text = SystemCfg.ApplicationName;
            Icon = Icon.FromHandle(Resources.Logo_SYLANIX_50x50.GetHicon());
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1000, 720);
            MinimumSize = new Size(700, 500);

            // Menu
            _Menu = new MenuStrip { Dock = DockStyle.Top };
            _MenuFile = new ToolStripMenuItem("File");
            _MenuTools = new ToolStripMenuItem("Tools");
            _MenuHelp = new ToolStripMenuItem("Help");
            ToolStripMenuItem info = new ToolStripMenuItem("Info...");
            info.Click += (s, e) => ShowInfo();
            _MenuHelp.DropDownItems.Add(info);
            _Menu.Items.AddRange(new ToolStripItem[] { _MenuFile, _MenuTools, _MenuHelp });
            MainMenuStrip = _Menu;

            // Connection bar
            FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 36, WrapContents = false, Padding = new Padding(4) };
            // The list is usable only in manual mode; its initial state follows the loaded
            // setting.
            _DeviceList = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200, Enabled = !_AutoConnect };
            _DeviceList.SelectedIndexChanged += DeviceList_SelectedIndexChanged;
            _DeviceList.SelectionChangeCommitted += DeviceList_SelectionChangeCommitted;
            // Checked is set in the initializer, before CheckedChanged is subscribed on the next
            // line, so building the form neither writes Config.db nor raises
            // SwitchToManualConnection.
            _AutoConnectBox = new CheckBox { Text = "Automatic connection", AutoSize = true, Checked = _AutoConnect, Margin = new Padding(8, 5, 3, 3) };
            _AutoConnectBox.CheckedChanged += AutoConnectBox_CheckedChanged;
            _ConnectButton = new Button { Text = "Connect", Width = 90 };
            // The button goes through ConnectClick, the same path ForceReconnect uses.
            _ConnectButton.Click += (s, e) => ConnectClick();
            _ProductLabel = new Label { AutoSize = true, Margin = new Padding(16, 7, 3, 3), Font = new Font(Font, FontStyle.Bold) };
            _ModuleLabel = new Label { AutoSize = true, Margin = new Padding(16, 7, 3, 3) };
            bar.Controls.Add(new Label { Text = "Device:", AutoSize = true, Margin = new Padding(3, 7, 3, 3) });
            bar.Controls.Add(_DeviceList);
            bar.Controls.Add(_AutoConnectBox);
            bar.Controls.Add(_ConnectButton);
            bar.Controls.Add(_ProductLabel);
            bar.Controls.Add(_ModuleLabel);

            // Page buttons (filled by GuiManager.Pages.cs) and device tabs
            _PageButtons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(2) };
            _TabPages = new TabControl { Dock = DockStyle.Fill };

            // Log panel with its progress bar
            Panel logPanel = new Panel { Dock = DockStyle.Bottom, Height = 150 };
            _LogBox = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, BackColor = Color.White, Font = new Font(FontFamily.GenericMonospace, 8.25f), WordWrap = false };
            Panel progressPanel = new Panel { Dock = DockStyle.Bottom, Height = 18 };
            _ProgressBar = new ProgressBar { Dock = DockStyle.Fill, Minimum = 0, Maximum = 100 };
            _ProgressLabel = new Label { Dock = DockStyle.Right, Width = 250, TextAlign = ContentAlignment.MiddleLeft };
            progressPanel.Controls.Add(_ProgressBar);
            progressPanel.Controls.Add(_ProgressLabel);
            logPanel.Controls.Add(_LogBox);
            logPanel.Controls.Add(progressPanel);
            // Ticks every 50 ms, so a 400 ms run advances the bar about 12 or 13 points per tick
            // and a 20 s run a quarter of a point.
            _ProgressTimer = new System.Windows.Forms.Timer { Interval = 50 };
            _ProgressTimer.Tick += ProgressTimer_Tick;

            // Status line: service message and interface state
            Panel status = new Panel { Dock = DockStyle.Bottom, Height = 24 };
            _StatusLabel = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, BorderStyle = BorderStyle.Fixed3D };
            _InterfaceLabel = new Label { Dock = DockStyle.Right, Width = 330, TextAlign = ContentAlignment.MiddleLeft, BorderStyle = BorderStyle.Fixed3D };
            status.Controls.Add(_StatusLabel);
            status.Controls.Add(_InterfaceLabel);

            // Docking runs from the last added control: the fill control goes first.
            Controls.Add(_TabPages);
            Controls.Add(_PageButtons);
            Controls.Add(bar);
            Controls.Add(_Menu);
            Controls.Add(logPanel);
            Controls.Add(status);
            ResumeLayout(true);

            // At this point _UsbConnected is false, so the interface label starts as not
            // connected, in the base colour.
            ShowInterfaceState();
        }
        #endregion Layout

        #region Threading and configuration
        /// <summary>
        /// Runs the action on the UI thread: directly when already there, otherwise with BeginInvoke.
        /// Without a window handle (closed) the action is dropped.
        /// </summary>
        private void RunOnUi(Action action)
        {
            // A disposed form would throw on BeginInvoke, so the call is dropped before that.
            if (IsDisposed) return;
            try
            {
                // On the UI thread the action runs at once, before RunOnUi returns; from any other
                // thread it is queued and RunOnUi returns without waiting.
                if (Thread.CurrentThread == _UiThread) action();
                else if (IsHandleCreated) BeginInvoke(action);
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }   // the handle went while closing
        }

        /// <summary>
        /// Runs the action on the UI thread and returns when it has run (Invoke from other threads).
        /// Without a window handle (closed) the action is dropped.
        /// </summary>
        private void RunOnUiAndWait(Action action)
        {
            if (IsDisposed) return;
            try
            {
                // Unlike RunOnUi, the non-UI path has no IsHandleCreated check: Invoke blocks the
                // caller until the UI thread has run the action, and a missing handle surfaces as
                // the caught InvalidOperationException.
                if (Thread.CurrentThread == _UiThread) action();
                else Invoke(action);
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }   // the handle went while closing
        }

        private void LoadGuiConfig()
        {
            try
            {
                // Any failure in opening or querying leaves _GuiConfig null, which turns every
                // later SetGuiConfig into a no-op.
                _GuiConfig = new SqlLiteManager(true);
                _GuiConfig.Connect(SystemCfg.UserLocalFilePath + "\\Config.db", true);
                Dictionary<int, SqlLiteManager.GuiConfig> cfg = _GuiConfig.Query_GetGUIConfig();
                SqlLiteManager.GuiConfig row;
                // Each row is optional, so a missing index keeps the field's default; the
                // auto-connect row counts any nonzero value as on.
                if (cfg.TryGetValue((int)CfgIndex.CFG_IDX_AUTOCON, out row)) _AutoConnect = row.Value != 0;
                if (cfg.TryGetValue((int)CfgIndex.CFG_IDX_LASTDEV_IDX, out row)) _LastDeviceIdx = row.Value;
                if (cfg.TryGetValue((int)CfgIndex.CFG_IDX_LANG_IDX, out row)) _Language = (Languages)row.Value;
                if (cfg.TryGetValue((int)CfgIndex.CFG_IDX_DEBUG_LVL, out row)) _DebugLvl = (DebugLevel)row.Value;
            }
            catch (Exception ex)
            {
                // Defaults stay: automatic connection, English, user level.
                Console.WriteLine("GUI config not read: " + ex.Message);
                _GuiConfig = null;
            }
        }

        /// <summary>Writes one Tb_GUIcfg row back to Config.db.</summary>
        private void SetGuiConfig(CfgIndex idx, int value)
        {
            if (_GuiConfig == null) return;
            try
            {
                // Locking the manager instance serialises this write with any other code that
                // locks the same object.
                lock (_GuiConfig) _GuiConfig.Query_SetGUIConfig((int)idx, value);
            }
            catch (Exception ex)
            {
                Console.WriteLine("GUI config not written: " + ex.Message);
            }
        }

        private static string VersionText(byte[] version)
        {
            // Only the first two bytes are used: {3, 7} gives "3.7", and a null or one-byte array
            // gives "-".
            if (version == null || version.Length < 2) return "-";
            return version[0] + "." + version[1];
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            // base.OnFormClosed raises FormClosed first; ClickOnClose follows it.
            RaiseClickOnClose();
        }

        /// <summary>
        /// Raised once, on FormClosed or on Application.Exit (under Mono Exit closes no form). The
        /// handler stops the main loop and disposes this form, so the process can end.
        /// </summary>
        private void RaiseClickOnClose()
        {
            if (_CloseRaised) return;
            _CloseRaised = true;
            // Unsubscribing keeps the static ApplicationExit event from reaching this form again,
            // and stopping the timer keeps Tick from touching controls while the handler disposes
            // the form.
            Application.ApplicationExit -= Application_ApplicationExit;
            _ProgressTimer.Stop();
            ClickOnClose?.Invoke(this, EventArgs.Empty);
        }

        private void Application_ApplicationExit(object sender, EventArgs e)
        {
            RaiseClickOnClose();
        }
        #endregion Threading and configuration

        #region Device list and connection
        public bool IsConnect { get { return _IsConnect; } }

        public bool AutomaticConnection { get { return _AutoConnect; } }

        public int SelectedDeviceId { get { return _SelectedDeviceId; } }

        public string SelectedDeviceName { get { return _SelectedDeviceName; } }

        public DebugLevel DebugLvl { get { return _DebugLvl; } }

        /// <summary>Adds a device to the list; idx is what SelectedDeviceId returns for it.</summary>
        public void AddSuportedDevice(int idx, string name)
        {
            RunOnUi(() =>
            {
                // Also builds the comma-separated name list that ShowInfo displays.
                _DeviceList.Items.Add(new DeviceItem { Key = idx, Name = name });
                _Infos.SupportedDevices += (_Infos.SupportedDevices.Length > 0 ? ", " : "") + name;
                // The first device added is selected because nothing is selected yet; a later one
                // takes over only if its key is the stored last device. With keys 3, 5 and 7 added
                // and _LastDeviceIdx at 5, 3 is selected, then 5, and 7 leaves 5 in place.
                if (idx == _LastDeviceIdx || _DeviceList.SelectedIndex < 0) SelectDevice(idx);
            });
        }

        public void ForceAutomaticConnection()
        {
            _AutoConnect = true;
            // Setting Checked to true raises CheckedChanged only if it was false; the handler then
            // disables the list and stores the setting, and when the box is already checked
            // nothing more happens.
            RunOnUi(() => _AutoConnectBox.Checked = true);
        }

        /// <summary>
        /// Acts as a click on Connect, before returning: the main loop calls it at the end of a
        /// firmware update and leaves the update sub-state only through the connect it starts.
        /// </summary>
        public void ForceReconnect()
        {
            RunOnUiAndWait(ConnectClick);
        }

        /// <summary>
        /// Shows the identified product and selects its list entry. A known device (id and name
        /// given) sets IsConnect; name and version texts may be null or empty.
        /// </summary>
        public void ConnectedProductId(int guiIndex, byte deviceId, string name, string versionText, string other)
        {
            // The module text stays while the same device is shown (a second label update adds to it).
            bool sameDevice = _IsConnect && deviceId == _ShownDeviceId;
            // Compared before this overwrite: showing id 12 twice while connected keeps the module
            // label, and a different id clears it.
            _ShownDeviceId = deviceId;
            // An unknown device (id 0 or no name) leaves _IsConnect as it was; editing is unlocked
            // for any product shown.
            if (deviceId != 0 && !string.IsNullOrEmpty(name)) _IsConnect = true;
            _EditUnlocked = true;
            RunOnUi(() =>
            {
                string text = (name ?? "") + "   " + (versionText ?? "");
                // "N/A" counts as no extra text.
                if (!string.IsNullOrEmpty(other) && other != "N/A") text += "   " + other;
                _ProductLabel.Text = text.Trim();
                if (!sameDevice) _ModuleLabel.Text = "";
                SelectDevice(guiIndex);
            });
        }

        /// <summary>Shows the auxiliary module: raw is [HW, ModuleId, FW, CIM, HPC-HW] (3 bytes on error).</summary>
        public void ModuleId(string name, byte[] raw)
        {
            string text = "Module: " + (name ?? "unknown");
            if (raw != null && raw.Length >= 3)
                text += "  (Id " + raw[1].ToString("D2") + "  HW " + raw[0].ToString("D2") + "  FW " + raw[2].ToString("D2") + ")";
            RunOnUi(() => _ModuleLabel.Text = text);
        }

        private void SelectDevice(int key)
        {
            // A key not in the list leaves the current selection unchanged. Setting SelectedIndex
            // raises SelectedIndexChanged but not SelectionChangeCommitted, so a selection made in
            // code updates the cached id and name without storing a new last device.
            for (int i = 0; i < _DeviceList.Items.Count; i++)
            {
                if (((DeviceItem)_DeviceList.Items[i]).Key == key)
                {
                    _DeviceList.SelectedIndex = i;
                    return;
                }
            }
        }

        /// <summary>
        /// Copies the selection into volatile fields, so other threads read SelectedDeviceId and
        /// SelectedDeviceName without touching the control.
        /// </summary>
        private void DeviceList_SelectedIndexChanged(object sender, EventArgs e)
        {
            DeviceItem item = _DeviceList.SelectedItem as DeviceItem;
            if (item == null) return;
            _SelectedDeviceName = item.Name;
            _SelectedDeviceId = item.Key;
        }

        // Only a choice made by the user is stored as the last device.
        private void DeviceList_SelectionChangeCommitted(object sender, EventArgs e)
        {
            DeviceItem item = _DeviceList.SelectedItem as DeviceItem;
            // A choice equal to the stored key is not written again.
            if (item == null || item.Key == _LastDeviceIdx) return;
            _LastDeviceIdx = item.Key;
            SetGuiConfig(CfgIndex.CFG_IDX_LASTDEV_IDX, item.Key);
        }

        private void AutoConnectBox_CheckedChanged(object sender, EventArgs e)
        {
            bool auto = _AutoConnectBox.Checked;
            _AutoConnect = auto;
            _DeviceList.Enabled = !auto;
            SetGuiConfig(CfgIndex.CFG_IDX_AUTOCON, auto ? 1 : 0);
            // Only the switch to manual raises an event; turning automatic back on just stores the
            // setting.
            if (!auto) SwitchToManualConnection?.Invoke(this, EventArgs.Empty);
        }

        private void ConnectClick()
        {
            // Without the USB interface no connect is attempted: the user gets a warning and
            // ClickOnConnect is not raised.
            if (!_UsbConnected)
            {
                ServiceMessage(ServiceMsg.SERV_MSG_WARNING_INTERF_NOT_CONNECTED);
                return;
            }
            // The content manager drops the device shown so far and, while IsConnect is false,
            // retries by itself (three manual failures switch to automatic).
            _IsConnect = false;
            ClickOnConnect?.Invoke(this, new ChoosedDevice(_SelectedDeviceName));
        }
        #endregion Device list and connection

        #region Interface state
        public void IsUsbConnected(bool connected)
        {
            // changed is also true on the very first call, so the initial state is drawn even when
            // it equals the default false.
            bool changed = _UsbConnected != connected || !_UsbStateShown;
            _UsbConnected = connected;
            if (!changed) return;
            _UsbStateShown = true;
            // A fail is cleared when the USB link comes back.
            if (connected) _UsbFail = false;
            else ClearDeviceLabels();
            RunOnUi(ShowInterfaceState);
        }

        /// <summary>
        /// Read from other threads without marshalling; only the setter touches the screen, through
        /// RunOnUi.
        /// </summary>
        public bool IsUsbFail
        {
            get { return _UsbFail; }
            set
            {
                // Redraws on every set, even when the value does not change.
                _UsbFail = value;
                RunOnUi(ShowInterfaceState);
            }
        }

        /// <summary>Shows the interface id and version; (0, 0, 0, false) clears them.</summary>
        public void InterfaceId(byte id, byte version, byte subVersion, bool isFail)
        {
            // Any call other than the all-zero, no-fail one is formatted with two digits per byte:
            // id 5, version 1 and sub-version 3 give "Id 05  Ver. 01.03".
            if (id == 0 && version == 0 && subVersion == 0 && !isFail)
            {
                _InterfaceText = null;
                _InterfaceOld = false;
                ClearDeviceLabels();
            }
            else _InterfaceText = "Id " + id.ToString("D2") + "  Ver. " + version.ToString("D2") + "." + subVersion.ToString("D2");
            // The fail flag is taken in both branches.
            _InterfaceFail = isFail;
            RunOnUi(ShowInterfaceState);
        }

        public void InterfaceOldFW()
        {
            _InterfaceOld = true;
            // The warning box is queued on the UI thread, so the caller does not wait for the user
            // to close it.
            RunOnUi(() =>
            {
                ShowInterfaceState();
                MessageBox.Show(this, "The interface firmware is too old for this program.\r\nPlease update the interface firmware.",
                                "Interface", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            });
        }

        private void ClearDeviceLabels()
        {
            // Marshalled because IsUsbConnected and InterfaceId call this from whatever thread
            // reports the interface.
            RunOnUi(() =>
            {
                _ProductLabel.Text = "";
                _ModuleLabel.Text = "";
            });
        }

        /// <summary>
        /// Must run on the UI thread because it sets the label; the checks go in priority order, so
        /// a USB fail hides every other state and old firmware takes the place of the id colour.
        /// </summary>
        private void ShowInterfaceState()
        {
            string text;
            ServiceMessageBackGrounds bkg;
            if (_UsbFail) { text = "USB fail: disconnect and reconnect the USB cable"; bkg = ServiceMessageBackGrounds.BKG_RED; }
            else if (!_UsbConnected) { text = "Interface not connected"; bkg = ServiceMessageBackGrounds.BKG_BASE; }
            else if (_InterfaceOld) { text = "Interface " + _InterfaceText + ": old firmware"; bkg = ServiceMessageBackGrounds.BKG_RED; }
            else if (_InterfaceText == null) { text = "Interface connected"; bkg = ServiceMessageBackGrounds.BKG_BLUE; }
            else
            {
                text = "Interface " + _InterfaceText;
                // A known interface shows green, or red when the last InterfaceId reported a fail.
                bkg = _InterfaceFail ? ServiceMessageBackGrounds.BKG_RED : ServiceMessageBackGrounds.BKG_GREEN;
            }
            _InterfaceLabel.Text = text;
            _InterfaceLabel.BackColor = BackGroundColor(bkg);
        }
        #endregion Interface state

        #region Status line, log, messages
        public void ServiceMessage(ServiceMsg msg, string extra = null)
        {
            string text;
            ServiceMessageBackGrounds bkg;
            // Text and colour are chosen on the caller's thread; only the label update is
            // marshalled.
            switch (msg)
            {
                case ServiceMsg.SERV_MSG_INTERFACE_OK: text = "Interface OK"; bkg = ServiceMessageBackGrounds.BKG_GREEN; break;
                case ServiceMsg.SERV_MSG_DEVICE_SEARCHING: text = "Searching for a device..."; bkg = ServiceMessageBackGrounds.BKG_BLUE; break;
                case ServiceMsg.SERV_MSG_OK_CONNECTED: text = "Device connected"; bkg = ServiceMessageBackGrounds.BKG_GREEN; break;
                case ServiceMsg.SERV_MSG_OK_CFG_LOAD: text = "Configuration loaded"; bkg = ServiceMessageBackGrounds.BKG_GREEN; break;
                case ServiceMsg.SERV_MSG_WARNING_INTERF_NOT_CONNECTED: text = "Interface not connected: plug in the USB interface"; bkg = ServiceMessageBackGrounds.BKG_RED; break;
                case ServiceMsg.SERV_MSG_WARNING_DEVICE_ALREADY_CONNECTED: text = "Device already connected"; bkg = ServiceMessageBackGrounds.BKG_BLUE; break;
                case ServiceMsg.SERV_MSG_WARNING_UNKNOW_DEVICE: text = "Unknown device or no device found"; bkg = ServiceMessageBackGrounds.BKG_RED; break;
                case ServiceMsg.SERV_MSG_WARNING_SAVE_DISABLED: text = "Saving is disabled"; bkg = ServiceMessageBackGrounds.BKG_RED; break;
                case ServiceMsg.SERV_MSG_ERROR_PARAMETER: text = "Parameter error"; bkg = ServiceMessageBackGrounds.BKG_RED; break;
                case ServiceMsg.SERV_MSG_ERROR_INTERFCOMUNICATION: text = "Interface communication error"; bkg = ServiceMessageBackGrounds.BKG_RED; break;
                case ServiceMsg.SERV_MSG_ERROR_COMUNICATION_TOUT: text = "Communication timeout"; bkg = ServiceMessageBackGrounds.BKG_RED; break;
                case ServiceMsg.SERV_MSG_ERROR_READ_PARAMETERS: text = "Error reading the parameters"; bkg = ServiceMessageBackGrounds.BKG_RED; break;
                case ServiceMsg.SERV_MSG_ERROR_HEXFILE_WRONGFORMAT: text = "Wrong hex file format"; bkg = ServiceMessageBackGrounds.BKG_RED; break;
                case ServiceMsg.SERV_MSG_FORCED_FW_UPDATING: text = "Device in boot mode: firmware update needed"; bkg = ServiceMessageBackGrounds.BKG_BLUE; break;
                case ServiceMsg.SERV_MSG_FW_UPDATING: text = "Firmware updating..."; bkg = ServiceMessageBackGrounds.BKG_BLUE; break;
                case ServiceMsg.SERV_MSG_CAN_EXTERNUPDATE: text = "CAN protocol updating..."; bkg = ServiceMessageBackGrounds.BKG_BLUE; break;
                case ServiceMsg.SERV_MSG_OK_PARAMETERSUPDATED: text = "Parameters updated"; bkg = ServiceMessageBackGrounds.BKG_GREEN; break;
                case ServiceMsg.SERV_MSG_WRITE_PERMISSION_NEEDED: text = "Write permission needed: run the program as administrator"; bkg = ServiceMessageBackGrounds.BKG_RED; break;
                // A message without a case clears the status text to the base colour, unless extra
                // supplies text, which is then prefixed with a space.
                default: text = ""; bkg = ServiceMessageBackGrounds.BKG_BASE; break;
            }
            if (!string.IsNullOrEmpty(extra)) text += " " + extra;
            RunOnUi(() =>
            {
                _StatusLabel.Text = text;
                _StatusLabel.BackColor = BackGroundColor(bkg);
            });
        }

        /// <summary>
        /// Any background without a case, BKG_BASE included, maps to the system control colour.
        /// </summary>
        private static Color BackGroundColor(ServiceMessageBackGrounds bkg)
        {
            switch (bkg)
            {
                case ServiceMessageBackGrounds.BKG_RED: return Color.LightCoral;
                case ServiceMessageBackGrounds.BKG_GREEN: return Color.LightGreen;
                case ServiceMessageBackGrounds.BKG_BLUE: return Color.LightSkyBlue;
                default: return SystemColors.Control;
            }
        }

        /// <summary>
        /// Appends text and data to the log and runs the progress bar for 20 s (long) or 0.4 s;
        /// other is shown next to the bar. data and other may be null.
        /// </summary>
        public void AppendLog(bool longProgressBar, StringBuilder text, StringBuilder data, StringBuilder other)
        {
            // Both builders are turned into strings here, on the caller's thread, so the caller
            // may reuse them after the call returns.
            string log = (text == null ? "" : text.ToString()) + (data == null ? "" : data.ToString());
            string info = other == null ? null : other.ToString();
            RunOnUi(() =>
            {
                if (log.Length > 0)
                {
                    // Trimming keeps the newest half of the cap: at 200001 characters,
                    // Substring(200001 - 100000) leaves the last 100000.
                    if (_LogBox.TextLength > _MaxLogChars) _LogBox.Text = _LogBox.Text.Substring(_LogBox.TextLength - _MaxLogChars / 2);
                    _LogBox.AppendText(log);
                    _LogBox.SelectionStart = _LogBox.TextLength;
                    _LogBox.ScrollToCaret();
                }
                if (!string.IsNullOrEmpty(info)) _ProgressLabel.Text = info;
                // Each call restarts the bar from 0, even when log and info are empty, so a new
                // call cuts short a running 20 s period.
                _ProgressDurationMs = longProgressBar ? 20000 : 400;
                _ProgressStart = DateTime.Now;
                _ProgressBar.Value = 0;
                _ProgressTimer.Start();
            });
        }

        private void ProgressTimer_Tick(object sender, EventArgs e)
        {
            double elapsed = (DateTime.Now - _ProgressStart).TotalMilliseconds;
            // At the end of the period the bar and its label clear, and the timer stops until the
            // next AppendLog.
            if (elapsed >= _ProgressDurationMs)
            {
                _ProgressTimer.Stop();
                _ProgressBar.Value = 0;
                _ProgressLabel.Text = "";
                return;
            }
            // The value is the percentage of the period: 200 ms into a 400 ms run gives 50, and
            // because elapsed stays below the duration here, it never reaches the bar's Maximum of
            // 100.
            _ProgressBar.Value = (int)(elapsed * 100 / _ProgressDurationMs);
        }

        public void WriteMessageToUser(StringBuilder msg, bool b)
        {
            // The text is copied before queueing, so later changes the caller makes to msg do not
            // reach the message window.
            StringBuilder copy = new StringBuilder(msg == null ? "" : msg.ToString());
            RunOnUi(() => _FormsFactory.MessageFromDevice(copy));
        }

        /// <summary>
        /// A message box of the content manager's main loop, shown on the window's thread (Mono's
        /// forms run one message loop at a time); returns when it is closed.
        /// </summary>
        public void ShowMessageBox(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            // Blocks the calling loop until the user closes the box.
            RunOnUiAndWait(() => MessageBox.Show(this, text, caption, buttons, icon));
        }
        #endregion Status line, log, messages

        #region Password and info
        /// <summary>
        /// Locks parameter editing and asks for the device password; FormsFactory's PasswordOk
        /// unlocks it. Without a password editing stays locked.
        /// </summary>
        public void PasswordRequired(byte[] password)
        {
            _EditUnlocked = false;
            if (password == null) return;
            // Cloned so the caller may reuse or clear its array before the UI thread reads it.
            byte[] pwd = (byte[])password.Clone();
            RunOnUi(() => _FormsFactory.PasswordRequired(pwd));
        }

        private void FormsFactory_PasswordOk(object sender, FormsFactory.Passwordresult e)
        {
            // A failed password result leaves editing locked.
            if (!e.PasswordResult) return;
            _EditUnlocked = true;
            OnEditUnlocked();
        }

        private void ShowInfo()
        {
            // Built from _Infos, whose version texts were fixed in the constructor and whose
            // device list grows with each AddSuportedDevice.
            string infos = SystemCfg.ApplicationName + "  " + _Infos.Prj007Version + "\r\n\r\n"
                         + "USB manager: " + _Infos.UsbVersion + "\r\n"
                         + "MtBus: " + _Infos.MtBusVersion + "\r\n"
                         + "Content manager: " + _Infos.ContentManagerVersion + "\r\n"
                         + "SQLite manager: " + _Infos.SqlLiteManagerVersion + "\r\n"
                         + "Protocols: " + _Infos.ProtocolsPatchVersion + "\r\n\r\n"
                         + "Supported devices: " + _Infos.SupportedDevices;
            // The debug level is passed as its integer text.
            _FormsFactory.ShowInfos(infos, "Info", ((int)_DebugLvl).ToString());
        }
        #endregion Password and info
    }
}
