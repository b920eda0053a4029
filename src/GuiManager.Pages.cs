/*
 * Shows a connected device's data as tabs: parameter rows, log texts and EEPROM byte grids, with
 * the Load, Save and Reset buttons and the File and Tools menu items. The content manager calls
 * the public members from its own thread; each copies its input first and then posts the work to
 * the window through RunOnUi. User edits mark rows, and the user actions are queued as Actions on
 * _EventQueue, which one background thread runs in order. A blocking action raises _BlockingCount
 * until it has run, and while it is above zero editing, the buttons, the menus and tab changes
 * stay locked. The _Filling flag lets control event handlers tell changes made by code from
 * changes made by the user. Row values move between the device's little-endian bytes, a single
 * number and the text shown in a box.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace PRG007_V3
{
    /// <summary>
    /// The device tabs: parameter, log and EEPROM pages, their Load/Save/Reset buttons, and the
    /// File/Tools items (parameter files, firmware update, manual message, report, manual update,
    /// language). Members called from other threads copy what they get and finish on the UI thread
    /// through RunOnUi. Events whose handlers wait for the device run one at a time on a worker
    /// thread, so the window stays live while the main loop serves the USB.
    /// </summary>
    public partial class GuiManager
    {
        #region Page model
        /// <summary>
        /// An entry of a combo row. ToString returns Text, so the list shows it, and Value is
        /// compared with the device value to choose the selected entry.
        /// </summary>
        private class ComboItem
        {
            public string Text;
            public long Value;                          // raw value, or DecodeType on the CAN protocols row
            public override string ToString() { return Text; }
        }

        /// <summary>
        /// One parameter row on a parameter page: its caption label, its input control and the
        /// state that decides whether Save sends it.
        /// </summary>
        private class RowView
        {
            public DeviceParameterInfo Info;            // last values from the device
            public Label Caption;
            public Control Input;                       // ComboBox, CheckBox or TextBox by Info.Type
            public bool Edited;                         // changed by the user since the last read
            public bool Error;                          // value refused by the device (ErrorOnParameter)
        }

        /// <summary>
        /// Everything a device tab needs. Tab.Tag points back to this object, so CurrentPage can
        /// find the page of the selected tab.
        /// </summary>
        private class PageView
        {
            public int PageIdx;                         // index in the content manager's page list
            public TabPage Tab;
            public TabPageType Type;
            public bool IsEEprom;
            public ParametersPage ParPage;              // parameter and log pages
            public EEpromPage EePage;                   // EEPROM pages
            public List<RowView> Rows = new List<RowView>();
            public TableLayoutPanel Table;
            public TextBox LogEvents;
            public TextBox LogRegisters;
            public Dictionary<Languages, string>[] LogTexts = new Dictionary<Languages, string>[2];
            public DataGridView Grid;
            /// <summary>
            /// Indexes of the grid rows whose cells differ from the bytes read. Save writes only
            /// these rows, and the Save button is enabled only while the set is not empty.
            /// </summary>
            public HashSet<int> EditedEERows = new HashSet<int>();
        }

        /// <summary>
        /// The index matches the Languages value, as the Language menu and LanguageColumn cast it.
        /// The same names label the menu items and serve as the column names of the Devices.db
        /// language queries.
        /// </summary>
        private static readonly string[] _LanguageColumns = { "German", "English", "Spanish", "French", "Italian" };
        private readonly List<PageView> _Pages = new List<PageView>();
        /// <summary>
        /// Filled by ParameterToUpdate on the caller's thread and emptied by ApplyPendingUpdates on
        /// the UI thread. Both take the lock on this list.
        /// </summary>
        private readonly List<DeviceParameterInfo> _PendingUpdates = new List<DeviceParameterInfo>();
        /// <summary>
        /// Key is a letter (S short, L long, V value) followed by the language id and the column,
        /// for example "S12English". A text missing from Devices.db is cached as "", so it is not
        /// queried again.
        /// </summary>
        private readonly Dictionary<string, string> _TextCache = new Dictionary<string, string>();
        private readonly BlockingCollection<Action> _EventQueue = new BlockingCollection<Action>();
        private Thread _EventThread;
        /// <summary>
        /// Changed with Interlocked because the worker thread decrements it. While it is above
        /// zero, CanEdit is false and the buttons, the menus and tab changes stay locked.
        /// </summary>
        private int _BlockingCount;                     // blocking events queued or running
        /// <summary>
        /// Written on the UI thread and read through SelectedTabPage by the content manager's
        /// thread, so it is volatile.
        /// </summary>
        private volatile int _SelectedPageIdx;
        /// <summary>
        /// Set by LockOptions from any thread and read by CanEdit, UpdateButtons and UpdateMenus on
        /// the UI thread.
        /// </summary>
        private volatile bool _OptionsLocked;
        /// <summary>
        /// True from DrawTables until ClearPages or the first design of a new connection. Load,
        /// Save, file saving and firmware update require it.
        /// </summary>
        private bool _TablesDrawn;
        /// <summary>
        /// Makes StartRender and EndRender raise their events only once per rendering pass.
        /// </summary>
        private bool _Rendering;
        private bool _Filling;                          // controls are being set by code, not by the user
        private bool _FwSupported;
        private bool _FwDialogOpen;
        /// <summary>
        /// Opened on the first query by QueryDevicesDb and set back to null after any failure, so
        /// the next query connects again.
        /// </summary>
        private SqlLiteManager _DevicesDb;
        private ToolTip _ToolTip;
        /// <summary>
        /// Created once on first use in FillRow and shared by every caption shown in bold.
        /// </summary>
        private Font _BoldFont;

        private Button _BtnLoad, _BtnSave, _BtnReset, _BtnResetReg;
        private ToolStripMenuItem _MiSaveFile, _MiLoadFile, _MiFwUpdate, _MiManualMsg, _MiReport, _MiManualUpdate, _MiLanguage;
        #endregion Page model

        #region Set-up
        /// <summary>
        /// Creates the page buttons and menu items, hooks the tab and menu events and starts the
        /// worker thread. The buttons start disabled until UpdateButtons enables them.
        /// </summary>
        partial void InitPagesUi()
        {
            _ToolTip = new ToolTip();

            _BtnLoad = NewPageButton("Load", LoadClick);
            _BtnSave = NewPageButton("Save", SaveClick);
            _BtnReset = NewPageButton("Reset", ResetClick);
            _BtnResetReg = NewPageButton("Reset registers", ResetRegClick);
            // Wider than the other buttons so that its longer text fits.
            _BtnResetReg.Width = 110;

            _MiSaveFile = new ToolStripMenuItem("Save parameters to file...", null, (s, e) => SaveParametersToFile());
            _MiLoadFile = new ToolStripMenuItem("Load parameters from file...", null, (s, e) => LoadParametersFromFile());
            _MenuFile.DropDownItems.Add(_MiSaveFile);
            _MenuFile.DropDownItems.Add(_MiLoadFile);

            _MiFwUpdate = new ToolStripMenuItem("Firmware update...", null, (s, e) => StartFwUpdate(false));
            _MiManualMsg = new ToolStripMenuItem("Manual bus message...", null, (s, e) => ShowManualMessage());
            _MiReport = new ToolStripMenuItem("Generate report", null, (s, e) => RaiseGenerateReport());
            _MiManualUpdate = new ToolStripMenuItem("Manual update...", null, (s, e) => ShowManualUpdate());
            _MiLanguage = new ToolStripMenuItem("Language");
            for (int i = 0; i < _LanguageColumns.Length; i++)
            {
                // A fresh local on each pass, so that every click handler keeps its own language
                // rather than the final value of the loop counter. Tag holds the language so
                // UpdateMenus can set the check marks.
                Languages lang = (Languages)i;
                _MiLanguage.DropDownItems.Add(new ToolStripMenuItem(_LanguageColumns[i], null, (s, e) => SetLanguage(lang)) { Tag = lang });
            }
            _MenuTools.DropDownItems.AddRange(new ToolStripItem[] { _MiFwUpdate, _MiManualMsg, _MiReport, _MiManualUpdate, new ToolStripSeparator(), _MiLanguage });
            // The enabled states are recomputed each time a menu opens, so they follow the current
            // lock and connection state without further calls.
            _MenuTools.DropDownOpening += (s, e) => UpdateMenus();
            _MenuFile.DropDownOpening += (s, e) => UpdateMenus();

            // Keeps _SelectedPageIdx and the button states in step with the tab the user picks.
            _TabPages.SelectedIndexChanged += (s, e) => SelectedTabChanged();
            // While a blocking event runs, its handler reads SelectedTabPage: the tab stays put.
            _TabPages.Selecting += (s, e) => { if (_BlockingCount > 0 && !_Filling) e.Cancel = true; };

            // IsBackground lets the process exit while EventLoop still waits on the queue.
            _EventThread = new Thread(EventLoop) { IsBackground = true, Name = "GUI events" };
            _EventThread.Start();

            // The menus and buttons start in their disconnected state: with no tables drawn,
            // nothing that needs a device is enabled.
            UpdateMenus();
            UpdateButtons();
        }

        /// <summary>
        /// May be called from any thread, so the new edit lock is applied on the UI thread.
        /// </summary>
        partial void OnEditUnlocked()
        {
            RunOnUi(ApplyLockState);
        }

        /// <summary>
        /// Buttons start disabled and are added to _PageButtons in creation order. The click is
        /// forwarded to the given method without its sender and event arguments.
        /// </summary>
        private Button NewPageButton(string text, Action click)
        {
            Button b = new Button { Text = text, Width = 90, Enabled = false };
            b.Click += (s, e) => click();
            _PageButtons.Controls.Add(b);
            return b;
        }
        #endregion Set-up

        #region Members called by the content manager
        /// <summary>
        /// The page index (as given to DesignPages) of the selected tab.
        /// </summary>
        public int SelectedTabPage { get { return _SelectedPageIdx; } }

        /// <summary>
        /// Copies are taken on the caller's thread so that later changes the content manager makes
        /// to its page do not reach the window. newDesign true lets the first page of a new
        /// connection clear the old tabs.
        /// </summary>
        public void DesignPages(int pageIdx, ParametersPage page)
        {
            ParametersPage copy = CopyPage(page);
            Dictionary<Languages, string>[] logs = CopyLogs(page);
            RunOnUi(() => DesignParametersPage(pageIdx, copy, logs, true));
        }

        /// <summary>
        /// Same as the parameter version: the rows are cloned here and the grid is built on the UI
        /// thread.
        /// </summary>
        public void DesignPages(int pageIdx, EEpromPage page)
        {
            EEpromPage copy = CopyPage(page);
            RunOnUi(() => DesignEEpromPage(pageIdx, copy, true));
        }

        /// <summary>
        /// Refreshes an existing page in place. If the page is unknown, is an EEPROM page or has
        /// changed type, it is redesigned instead, without clearing the other tabs.
        /// </summary>
        public void UpdatePages(int pageIdx, ParametersPage page)
        {
            ParametersPage copy = CopyPage(page);
            Dictionary<Languages, string>[] logs = CopyLogs(page);
            RunOnUi(() =>
            {
                PageView pv = FindPage(pageIdx);
                if (pv == null || pv.IsEEprom || pv.Type != copy.Type)
                {
                    DesignParametersPage(pageIdx, copy, logs, false);
                    return;
                }
                // Opens a rendering pass, which UpdateTables or DrawTables closes through
                // EndRender.
                StartRender();
                pv.ParPage = copy;
                if (pv.Type == TabPageType.TAB_PAGE_LOG)
                {
                    pv.LogTexts = logs;
                    ShowLogTexts(pv);
                }
                else
                {
                    // A read replaces the values: edits not yet saved are dropped.
                    bool layout = false;
                    // Rows in the view but not in the copy keep their old values. Parameters in
                    // the copy that have no row are skipped, and a null list counts as empty.
                    foreach (DeviceParameterInfo info in copy.Parameters ?? new List<DeviceParameterInfo>())
                    {
                        RowView row = pv.Rows.Find(r => r.Info.Id == info.Id);
                        if (row == null) continue;
                        // The rows are laid out again only when an Enabled flag, a column choice
                        // or a position differs, and only once per page.
                        layout |= LayoutChanged(row.Info, info);
                        row.Info = info;
                        row.Edited = false;
                        row.Error = false;
                        FillRow(row);
                    }
                    if (layout) LayoutRows(pv);
                }
                // FillRow has already set each row's enabled state. This call also refreshes the
                // buttons, since the cleared Edited flags can disable Save.
                ApplyLockState();
            });
        }

        /// <summary>
        /// A refresh of an EEPROM page replaces the bytes and rebuilds the grid. This drops edited
        /// cells, because FillGrid clears EditedEERows.
        /// </summary>
        public void UpdatePages(int pageIdx, EEpromPage page)
        {
            EEpromPage copy = CopyPage(page);
            RunOnUi(() =>
            {
                PageView pv = FindPage(pageIdx);
                if (pv == null || !pv.IsEEprom)
                {
                    DesignEEpromPage(pageIdx, copy, false);
                    return;
                }
                StartRender();
                pv.EePage = copy;
                FillGrid(pv);
                ApplyLockState();
            });
        }

        /// <summary>
        /// All pages are designed: the tables are shown and Load is allowed.
        /// </summary>
        public void DrawTables(bool isFwUpdateSupported)
        {
            RunOnUi(() =>
            {
                _TablesDrawn = true;
                _FwSupported = isFwUpdateSupported;
                // Moves to the first tab. _Filling is set so that the Selecting handler does not
                // cancel this change while a blocking event runs, and the previous value is
                // restored afterwards.
                if (_TabPages.TabCount > 0 && _TabPages.SelectedIndex != 0)
                {
                    bool filling = _Filling;
                    _Filling = true;
                    _TabPages.SelectedIndex = 0;
                    _Filling = filling;
                }
                // Called directly because SelectedIndex may already be 0, in which case no change
                // event fires and the buttons would keep their old state.
                SelectedTabChanged();
                EndRender();
                ApplyLockState();
                UpdateMenus();
            });
        }

        /// <summary>
        /// A refresh pass has ended.
        /// </summary>
        public void UpdateTables()
        {
            RunOnUi(() =>
            {
                EndRender();
                ApplyLockState();
                // Closes the rendering pass opened by UpdatePages and reports that the parameters
                // were updated.
                ServiceMessage(ServiceMsg.SERV_MSG_OK_PARAMETERSUPDATED);
            });
        }

        /// <summary>
        /// Removes every device tab (unplug, EEPROM reset).
        /// </summary>
        public void ClearPages()
        {
            // Set at once on the caller's thread. The pending row updates are cleared under their
            // lock so that a later RealTimeUpdateParameters finds nothing for the removed rows.
            _IsConnect = false;
            lock (_PendingUpdates) _PendingUpdates.Clear();
            RunOnUi(() =>
            {
                // Runs on the UI thread after any work already posted, so tabs designed earlier in
                // the same pass are removed too.
                RemoveAllPages();
                _TablesDrawn = false;
                _FwSupported = false;
                EndRender();
                ApplyLockState();
                UpdateMenus();
            });
        }

        /// <summary>
        /// Locks the options while a CAN protocol setup or update runs (true); a refresh unlocks them.
        /// </summary>
        public void LockOptions(bool locked)
        {
            // Stored at once for the other threads that read it; the controls follow on the UI
            // thread.
            _OptionsLocked = locked;
            RunOnUi(ApplyLockState);
        }

        /// <summary>
        /// Writes the cells read from the device into the grid of the page.
        /// </summary>
        public void UpdateEERows(int pageIdx, List<EEpromSelectedCells> cells)
        {
            // The byte arrays are cloned on the caller's thread, so the content manager can reuse
            // its buffers once this returns.
            List<EEpromSelectedCells> copy = new List<EEpromSelectedCells>();
            foreach (EEpromSelectedCells c in cells)
            {
                EEpromSelectedCells cc = c;
                if (cc.DataToUpdate != null) cc.DataToUpdate = (byte[])cc.DataToUpdate.Clone();
                copy.Add(cc);
            }
            RunOnUi(() =>
            {
                PageView pv = FindPage(pageIdx);
                // A RowSize of zero or less would make the address split divide by zero, so such
                // pages are ignored.
                if (pv == null || !pv.IsEEprom || pv.EePage.RowSize <= 0) return;
                HashSet<int> touched = new HashSet<int>();
                foreach (EEpromSelectedCells c in copy)
                {
                    if (c.DataToUpdate == null) continue;
                    for (int i = 0; i < c.DataToUpdate.Length; i++)
                    {
                        // A device address is split into grid row and column. For example, with
                        // RowSize 16, StartAddress 30 and i 3: address 33 gives row 2, column 1.
                        // Bytes past the page or past a short row are skipped.
                        int addr = c.StartAddress + i;
                        int r = addr / pv.EePage.RowSize, col = addr % pv.EePage.RowSize;
                        if (r >= pv.EePage.Rows.Count || col >= pv.EePage.Rows[r].Length) continue;
                        pv.EePage.Rows[r][col] = c.DataToUpdate[i];
                        // Both the read bytes and the cell are set, so MarkEERow then finds the
                        // row equal to what was read and removes the edit mark.
                        pv.Grid.Rows[r].Cells[col].Value = c.DataToUpdate[i].ToString("X2");
                        touched.Add(r);
                    }
                }
                // Each touched row is checked once after all runs are written, whatever the number
                // of bytes that fell in it.
                foreach (int r in touched) MarkEERow(pv, r);
                // Clearing the selection means the next Load reads the whole page unless the user
                // picks cells again.
                pv.Grid.ClearSelection();
                UpdateButtons();
            });
        }

        /// <summary>
        /// Queues the refresh of one row (its value and GuiInfo); RealTimeUpdateParameters shows it.
        /// </summary>
        public void ParameterToUpdate(DeviceParameterInfo info)
        {
            // The copy is taken on the caller's thread. Only the queue is touched here; nothing is
            // shown until RealTimeUpdateParameters.
            DeviceParameterInfo copy = CopyRow(info);
            lock (_PendingUpdates) _PendingUpdates.Add(copy);
        }

        public void RealTimeUpdateParameters()
        {
            // Drains the queue on the UI thread, so many queued rows are shown in one pass.
            RunOnUi(ApplyPendingUpdates);
        }

        /// <summary>
        /// A device is in boot mode with no firmware loaded: ask for a hex file.
        /// </summary>
        public void ForceFwUpdating()
        {
            // The message is shown before the dialog. StartFwUpdate(true) skips the confirmation
            // question.
            ServiceMessage(ServiceMsg.SERV_MSG_FORCED_FW_UPDATING);
            RunOnUi(() => StartFwUpdate(true));
        }

        /// <summary>
        /// Shows the result of a manual update and stores the new protocols version (Config.db row 8).
        /// </summary>
        public void SetUpdateChange(UpdatePatchData data)
        {
            // The change log is turned into a string on the caller's thread; a null log becomes
            // "".
            string changeLog = data.ChangeLog == null ? "" : data.ChangeLog.ToString();
            RunOnUi(() =>
            {
                // Nothing changed: only a notice is shown, with no text window and no restart
                // question.
                if (!data.GUInotification_ProtocolsUpdated && !data.GUInotification_ChangeLogUpdated)
                {
                    MessageBox.Show(this, "No update was applied.", "Manual update", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                string notice = "";
                if (data.GUInotification_ProtocolsUpdated && !string.IsNullOrEmpty(data.ProtocolsVersion))
                {
                    int version;
                    // Dots are removed before parsing, so "1.2.3" is stored as 123. A version that
                    // is not numeric leaves the stored configuration as it was but still updates
                    // the shown patch version.
                    if (int.TryParse(data.ProtocolsVersion.Replace(".", ""), out version))
                        SetGuiConfig(CfgIndex.CFG_IDX_PROTOCOLS_VERSION, version);
                    _Infos.ProtocolsPatchVersion = data.ProtocolsVersion;
                    notice = "CAN protocols updated to version " + data.ProtocolsVersion + ".";
                }
                // Also shown when only the change log was updated; the notice is then "" and the
                // label takes no height.
                ShowTextWindow("Update", notice, changeLog);
                // The content manager restarts only when the update asked for it.
                if (data.RestartApplication &&
                    MessageBox.Show(this, "Restart the application now to use the update?", "Update",
                                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    RestartApplication?.Invoke(this, EventArgs.Empty);
            });
        }
        #endregion Members called by the content manager

        #region Copies taken on the caller's thread
        /// <summary>
        /// Clone copies the fields; Values and HiddenParametersList then get new collections, so
        /// adding or removing entries on either side does not affect the other.
        /// </summary>
        private static DeviceParameterInfo CopyRow(DeviceParameterInfo info)
        {
            DeviceParameterInfo copy = new DeviceParameterInfo();
            copy.Clone(info);
            if (info.Values != null) copy.Values = new Dictionary<int, object>(info.Values);
            if (info.HiddenParametersList != null) copy.HiddenParametersList = new List<int>(info.HiddenParametersList);
            return copy;
        }

        /// <summary>
        /// Each parameter row is copied through CopyRow.
        /// </summary>
        private static ParametersPage CopyPage(ParametersPage page)
        {
            ParametersPage copy = page;
            if (page.Parameters != null) copy.Parameters = page.Parameters.Select(CopyRow).ToList();
            // ParsedData is cleared in the copy. The log texts reach the window as plain strings
            // from CopyLogs.
            copy.Logs.ParsedData = null;
            return copy;
        }

        private static EEpromPage CopyPage(EEpromPage page)
        {
            EEpromPage copy = page;
            // Null rows become empty arrays, so FillGrid and MarkEERow can always read Length. A
            // null list becomes an empty one.
            copy.Rows = page.Rows == null ? new List<byte[]>() : page.Rows.Select(r => r == null ? new byte[0] : (byte[])r.Clone()).ToList();
            return copy;
        }

        /// <summary>
        /// The decoded events ([0]) and registers ([1]) of a log page, per language.
        /// </summary>
        private static Dictionary<Languages, string>[] CopyLogs(ParametersPage page)
        {
            // Index 0 holds the events and index 1 the registers, each keyed by language.
            Dictionary<Languages, string>[] logs = new Dictionary<Languages, string>[2];
            for (int i = 0; i < 2; i++)
            {
                logs[i] = new Dictionary<Languages, string>();
                Dictionary<Languages, StringBuilder> parsed;
                // A missing data set or index leaves an empty dictionary, for which LogText shows
                // "".
                if (page.Logs.ParsedData == null || !page.Logs.ParsedData.TryGetValue(i, out parsed) || parsed == null) continue;
                foreach (KeyValuePair<Languages, StringBuilder> kv in parsed)
                    logs[i][kv.Key] = kv.Value == null ? "" : kv.Value.ToString();
            }
            return logs;
        }
        #endregion Copies taken on the caller's thread

        #region Drawing
        /// <summary>
        /// Raises StartRendering once per pass. Further calls are ignored until EndRender.
        /// </summary>
        private void StartRender()
        {
            if (_Rendering) return;
            _Rendering = true;
            StartRendering?.Invoke(this, EventArgs.Empty);
        }

        private void EndRender()
        {
            if (!_Rendering) return;
            _Rendering = false;
            EndRendering?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Pages are identified by their content manager index, not by their position in the tab
        /// control.
        /// </summary>
        private PageView FindPage(int pageIdx)
        {
            return _Pages.Find(p => p.PageIdx == pageIdx);
        }

        private PageView CurrentPage()
        {
            // Null when no tab is selected or the selected tab was not built by AddPage.
            return _TabPages.SelectedTab == null ? null : _TabPages.SelectedTab.Tag as PageView;
        }

        /// <summary>
        /// With no page selected the last index is kept, and the buttons are disabled because
        /// CurrentPage is null.
        /// </summary>
        private void SelectedTabChanged()
        {
            PageView pv = CurrentPage();
            if (pv != null) _SelectedPageIdx = pv.PageIdx;
            UpdateButtons();
        }

        /// <summary>
        /// Adds the tab of a page in page order, replacing a tab of the same page. DesignPages after
        /// DrawTables (a new connection) starts from an empty set; a refresh of a page never drawn
        /// (newDesign false) only adds it.
        /// </summary>
        private PageView AddPage(int pageIdx, string name, TabPageType type, bool newDesign)
        {
            StartRender();
            // The first design after DrawTables belongs to a new connection, so all old tabs go
            // before it.
            if (newDesign && _TablesDrawn)
            {
                RemoveAllPages();
                _TablesDrawn = false;
            }
            PageView old = FindPage(pageIdx);
            if (old != null) RemovePage(old);

            PageView pv = new PageView { PageIdx = pageIdx, Type = type };
            // A page without a name is labelled by its index plus one, for example "Page 3" for
            // index 2.
            pv.Tab = new TabPage(string.IsNullOrEmpty(name) ? "Page " + (pageIdx + 1) : name) { Tag = pv, UseVisualStyleBackColor = true };
            // The insert position is the number of pages with a lower index. With pages 0, 2 and
            // 5, page 3 goes to position 2, so _Pages and the tabs stay in the same order.
            int at = _Pages.Count(p => p.PageIdx < pageIdx);
            _Pages.Insert(at, pv);
            bool filling = _Filling;
            // Inserting a tab can change the selection. _Filling lets that through the Selecting
            // handler while a blocking event runs.
            _Filling = true;
            _TabPages.TabPages.Insert(at, pv.Tab);
            _Filling = filling;
            return pv;
        }

        /// <summary>
        /// Removes the page from the list and from the tab control, then disposes it. The row
        /// controls are disposed one by one because disabled rows are not on the table and
        /// LayoutRows only clears the table's controls.
        /// </summary>
        private void RemovePage(PageView pv)
        {
            _Pages.Remove(pv);
            bool filling = _Filling;
            _Filling = true;
            _TabPages.TabPages.Remove(pv.Tab);
            _Filling = filling;
            foreach (RowView r in pv.Rows)
            {
                r.Caption.Dispose();
                r.Input.Dispose();
            }
            pv.Tab.Dispose();
        }

        private void RemoveAllPages()
        {
            // ToList takes a snapshot because RemovePage removes entries from _Pages during the
            // loop.
            foreach (PageView pv in _Pages.ToList()) RemovePage(pv);
            // Brings the buttons and _SelectedPageIdx in line with whatever tab is left selected.
            SelectedTabChanged();
        }

        private void DesignParametersPage(int pageIdx, ParametersPage page, Dictionary<Languages, string>[] logs, bool newDesign)
        {
            PageView pv = AddPage(pageIdx, page.Name, page.Type, newDesign);
            pv.ParPage = page;
            // A log page holds two text boxes; any other parameter page holds a table of rows.
            if (page.Type == TabPageType.TAB_PAGE_LOG)
            {
                pv.LogTexts = logs;
                BuildLogPage(pv);
            }
            else
            {
                // The first four auto-sized columns hold the caption and input of the left and
                // right sides. The fifth takes the remaining width, so the rows stay against the
                // left edge.
                pv.Table = new TableLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, ColumnCount = 5, Padding = new Padding(6) };
                for (int i = 0; i < 4; i++) pv.Table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                pv.Table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                pv.Tab.Controls.Add(pv.Table);
                if (page.Parameters != null)
                    foreach (DeviceParameterInfo info in page.Parameters)
                        pv.Rows.Add(NewRow(pv, info));
                // Rows are created for every parameter, but only the enabled ones are placed on
                // the table.
                LayoutRows(pv);
            }
            // Updates the buttons for a page that may have been inserted under the current
            // selection.
            SelectedTabChanged();
            ApplyLockState();
        }

        /// <summary>
        /// Events on the left and registers on the right, under bold headers. The text rows take
        /// all the height below the headers.
        /// </summary>
        private void BuildLogPage(PageView pv)
        {
            TableLayoutPanel t = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2 };
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            t.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            t.Controls.Add(new Label { Text = "Events", AutoSize = true, Font = new Font(Font, FontStyle.Bold) }, 0, 0);
            t.Controls.Add(new Label { Text = "Registers", AutoSize = true, Font = new Font(Font, FontStyle.Bold) }, 1, 0);
            pv.LogEvents = NewLogBox();
            pv.LogRegisters = NewLogBox();
            t.Controls.Add(pv.LogEvents, 0, 1);
            t.Controls.Add(pv.LogRegisters, 1, 1);
            pv.Tab.Controls.Add(t);
            ShowLogTexts(pv);
        }

        /// <summary>
        /// Read-only and unwrapped, in a monospace font, so that the lines of the decoded log keep
        /// their columns.
        /// </summary>
        private TextBox NewLogBox()
        {
            return new TextBox
            {
                Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both,
                WordWrap = false, BackColor = Color.White, Font = new Font(FontFamily.GenericMonospace, 8.25f)
            };
        }

        private void ShowLogTexts(PageView pv)
        {
            pv.LogEvents.Text = LogText(pv.LogTexts[0]);
            pv.LogRegisters.Text = LogText(pv.LogTexts[1]);
        }

        /// <summary>
        /// Picks the text in the chosen language, then English, then any language present. With
        /// only an Italian text and German chosen, the Italian text is shown; with none, "".
        /// </summary>
        private string LogText(Dictionary<Languages, string> texts)
        {
            string text;
            if (texts == null) return "";
            if (texts.TryGetValue(_Language, out text) || texts.TryGetValue(Languages.LANG_ENGLISH, out text)) return text;
            return texts.Values.FirstOrDefault() ?? "";
        }

        private void DesignEEpromPage(int pageIdx, EEpromPage page, bool newDesign)
        {
            PageView pv = AddPage(pageIdx, page.Name, page.Type, newDesign);
            pv.IsEEprom = true;
            pv.EePage = page;
            DataGridView g = new DataGridView
            {
                Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false, SelectionMode = DataGridViewSelectionMode.CellSelect,
                RowHeadersWidth = 70, BackgroundColor = Color.White, Font = new Font(FontFamily.GenericMonospace, 8.25f),
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize
            };
            // One column per byte of a row, headed by its offset in hex: for RowSize 16 the
            // headers run from "00" to "0F". MaxInputLength stops a third digit.
            for (int c = 0; c < page.RowSize; c++)
                g.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = c.ToString("X2"), Width = 30, MaxInputLength = 2, SortMode = DataGridViewColumnSortMode.NotSortable });
            // Checks a cell only while it is being edited, so leaving a cell that was not edited
            // is never refused. One or two hex digits pass ("a" does, "1G" does not); a refused
            // value keeps the editor open.
            g.CellValidating += (s, e) =>
            {
                if (!g.IsCurrentCellInEditMode) return;
                string t = (e.FormattedValue ?? "").ToString().Trim();
                if (!Regex.IsMatch(t, "^[0-9A-Fa-f]{1,2}$"))
                {
                    e.Cancel = true;
                    ServiceMessage(ServiceMsg.SERV_MSG_ERROR_PARAMETER, "(hex 00..FF, Esc to cancel)");
                }
            };
            g.CellEndEdit += (s, e) =>
            {
                DataGridViewCell cell = g.Rows[e.RowIndex].Cells[e.ColumnIndex];
                // Writes the value back in two-digit upper-case form, so "a" becomes "0A" and an
                // empty cell becomes "00". MarkEERow compares texts in this form.
                cell.Value = Convert.ToByte((cell.Value ?? "0").ToString().Trim(), 16).ToString("X2");
                // Compares the row with the bytes read and updates its colour and its place in
                // EditedEERows.
                MarkEERow(pv, e.RowIndex);
                UpdateButtons();
            };
            // Esc outside an edit clears the selection, so the next Load reads the whole page.
            g.KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape && !g.IsCurrentCellInEditMode) g.ClearSelection(); };
            // A grid being shown selects its first cell: nothing is selected until the user picks
            // cells, so Load reads the whole page.
            g.VisibleChanged += (s, e) => { if (g.Visible) BeginInvoke((Action)g.ClearSelection); };
            pv.Grid = g;
            pv.Tab.Controls.Add(g);
            FillGrid(pv);
            SelectedTabChanged();
            ApplyLockState();
        }

        private void FillGrid(PageView pv)
        {
            DataGridView g = pv.Grid;
            // Rebuilding the rows drops every cell edit, so the edited set is emptied with them.
            g.Rows.Clear();
            pv.EditedEERows.Clear();
            // With no columns (RowSize 0) the grid stays empty.
            if (g.ColumnCount == 0) return;
            for (int r = 0; r < pv.EePage.Rows.Count; r++)
            {
                byte[] bytes = pv.EePage.Rows[r];
                int n = g.Rows.Add();
                // The row header is the start address in four hex digits: row 3 with RowSize 16
                // shows "0030".
                g.Rows[n].HeaderCell.Value = (r * pv.EePage.RowSize).ToString("X4");
                for (int c = 0; c < g.ColumnCount; c++)
                {
                    g.Rows[n].Cells[c].Value = c < bytes.Length ? bytes[c].ToString("X2") : "";
                    // Cells beyond the end of a short row stay empty and read-only, and Save sends
                    // only the row's own length.
                    g.Rows[n].Cells[c].ReadOnly = c >= bytes.Length;
                }
            }
            g.ClearSelection();
        }

        /// <summary>
        /// A row differing from the bytes read is edited (shown yellow) and goes to Save.
        /// </summary>
        private void MarkEERow(PageView pv, int r)
        {
            // Only the bytes the row really has are compared; the empty read-only cells after them
            // never count as edits.
            byte[] read = pv.EePage.Rows[r];
            bool edited = false;
            for (int c = 0; c < read.Length && c < pv.Grid.ColumnCount; c++)
                edited |= (pv.Grid.Rows[r].Cells[c].Value ?? "").ToString() != read[c].ToString("X2");
            if (edited) pv.EditedEERows.Add(r); else pv.EditedEERows.Remove(r);
            // Color.Empty gives the row back the grid's default colour.
            pv.Grid.Rows[r].DefaultCellStyle.BackColor = edited ? Color.LightYellow : Color.Empty;
        }
        #endregion Drawing

        #region Parameter rows
        /// <summary>
        /// Builds the label and the input control for the row's type. The handlers pass user
        /// changes to RowEdited, and FillRow then shows the current value.
        /// </summary>
        private RowView NewRow(PageView pv, DeviceParameterInfo info)
        {
            RowView row = new RowView { Info = info };
            row.Caption = new Label { AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 6, 8, 3) };
            switch (info.Type)
            {
                case ControlType.ROW_COMBO_BOX:
                    ComboBox cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240 };
                    // SelectionChangeCommitted fires only for the user's choices, so selecting an
                    // entry from code never marks the row as edited.
                    cb.SelectionChangeCommitted += (s, e) => RowEdited(pv, row);
                    row.Input = cb;
                    break;
                case ControlType.ROW_CHECK_BOX:
                    CheckBox ck = new CheckBox { AutoSize = true, Text = "" };
                    // CheckedChanged also fires when code sets Checked, so _Filling is tested here
                    // to ignore those changes.
                    ck.CheckedChanged += (s, e) => { if (!_Filling) RowEdited(pv, row); };
                    row.Input = ck;
                    break;
                default:
                    TextBox tb = new TextBox { Width = 160 };
                    // Only digits, or hex digits in hex mode, can be typed. Control characters
                    // such as Backspace pass through.
                    tb.KeyPress += (s, e) => e.Handled = !char.IsControl(e.KeyChar) && !IsTextKey(row, e.KeyChar);
                    tb.KeyDown += (s, e) =>
                    {
                        if (e.KeyCode != Keys.Enter) return;
                        // SuppressKeyPress keeps Enter from also reaching the box as a key press.
                        e.SuppressKeyPress = true;
                        CommitText(pv, row);
                    };
                    // Leaving the box commits the text too, so a value typed without Enter is not
                    // lost.
                    tb.Leave += (s, e) => CommitText(pv, row);
                    // While typing, only the buttons are refreshed. EditedRows counts a text that
                    // differs from Tag, so Save becomes available before the text is committed.
                    tb.TextChanged += (s, e) => { if (!_Filling) UpdateButtons(); };
                    row.Input = tb;
                    break;
            }
            row.Input.Anchor = AnchorStyles.Left;
            FillRow(row);
            return row;
        }

        /// <summary>
        /// True when a change moves the row: it was shown or hidden, changed column or changed
        /// position.
        /// </summary>
        private static bool LayoutChanged(DeviceParameterInfo a, DeviceParameterInfo b)
        {
            return a.Enabled != b.Enabled || a.GuiInfo.DisplayOnSecondColumn != b.GuiInfo.DisplayOnSecondColumn || a.GuiInfo.Idx != b.GuiInfo.Idx;
        }

        /// <summary>
        /// Places the enabled rows: DB order, a row with GuiInfo.Idx moved to that position (not the
        /// CAN protocols row, where Idx is the selected entry), DisplayOnSecondColumn rows and the
        /// second half of a PARAMETERS_DOUBLED page on the right.
        /// </summary>
        private void LayoutRows(PageView pv)
        {
            // Only enabled rows are placed; the others keep their controls but stay off the table.
            List<RowView> order = pv.Rows.Where(r => r.Info.Enabled).ToList();
            // Each row with a position is moved there in turn, clamped to the list's end. With
            // rows A, B, C and D and D's Idx at 1, the order becomes A, D, B, C.
            foreach (RowView r in order.Where(r => r.Info.GuiInfo.Idx > 0 && r.Info.SpecialParameter != SpecialType.ROW_SPECIAL_CAN_PROTOCOLS).ToList())
            {
                order.Remove(r);
                order.Insert(Math.Min(r.Info.GuiInfo.Idx, order.Count), r);
            }
            List<RowView> left = order.Where(r => !r.Info.GuiInfo.DisplayOnSecondColumn).ToList();
            List<RowView> right = order.Where(r => r.Info.GuiInfo.DisplayOnSecondColumn).ToList();
            if (pv.Type == TabPageType.TAB_PAGE_PARAMETERS_DOUBLED)
            {
                // The left rows are split with the extra row on the left: 7 rows give 4 on the
                // left, and the other 3 go before the right-column rows.
                int half = (left.Count + 1) / 2;
                right.InsertRange(0, left.Skip(half));
                left = left.Take(half).ToList();
            }

            TableLayoutPanel t = pv.Table;
            // Layout is suspended so the table is arranged once, after all the controls are in
            // place.
            t.SuspendLayout();
            // Clear only takes the controls off the table; they stay alive in the RowViews and are
            // added again below.
            t.Controls.Clear();
            t.RowStyles.Clear();
            // One more row than the longer side.
            t.RowCount = Math.Max(left.Count, right.Count) + 1;
            for (int i = 0; i < t.RowCount; i++) t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            for (int i = 0; i < left.Count; i++)
            {
                // The margins are set every time because a row can move between sides. The larger
                // left margin on the right side separates the two columns.
                left[i].Caption.Margin = new Padding(3, 6, 8, 3);
                t.Controls.Add(left[i].Caption, 0, i);
                t.Controls.Add(left[i].Input, 1, i);
            }
            for (int i = 0; i < right.Count; i++)
            {
                right[i].Caption.Margin = new Padding(24, 6, 8, 3);
                t.Controls.Add(right[i].Caption, 2, i);
                t.Controls.Add(right[i].Input, 3, i);
            }
            t.ResumeLayout(true);
        }

        /// <summary>
        /// Shows row.Info in the row's controls.
        /// </summary>
        private void FillRow(RowView row)
        {
            // Writes row.Info into the caption, tooltip and input control, and sets the row's
            // colour and enabled state.
            DeviceParameterInfo info = row.Info;
            bool filling = _Filling;
            // _Filling makes the input handlers ignore the changes made here. The previous value
            // is restored at the end, so a call from inside another fill keeps it set.
            _Filling = true;

            string caption = ParameterText(info.Language_Id, false);
            // A parameter without text in Devices.db is captioned by its id, for example
            // "Parameter 42".
            if (caption.Length == 0) caption = "Parameter " + info.Id;
            // At debug level 1 and above the id leads the caption, as in "[42] Speed".
            if (_DebugLvl >= DebugLevel.DEBUG_LVL_1) caption = "[" + info.Id + "] " + caption;
            row.Caption.Text = caption;
            row.Caption.BackColor = GroupColor(info.GuiInfo.Color);
            if (_BoldFont == null) _BoldFont = new Font(Font, FontStyle.Bold);
            // Rows with GuiInfo.Touch set get the shared bold font.
            row.Caption.Font = info.GuiInfo.Touch ? _BoldFont : Font;
            string tip = ParameterText(info.Language_Id, true);
            _ToolTip.SetToolTip(row.Caption, tip);
            _ToolTip.SetToolTip(row.Input, tip);

            switch (info.Type)
            {
                case ControlType.ROW_COMBO_BOX:
                    FillCombo(row);
                    break;
                case ControlType.ROW_CHECK_BOX:
                    ((CheckBox)row.Input).Checked = !info.GuiInfo.ChkBox_ForceUnchecked && info.Value != null &&
                                                     IsChecked(RowRaw(info), info.BitMask, RowSize(info));
                    break;
                default:
                    TextBox tb = (TextBox)row.Input;
                    bool hex = info.GuiInfo.TxtBox_Mode == TextBoxMode.TXTBX_MODE_hex;
                    tb.CharacterCasing = hex ? CharacterCasing.Upper : CharacterCasing.Normal;
                    // With separators the box takes any length, the TextBox maximum. Otherwise it
                    // takes the row's digit count, for example 4 for a 2-byte hex row, and never
                    // less than 1.
                    tb.MaxLength = info.GuiInfo.TxtBox_ShowWithSeparators ? 32767 : Math.Max(1, TextLength(info.Value, info.Size, info.GuiInfo.TxtBox_Mode));
                    tb.Text = ValueToText(info.Value, info.Size, info.GuiInfo.TxtBox_Mode, info.GuiInfo.TxtBox_ShowWithSeparators);
                    // Tag holds the last committed text. CommitText, EditedRows and Descriptor all
                    // work from it.
                    tb.Tag = tb.Text;
                    break;
            }
            // A value refused by the device shows light coral until the user edits the row again.
            row.Input.BackColor = row.Error ? Color.LightCoral : (info.Type == ControlType.ROW_CHECK_BOX ? Color.Transparent : SystemColors.Window);
            // Applies the current edit lock to the row just filled.
            SetRowEnabled(row, CanEdit());
            _Filling = filling;
        }

        /// <summary>
        /// Rebuilds the entries of a combo row and selects the one that matches the device value.
        /// </summary>
        private void FillCombo(RowView row)
        {
            DeviceParameterInfo info = row.Info;
            ComboBox cb = (ComboBox)row.Input;
            // Once the row holds the device's slots, the list shows the slots rather than plain
            // values.
            bool can = IsCanRow(info);
            cb.Items.Clear();
            if (info.Values != null)
            {
                foreach (KeyValuePair<int, object> kv in info.Values)
                {
                    // A CAN row lists only CanSlotInfo entries, with DecodeType as their value.
                    // Other rows list only entries that convert to a number, with the dictionary
                    // key used as the value's text id.
                    if (can && kv.Value is CanSlotInfo)
                        cb.Items.Add(new ComboItem { Text = SlotText((CanSlotInfo)kv.Value), Value = ((CanSlotInfo)kv.Value).DecodeType });
                    else if (!can && kv.Value is IConvertible)
                    {
                        long value = Convert.ToInt64(kv.Value, CultureInfo.InvariantCulture);
                        string text = ValueText(kv.Key);
                        // A value without text in Devices.db is shown as its number.
                        cb.Items.Add(new ComboItem { Text = text.Length > 0 ? text : value.ToString(), Value = value });
                    }
                }
            }
            int width = 0;
            // The drop-down is widened to the widest entry plus 24 pixels, and is never narrower
            // than the box.
            foreach (ComboItem item in cb.Items) width = Math.Max(width, TextRenderer.MeasureText(item.Text, cb.Font).Width);
            cb.DropDownWidth = Math.Max(cb.Width, width + 24);

            // Nothing is selected when the row has no value or no entry matches.
            cb.SelectedIndex = -1;
            if (info.Value == null || info.Value.Length == 0) return;
            // A CAN row compares its first byte with DecodeType; other rows compare their first
            // Size bytes as a number.
            long raw = can ? info.Value[0] : RowRaw(info);
            int size = RowSize(info);
            for (int i = 0; i < cb.Items.Count; i++)
            {
                long v = ((ComboItem)cb.Items[i]).Value;
                // With a full mask the whole value must be equal; with a partial mask only the
                // masked bits. With BitMask 0x30 and raw 0x35, an entry 0x30 matches and an entry
                // 0x10 does not. The first match wins.
                bool match = can || IsFullMask(info.BitMask, size) ? v == raw : (v & info.BitMask) == (raw & info.BitMask);
                if (match)
                {
                    cb.SelectedIndex = i;
                    break;
                }
            }
        }

        /// <summary>
        /// Builds the text of a slot entry: DecodeType 7 reads "007  name  Ver. v". The name is
        /// trimmed of trailing NULs and spaces, and a slot loaded from a file is marked "(file)".
        /// </summary>
        private static string SlotText(CanSlotInfo slot)
        {
            string name = slot.Name == null ? "" : new string(slot.Name).TrimEnd('\0', ' ');
            string text = slot.DecodeType.ToString("D3") + "  " + name + "  Ver. " + slot.DecodeVersion;
            if (slot.DecodeRevision != '\0') text += " Rev. " + slot.DecodeRevision;
            if (!string.IsNullOrEmpty(slot.ExternFilePath)) text += "  (file)";
            return text;
        }

        /// <summary>
        /// Maps a GuiInfo colour group to the caption's background; any other group is transparent.
        /// </summary>
        private static Color GroupColor(ColorGorup group)
        {
            switch (group)
            {
                case ColorGorup.COLOR_GROUP_1: return Color.LightSkyBlue;
                case ColorGorup.COLOR_GROUP_2: return Color.LightGreen;
                case ColorGorup.COLOR_GROUP_3: return Color.Khaki;
                case ColorGorup.COLOR_GROUP_4: return Color.Plum;
                case ColorGorup.COLOR_GROUP_5: return Color.PeachPuff;
                case ColorGorup.COLOR_CAN_GROUP: return Color.PaleTurquoise;
                default: return Color.Transparent;
            }
        }

        /// <summary>
        /// Editing needs an unlocked edit mode, no options lock and no blocking event queued or
        /// running.
        /// </summary>
        private bool CanEdit()
        {
            return !_OptionsLocked && _BlockingCount == 0 && _EditUnlocked;
        }

        /// <summary>
        /// A text box stays enabled but read-only while editing is locked, so its text can still be
        /// selected. Other controls are simply disabled. GuiInfo.Disabled disables any row.
        /// </summary>
        private static void SetRowEnabled(RowView row, bool canEdit)
        {
            GuiParameterInfo gi = row.Info.GuiInfo;
            TextBox tb = row.Input as TextBox;
            if (tb != null)
            {
                tb.ReadOnly = gi.ReadOnly || !canEdit;
                tb.Enabled = !gi.Disabled;
            }
            else row.Input.Enabled = canEdit && !gi.Disabled && !gi.ReadOnly;
        }

        /// <summary>
        /// Digits only, or hex digits in hex mode.
        /// </summary>
        private static bool IsTextKey(RowView row, char c)
        {
            if (row.Info.GuiInfo.TxtBox_Mode == TextBoxMode.TXTBX_MODE_hex) return Uri.IsHexDigit(c);
            return c >= '0' && c <= '9';
        }

        /// <summary>
        /// Takes a typed text when it is complete and within the row's limits; otherwise shows the
        /// error and puts the previous text back.
        /// </summary>
        private void CommitText(PageView pv, RowView row)
        {
            TextBox tb = (TextBox)row.Input;
            // Nothing to do for a change made by code, a read-only box or a text equal to the last
            // committed one.
            if (_Filling || tb.ReadOnly || tb.Text == (string)tb.Tag) return;
            GuiParameterInfo gi = row.Info.GuiInfo;
            // The number of digits the row takes; a row with no size and no value gives 0, which
            // TextToDigits refuses.
            int length = TextLength(row.Info.Value, row.Info.Size, gi.TxtBox_Mode);
            byte[] digits = TextToDigits(tb.Text, length, gi.TxtBox_Mode);
            if (digits == null || !TextInLimits(tb.Text, gi.TxtBox_Mode, gi.TxtBox_MinVal, gi.TxtBox_MaxVal))
            {
                // The message names the range when one is set, and otherwise the number of digits.
                string limits = gi.TxtBox_MinVal != 0 || gi.TxtBox_MaxVal != 0
                    ? " (" + gi.TxtBox_MinVal + ".." + gi.TxtBox_MaxVal + ")" : " (" + length + " digits)";
                ServiceMessage(ServiceMsg.SERV_MSG_ERROR_PARAMETER, row.Caption.Text + limits);
                // The last committed text is put back under _Filling, so the restore is not taken
                // as typing.
                _Filling = true;
                tb.Text = (string)tb.Tag;
                _Filling = false;
                return;
            }
            _Filling = true;
            // The text is stored in its full-length form: "5" in a 3-digit decimal row becomes
            // "005", and "a" in a 4-digit hex row becomes "000A".
            tb.Text = DigitsToText(digits, gi.TxtBox_Mode);
            tb.Tag = tb.Text;
            _Filling = false;
            // Only a text that passed the checks reaches RowEdited.
            RowEdited(pv, row);
        }

        /// <summary>
        /// A row changed by the user: kept for Save and passed to the device's live checks.
        /// </summary>
        private void RowEdited(PageView pv, RowView row)
        {
            // Marks the row for Save and sends it for the device's live check.
            row.Edited = true;
            // A new user value clears the refused state and its colour.
            if (row.Error)
            {
                row.Error = false;
                row.Input.BackColor = row.Info.Type == ControlType.ROW_CHECK_BOX ? Color.Transparent : SystemColors.Window;
            }
            // The descriptor is built here on the UI thread because it reads the input controls.
            // The event is queued without blocking, so the window stays editable while the check
            // runs.
            List<ParameterRowDescriptor> list = new List<ParameterRowDescriptor> { Descriptor(pv, row) };
            RaiseOnWorker(() => ParameterModified?.Invoke(this, new ParametersToStore(list)), false);
            UpdateButtons();
        }

        private void ApplyPendingUpdates()
        {
            List<DeviceParameterInfo> updates;
            // The queue is swapped out under its lock, so rows queued meanwhile wait for the next
            // call.
            lock (_PendingUpdates)
            {
                updates = new List<DeviceParameterInfo>(_PendingUpdates);
                _PendingUpdates.Clear();
            }
            HashSet<PageView> relayout = new HashSet<PageView>();
            foreach (DeviceParameterInfo info in updates)
            {
                // The row is looked up on the page the update names first, then on any parameter
                // page holding that id.
                PageView pv = FindPage(info.Page);
                RowView row = pv == null || pv.IsEEprom ? null : pv.Rows.Find(r => r.Info.Id == info.Id);
                if (row == null)
                {
                    pv = _Pages.Find(p => !p.IsEEprom && p.Rows.Exists(r => r.Info.Id == info.Id));
                    if (pv == null) continue;
                    row = pv.Rows.Find(r => r.Info.Id == info.Id);
                }
                // A page is laid out once at the end, however many of its rows moved.
                if (LayoutChanged(row.Info, info)) relayout.Add(pv);
                row.Info = info;
#pragma warning disable 618
                // A value the device refuses is shown (the device's value comes back) and not stored.
                if (info.GuiInfo.ErrorOnParameter)
                {
                    // The refused row is no longer edited, so Save does not send it, and it is
                    // shown in error colour with the device's value.
                    row.Edited = false;
                    row.Error = true;
                    ServiceMessage(ServiceMsg.SERV_MSG_ERROR_PARAMETER, row.Caption.Text);
                }
#pragma warning restore 618
                // Shows the device's value in the row; any unsaved edit of that row is replaced.
                FillRow(row);
            }
            // Relayout runs after all updates so each page is rearranged only once.
            foreach (PageView pv in relayout) LayoutRows(pv);
            UpdateButtons();
        }
        #endregion Parameter rows

        #region Row values (GUI form)
        /// <summary>
        /// The CAN protocols row once its list holds the device's slots (CanSlotInfo).
        /// </summary>
        private static bool IsCanRow(DeviceParameterInfo info)
        {
            // Decided from the list contents, so the same row shows plain values until the slots
            // arrive.
            return info.Values != null && info.Values.Values.Any(v => v is CanSlotInfo);
        }

        private static int RowSize(DeviceParameterInfo info)
        {
            // The declared Size, else the length of the value, else 1.
            return info.Size > 0 ? info.Size : (info.Value != null && info.Value.Length > 0 ? info.Value.Length : 1);
        }

        /// <summary>
        /// The device value of a row: its first Size bytes, low byte first.
        /// </summary>
        private static long RowRaw(DeviceParameterInfo info)
        {
            int size = RowSize(info);
            // A value longer than Size is cut to its first Size bytes; for example Value {0x34,
            // 0x12, 0x99} with Size 2 gives 0x1234.
            if (info.Value == null || info.Value.Length <= size) return RawValue(info.Value);
            byte[] value = new byte[size];
            Array.Copy(info.Value, value, size);
            return RawValue(value);
        }

        /// <summary>
        /// A check box, or a combo with a BitMask that does not cover its whole size, shares its
        /// bytes with other rows at the same address.
        /// </summary>
        private static bool IsBitRow(RowView r)
        {
            // Full-mask combos and CAN rows own their whole value, so only check boxes and
            // partial-mask combos merge bits.
            return r.Info.Type == ControlType.ROW_CHECK_BOX ||
                   (r.Info.Type == ControlType.ROW_COMBO_BOX && !IsCanRow(r.Info) &&
                    !IsFullMask(r.Info.BitMask, RowSize(r.Info)));
        }

        /// <summary>
        /// The device value of the row with the bits of the other edited rows at the same address,
        /// so that each write carries all of them.
        /// </summary>
        private static long MergedRaw(PageView pv, RowView row)
        {
            // Starts from the device value and lays over it the bits of the other edited rows at
            // the same address. For example, with raw 0x00, checked box A with mask 0x01 and combo
            // B with mask 0x06 on 0x04, the result is 0x05.
            long raw = RowRaw(row.Info);
            foreach (RowView r in pv.Rows)
            {
                // Skips this row itself, unedited rows, other addresses and rows whose mask covers
                // the whole value.
                if (r == row || !r.Edited || r.Info.Address != row.Info.Address || !IsBitRow(r) || IsFullMask(r.Info.BitMask, RowSize(r.Info))) continue;
                long bits;
                if (r.Info.Type == ControlType.ROW_CHECK_BOX) bits = ((CheckBox)r.Input).Checked ? r.Info.BitMask : 0;
                else
                {
                    ComboItem item = ((ComboBox)r.Input).SelectedItem as ComboItem;
                    // A combo with nothing selected adds no bits.
                    if (item == null) continue;
                    bits = item.Value;
                }
                // Only the other row's masked bits are replaced; everything else in raw stays.
                raw = (raw & ~(long)r.Info.BitMask) | (bits & r.Info.BitMask);
            }
            return raw;
        }

        /// <summary>
        /// The row as the devices' WriteParameters and UpdateRealTimeParameters take it.
        /// </summary>
        private ParameterRowDescriptor Descriptor(PageView pv, RowView row)
        {
            DeviceParameterInfo info = row.Info;
            ParameterRowDescriptor d = new ParameterRowDescriptor();
            // Init is called before any field is set.
            d.Init();
            d.Id = info.Id;
            d.TableIdx = pv.PageIdx;
            d.Address = info.Address;
            d.Size = info.Size;
            d.BitMask = info.BitMask;
            d.Type = info.Type;
            int size = RowSize(info);
            switch (info.Type)
            {
                case ControlType.ROW_COMBO_BOX:
                    ComboItem item = ((ComboBox)row.Input).SelectedItem as ComboItem;
                    if (IsCanRow(info))
                    {
                        // A CAN row sends Size bytes with only the first set: the selected
                        // DecodeType, else the device's first byte, else 0.
                        d.Value = new byte[size];
                        d.Value[0] = item != null ? (byte)item.Value : (info.Value != null && info.Value.Length > 0 ? info.Value[0] : (byte)0);
                    }
                    else if (item == null) d.Value = BigEndian(RowRaw(info), size);
                    else if (IsFullMask(info.BitMask, size)) d.Value = BigEndian(item.Value, size);
                    else d.Value = BigEndian((MergedRaw(pv, row) & ~(long)info.BitMask) | (item.Value & info.BitMask), size);
                    break;
                case ControlType.ROW_CHECK_BOX:
                    // One byte, the row's first: the devices test Value[0] & BitMask (BLE42's 6-byte
                    // polling row 257 takes its switch from Value[0]).
                    d.Value = CheckBoxValue(MergedRaw(pv, row), info.BitMask, 1, ((CheckBox)row.Input).Checked);
                    break;
                default:
                    TextBox tb = (TextBox)row.Input;
                    // Sends the committed text in Tag, not what is being typed, as one byte per
                    // digit; a text that does not fit gives an empty value.
                    d.Value = TextToDigits((string)tb.Tag, TextLength(info.Value, info.Size, info.GuiInfo.TxtBox_Mode), info.GuiInfo.TxtBox_Mode)
                              ?? new byte[0];
                    break;
            }
            // Each hidden parameter is looked up on this page first and then on any parameter
            // page. One that is not found still goes out, with only its id.
            if (info.HiddenParametersList != null)
            {
                foreach (int id in info.HiddenParametersList)
                {
                    RowView h = pv.Rows.Find(r => r.Info.Id == id);
                    if (h == null)
                        h = _Pages.Where(p => !p.IsEEprom).SelectMany(p => p.Rows).FirstOrDefault(r => r.Info.Id == id);
                    HiddenRowParameter hp = new HiddenRowParameter { Id = id };
                    if (h != null)
                    {
                        hp.BitMask = h.Info.BitMask;
                        hp.Address = h.Info.Address;
                        hp.Size = h.Info.Size;
                        // The value is cloned so that the descriptor does not share the row's
                        // array.
                        hp.Value = h.Info.Value == null ? null : (byte[])h.Info.Value.Clone();
                    }
                    d.HiddenParameters.Add(hp);
                }
            }
            return d;
        }

        /// <summary>
        /// Little-endian (device order) bytes as a number, at most 8 bytes.
        /// </summary>
        internal static long RawValue(byte[] value)
        {
            long v = 0;
            if (value == null) return 0;
            // Builds the number from the last byte down: {0x34, 0x12} gives 0x1234. Only the first
            // 8 bytes count, and null gives 0.
            for (int i = Math.Min(value.Length, 8) - 1; i >= 0; i--) v = (v << 8) | value[i];
            return v;
        }

        /// <summary>
        /// The number as size bytes, most significant first (the devices reverse them).
        /// </summary>
        internal static byte[] BigEndian(long value, int size)
        {
            // Fills from the last byte backwards: 0x1234 with size 3 gives {0x00, 0x12, 0x34}.
            // Bytes above size are dropped, so 0x1234 with size 1 gives {0x34}.
            byte[] b = new byte[size];
            for (int i = size - 1; i >= 0; i--)
            {
                b[i] = (byte)value;
                value >>= 8;
            }
            return b;
        }

        internal static bool IsFullMask(int bitMask, int size)
        {
            // full is all the bits of size bytes, 0xFF for size 1 and 0xFFFF for size 2. A mask of
            // 0 counts as full, so 0xFF is full for size 1 but not for size 2.
            long full = size >= 8 ? -1L : (1L << (8 * size)) - 1;
            return bitMask == 0 || (bitMask & full) == full;
        }

        internal static bool IsChecked(long raw, int bitMask, int size)
        {
            // A full mask tests the whole value; a partial one tests only its bits.
            return IsFullMask(bitMask, size) ? raw != 0 : (raw & bitMask) != 0;
        }

        /// <summary>
        /// A check box value: with a partial BitMask the whole raw value with those bits set or
        /// cleared; with a full (or no) mask 1 or 0. Big-endian, size bytes.
        /// </summary>
        internal static byte[] CheckBoxValue(long raw, int bitMask, int size, bool isChecked)
        {
            // A full or missing mask writes 1 or 0. A partial mask sets or clears its bits in raw:
            // raw 0x05 with mask 0x04 unchecked gives 0x01.
            if (IsFullMask(bitMask, size)) return BigEndian(isChecked ? 1 : 0, size);
            return BigEndian(isChecked ? raw | (long)bitMask : raw & ~(long)bitMask, size);
        }

        /// <summary>
        /// Characters of a text box: 2 per byte in hex mode, else Size.
        /// </summary>
        internal static int TextLength(byte[] value, int size, TextBoxMode mode)
        {
            // A row of Size 2 in hex mode takes 4 characters; a row with no Size and a 3-byte
            // value in decimal mode takes 3.
            int n = size > 0 ? size : (value != null ? value.Length : 0);
            return mode == TextBoxMode.TXTBX_MODE_hex ? 2 * n : n;
        }

        /// <summary>
        /// Text of a text box row. Hex: 2 digits per byte of the first Size bytes. 0_9: one digit
        /// per byte ('-' for a byte above 9). Dec: one digit per byte when the device already gave
        /// Size digits, else the bytes as a big-endian number padded to Size digits. With
        /// separators every byte as a number.
        /// </summary>
        internal static string ValueToText(byte[] value, int size, TextBoxMode mode, bool separators)
        {
            if (value == null) return "";
            // With separators each byte is a decimal number: {1, 20} gives "1 - 20".
            if (separators) return string.Join(" - ", value.Select(b => b.ToString()).ToArray());
            int n = size > 0 ? size : value.Length;
            StringBuilder sb = new StringBuilder();
            if (mode == TextBoxMode.TXTBX_MODE_hex)
            {
                // Missing bytes read as "00": {0x0A} with Size 2 gives "0A00".
                for (int i = 0; i < n; i++) sb.Append(i < value.Length ? value[i].ToString("X2") : "00");
            }
            else if (mode == TextBoxMode.TXTBX_MODE_0_9 || (value.Length == n && value.All(b => b <= 9)))
            {
                // Digits per byte: {1, 2, 3} with Size 3 gives "123", and {1, 12} gives "1-".
                for (int i = 0; i < n; i++) sb.Append(i >= value.Length ? '0' : value[i] <= 9 ? (char)('0' + value[i]) : '-');
            }
            else
            {
                ulong v = 0;
                // The last 8 bytes form a big-endian number: {0x01, 0x00} with Size 5 gives 256,
                // padded to "00256".
                for (int i = Math.Max(0, value.Length - 8); i < value.Length; i++) v = (v << 8) | value[i];
                sb.Append(v.ToString().PadLeft(n, '0'));
            }
            return sb.ToString();
        }

        /// <summary>
        /// One byte per digit (hex: per nibble), length characters, shorter dec and hex texts padded
        /// with leading zeros; null when the text does not fit.
        /// </summary>
        internal static byte[] TextToDigits(string text, int length, TextBoxMode mode)
        {
            text = (text ?? "").Trim();
            // An empty length or a text longer than it gives null.
            if (length <= 0 || text.Length > length) return null;
            // 0_9 texts must have every digit; dec and hex texts are padded on the left.
            if (mode == TextBoxMode.TXTBX_MODE_0_9 && text.Length != length) return null;
            // For example, decimal "42" with length 4 becomes "0042" and gives {0, 0, 4, 2}; hex
            // "1f" gives {0, 0, 1, 15}.
            text = text.PadLeft(length, '0');
            string digits = mode == TextBoxMode.TXTBX_MODE_hex ? "0123456789ABCDEF" : "0123456789";
            byte[] d = new byte[length];
            for (int i = 0; i < length; i++)
            {
                // Case is ignored, and any character outside the mode's digits makes the text
                // unusable.
                int v = digits.IndexOf(char.ToUpperInvariant(text[i]));
                if (v < 0) return null;
                d[i] = (byte)v;
            }
            return d;
        }

        internal static string DigitsToText(byte[] digits, TextBoxMode mode)
        {
            // The inverse of TextToDigits: each byte becomes a single digit, hex digits in upper
            // case.
            return string.Concat(digits.Select(b => b.ToString(mode == TextBoxMode.TXTBX_MODE_hex ? "X" : "D")).ToArray());
        }

        /// <summary>
        /// TxtBox_MinVal..TxtBox_MaxVal, when either is set, for dec and hex texts.
        /// </summary>
        internal static bool TextInLimits(string text, TextBoxMode mode, int min, int max)
        {
            // Both limits 0 means no limit. 0_9 texts are never checked against limits.
            if ((min == 0 && max == 0) || mode == TextBoxMode.TXTBX_MODE_0_9) return true;
            long v;
            if (mode == TextBoxMode.TXTBX_MODE_hex)
            {
                // Hex texts are read as hex, so "1F" is 31 and fails a 0..16 range.
                if (!long.TryParse(text.Trim(), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out v)) return false;
            }
            else if (!long.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out v)) return false;
            return v >= min && v <= max;
        }
        #endregion Row values (GUI form)

        #region Texts from Devices.db
        private string LanguageColumn
        {
            get
            {
                int i = (int)_Language;
                // A language index outside the list falls back to the English column.
                return i >= 0 && i < _LanguageColumns.Length ? _LanguageColumns[i] : "English";
            }
        }

        /// <summary>
        /// Short or long parameter text in the chosen language; "" when Devices.db has none.
        /// </summary>
        private string ParameterText(int parLangId, bool longText)
        {
            // The key includes the language column, so texts cached for one language are not shown
            // for another.
            string key = (longText ? "L" : "S") + parLangId + LanguageColumn;
            string text;
            if (_TextCache.TryGetValue(key, out text)) return text;
            SqlLiteManager.RowLanguageData data = new SqlLiteManager.RowLanguageData();
            // One query returns both the short and the long text, and both are cached, so the
            // other kind needs no query.
            QueryDevicesDb(db => data = db.Query_GetParameterLanguage(parLangId, LanguageColumn));
            // A failed query leaves the default data, whose null texts are cached as "".
            _TextCache["S" + parLangId + LanguageColumn] = (data.ShortDescription ?? "").Trim();
            _TextCache["L" + parLangId + LanguageColumn] = (data.LongDescription ?? "").Trim();
            return _TextCache[key];
        }

        private string ValueText(int valLangId)
        {
            string key = "V" + valLangId + LanguageColumn;
            string text;
            if (_TextCache.TryGetValue(key, out text)) return text;
            // When the query fails, text keeps the null from the cache miss, and "" is cached.
            QueryDevicesDb(db => text = db.Query_GetValueLanguage(valLangId, LanguageColumn));
            return _TextCache[key] = (text ?? "").Trim();
        }

        /// <summary>
        /// A missing row throws inside SqlLiteManager and leaves its connection open: the
        /// connection is then made again on the next query.
        /// </summary>
        private void QueryDevicesDb(Action<SqlLiteManager> query)
        {
            try
            {
                // Connects once and keeps the connection for later queries.
                if (_DevicesDb == null)
                {
                    SqlLiteManager db = new SqlLiteManager(false);
                    db.Connect(SystemCfg.ApplicationRootPath + "\\DataBase\\Devices.db", false);
                    _DevicesDb = db;
                }
                query(_DevicesDb);
            }
            catch (Exception)
            {
                // Exceptions are swallowed; the caller keeps its default text, and the next query
                // connects again.
                _DevicesDb = null;
            }
        }

        private void SetLanguage(Languages lang)
        {
            _Language = lang;
            // Stores the choice in the GUI configuration.
            SetGuiConfig(CfgIndex.CFG_IDX_LANG_IDX, (int)lang);
            foreach (PageView pv in _Pages)
            {
                // The log texts are already held per language, so switching only shows a different
                // one.
                if (pv.Type == TabPageType.TAB_PAGE_LOG) ShowLogTexts(pv);
                foreach (RowView row in pv.Rows)
                {
                    // Edits not yet saved stay.
                    long number = 0;
                    // An edited row's value is read before FillRow resets its controls, and put
                    // back afterwards, so switching language keeps unsaved edits.
                    bool keep = row.Edited && TryGetRowNumber(row, out number);
                    FillRow(row);
                    if (keep) SetRowNumber(row, number);
                }
            }
            UpdateMenus();
        }
        #endregion Texts from Devices.db

        #region Buttons and locks
        /// <summary>
        /// Applies the edit lock to every row and grid, then refreshes the buttons.
        /// </summary>
        private void ApplyLockState()
        {
            bool canEdit = CanEdit();
            bool filling = _Filling;
            // _Filling is set so that enabling or disabling a control is never taken as a user
            // change.
            _Filling = true;
            foreach (PageView pv in _Pages)
            {
                foreach (RowView row in pv.Rows) SetRowEnabled(row, canEdit);
                if (pv.Grid != null)
                    pv.Grid.ReadOnly = !(canEdit && pv.EePage.GuiButtonsState.IsEditable && pv.EePage.GuiButtonsState.EnableStore);
            }
            _Filling = filling;
            UpdateButtons();
        }

        private void UpdateButtons()
        {
            // Does nothing before InitPagesUi has created the buttons.
            if (_BtnLoad == null) return;
            PageView pv = CurrentPage();
            // No button works before the tables are drawn, while options are locked, while a
            // blocking event is queued or running, or with no page selected.
            bool free = _TablesDrawn && !_OptionsLocked && _BlockingCount == 0 && pv != null;
            bool load = false, save = false, reset = false, resetReg = false;
            bool showReset = false, showResetReg = false;
            if (pv != null && pv.IsEEprom)
            {
                GuiButton b = pv.EePage.GuiButtonsState;
                load = b.EnableLoad;
                // EEPROM Save needs an unlocked, editable and storable page with at least one
                // changed row.
                save = _EditUnlocked && b.IsEditable && b.EnableStore && pv.EditedEERows.Count > 0;
                showReset = true;
                reset = b.EnableReset;
            }
            else if (pv != null && pv.Type == TabPageType.TAB_PAGE_LOG)
            {
                load = pv.ParPage.EnableLoad;
                showReset = showResetReg = true;
                reset = pv.ParPage.EnableReset;
                resetReg = pv.ParPage.EnableReset_Special;
            }
            else if (pv != null)
            {
                load = pv.ParPage.EnableLoad;
                // Save on a parameter page counts the edited rows of every storable parameter
                // page, not only the selected one.
                save = _EditUnlocked && EditedRows().Count > 0;
            }
            _BtnLoad.Enabled = free && load;
            _BtnSave.Enabled = free && save;
            // Reset is shown only on EEPROM and log pages, and Reset registers only on log pages.
            _BtnReset.Visible = showReset;
            _BtnReset.Enabled = free && reset;
            _BtnResetReg.Visible = showResetReg;
            _BtnResetReg.Enabled = free && resetReg;
        }

        private void UpdateMenus()
        {
            bool free = !_OptionsLocked && _BlockingCount == 0;
            // Saving to a file needs at least one parameter page with rows; loading also needs
            // editing unlocked.
            bool hasParameters = _TablesDrawn && _Pages.Exists(p => !p.IsEEprom && p.Rows.Count > 0);
            _MiSaveFile.Enabled = free && hasParameters;
            _MiLoadFile.Enabled = free && hasParameters && _EditUnlocked;
            _MiFwUpdate.Enabled = free && _FwSupported && _TablesDrawn;
            // Manual bus messages are offered only from debug level 2 up.
            _MiManualMsg.Visible = _DebugLvl >= DebugLevel.DEBUG_LVL_2;
            _MiManualMsg.Enabled = free;
            // Only a blocking event stops the report; locked options do not.
            _MiReport.Enabled = _BlockingCount == 0;
            _MiManualUpdate.Enabled = free;
            // Checks the item of the current language.
            foreach (ToolStripMenuItem mi in _MiLanguage.DropDownItems) mi.Checked = (Languages)mi.Tag == _Language;
        }

        /// <summary>
        /// The edited rows of the parameter pages that can be stored, a text being typed included.
        /// </summary>
        private List<KeyValuePair<PageView, RowView>> EditedRows()
        {
            List<KeyValuePair<PageView, RowView>> list = new List<KeyValuePair<PageView, RowView>>();
            foreach (PageView pv in _Pages)
            {
                // Log and EEPROM pages and pages that cannot store are left out.
                if (pv.IsEEprom || pv.Type == TabPageType.TAB_PAGE_LOG || !pv.ParPage.EnableStore) continue;
                foreach (RowView row in pv.Rows)
                {
                    TextBox tb = row.Input as TextBox;
                    // Rows refused by the device are left out. A text box typed into but not
                    // committed counts as edited.
                    if (!row.Error && (row.Edited || (tb != null && !tb.ReadOnly && tb.Text != (string)tb.Tag)))
                        list.Add(new KeyValuePair<PageView, RowView>(pv, row));
                }
            }
            return list;
        }
        #endregion Buttons and locks

        #region Events to the content manager
        /// <summary>
        /// Queues an event for the worker. A blocking one (its handler waits for the device) locks
        /// the buttons and the tab until it has run.
        /// </summary>
        private void RaiseOnWorker(Action raise, bool blocking)
        {
            if (blocking)
            {
                // The counter is raised on the UI thread before queueing, so the controls lock
                // before the worker can start the event.
                Interlocked.Increment(ref _BlockingCount);
                ApplyLockState();
                UpdateMenus();
                Action inner = raise;
                // The wrapper lowers the counter in finally, even when the handler throws, and
                // then unlocks the controls on the UI thread. The exception still reaches
                // EventLoop.
                raise = () =>
                {
                    try { inner(); }
                    finally
                    {
                        Interlocked.Decrement(ref _BlockingCount);
                        RunOnUi(() => { ApplyLockState(); UpdateMenus(); });
                    }
                };
            }
            // Blocking and non-blocking events share one queue and run in the order added.
            _EventQueue.Add(raise);
        }

        private void EventLoop()
        {
            // Runs the queued events one at a time for as long as the queue yields them.
            foreach (Action raise in _EventQueue.GetConsumingEnumerable())
            {
                try
                {
                    raise();
                }
                catch (Exception ex)
                {
                    // A failing event is shown to the user, and the loop goes on with the next
                    // one.
                    string text = ex.Message;
                    RunOnUi(() => MessageBox.Show(this, text, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error));
                }
            }
        }

        private void LoadClick()
        {
            PageView pv = CurrentPage();
            if (pv == null) return;
            if (pv.IsEEprom)
            {
                List<Point> cells = new List<Point>();
                // X is the column and Y the row, as SelectedRuns expects.
                foreach (DataGridViewCell c in pv.Grid.SelectedCells) cells.Add(new Point(c.ColumnIndex, c.RowIndex));
                List<EEpromSelectedCells> list = SelectedRuns(cells, pv.EePage.RowSize);
                // The run list is built on the UI thread; the worker only raises the event.
                RaiseOnWorker(() => ClickOnLoadCfg?.Invoke(this, new EESelectedCells(list)), true);
            }
            else if (pv.Type == TabPageType.TAB_PAGE_LOG)
                RaiseOnWorker(() => ClickOnLoadLog?.Invoke(this, EventArgs.Empty), true);
            else
                RaiseOnWorker(() => ClickOnLoadParameters?.Invoke(this, EventArgs.Empty), true);
        }

        private void SaveClick()
        {
            PageView pv = CurrentPage();
            if (pv == null) return;
            if (pv.IsEEprom)
            {
                List<EEpromRowDescriptor> rows = new List<EEpromRowDescriptor>();
                // Rows go out in ascending order, each from its own start address.
                foreach (int r in pv.EditedEERows.OrderBy(r => r))
                {
                    byte[] cells = new byte[pv.EePage.Rows[r].Length];
                    // Cells hold their two-digit hex text, as CellEndEdit leaves it.
                    for (int c = 0; c < cells.Length; c++) cells[c] = Convert.ToByte(pv.Grid.Rows[r].Cells[c].Value.ToString(), 16);
                    // A row's start address is its index times RowSize: row 2 with RowSize 16
                    // starts at 32.
                    rows.Add(new EEpromRowDescriptor { TableIdx = pv.PageIdx, StartAddress = r * pv.EePage.RowSize, Size = cells.Length, Cells = cells });
                }
                if (rows.Count == 0) return;
                // No answer comes back: the grid takes the written bytes as read.
                foreach (EEpromRowDescriptor d in rows) pv.EePage.Rows[d.StartAddress / pv.EePage.RowSize] = (byte[])d.Cells.Clone();
                // The rows now match the bytes just stored, so they lose their colour and leave
                // EditedEERows, which disables Save.
                foreach (EEpromRowDescriptor d in rows) MarkEERow(pv, d.StartAddress / pv.EePage.RowSize);
                RaiseOnWorker(() => ClickOnSaveCfg?.Invoke(this, new EERowsToStore(rows)), true);
                return;
            }

            List<KeyValuePair<PageView, RowView>> edited = EditedRows();
            // Typed texts are committed first. CommitText may refuse a text and put the old one
            // back, which leaves that row unedited.
            foreach (KeyValuePair<PageView, RowView> e in edited)
                if (e.Value.Input is TextBox) CommitText(e.Key, e.Value);
            // Only rows still marked Edited after the commits are sent.
            edited = EditedRows().Where(e => e.Value.Edited).ToList();
            if (edited.Count == 0) return;
            // The descriptors are built on the UI thread because they read the controls.
            List<ParameterRowDescriptor> list = edited.Select(e => Descriptor(e.Key, e.Value)).ToList();
            RaiseOnWorker(() =>
            {
                ClickOnSaveParameters?.Invoke(this, new ParametersToStore(list));
                // The handler removes what it has sent; what is left stays edited.
                List<ParameterRowDescriptor> left = new List<ParameterRowDescriptor>(list);
                RunOnUi(() =>
                {
                    // A row is matched by id and page index. Rows that are no longer in the list
                    // are marked saved; the others stay edited.
                    foreach (KeyValuePair<PageView, RowView> e in edited)
                        if (!left.Exists(d => d.Id == e.Value.Info.Id && d.TableIdx == e.Key.PageIdx)) e.Value.Edited = false;
                    UpdateButtons();
                });
            }, true);
        }

        private void ResetClick()
        {
            PageView pv = CurrentPage();
            if (pv == null) return;
            if (pv.IsEEprom)
            {
                // An EEPROM reset asks for confirmation first, since the device must then be
                // connected again.
                if (Confirm("Reset the device memory? The device must then be connected again."))
                    RaiseOnWorker(() => ClickOnReset?.Invoke(this, EventArgs.Empty), true);
            }
            else if (pv.Type == TabPageType.TAB_PAGE_LOG && Confirm("Delete the device log?"))
                RaiseOnWorker(() => ClickOnResetLog?.Invoke(this, EventArgs.Empty), true);
        }

        private void ResetRegClick()
        {
            PageView pv = CurrentPage();
            // Register reset exists only on log pages and only after confirmation.
            if (pv != null && pv.Type == TabPageType.TAB_PAGE_LOG && Confirm("Reset the device registers?"))
                RaiseOnWorker(() => ClickOnResetReg?.Invoke(this, EventArgs.Empty), true);
        }

        private bool Confirm(string question)
        {
            return MessageBox.Show(this, question, "Confirm", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }

        /// <summary>
        /// The selected grid cells (X column, Y row) as one run of adjacent bytes per row and gap,
        /// in address order; with no cell selected one ReadAllCells entry (never an empty list).
        /// </summary>
        internal static List<EEpromSelectedCells> SelectedRuns(List<Point> cells, int rowSize)
        {
            List<EEpromSelectedCells> runs = new List<EEpromSelectedCells>();
            // Cells are grouped by row and taken in ascending row order.
            foreach (IGrouping<int, Point> row in cells.GroupBy(c => c.Y).OrderBy(g => g.Key))
            {
                // Duplicate columns are removed and the rest sorted, so runs come out in address
                // order.
                List<int> cols = row.Select(c => c.X).Distinct().OrderBy(x => x).ToList();
                for (int i = 0; i < cols.Count;)
                {
                    int j = i;
                    while (j + 1 < cols.Count && cols[j + 1] == cols[j] + 1) j++;
                    EEpromSelectedCells run = new EEpromSelectedCells();
                    run.Init();
                    run.StartAddress = row.Key * rowSize + cols[i];
                    run.Lenght = j - i + 1;
                    runs.Add(run);
                    i = j + 1;
                }
            }
            // With nothing selected, one entry asks for the whole page.
            if (runs.Count == 0)
            {
                EEpromSelectedCells all = new EEpromSelectedCells();
                all.Init();
                all.ReadAllCells = true;
                runs.Add(all);
            }
            return runs;
        }
        #endregion Events to the content manager

        #region Parameter files
        /// <summary>
        /// The row's value as one number: a combo entry's Value, 1 or 0 for a check box, or the
        /// committed text parsed in its mode ("00FF" in hex gives 255).
        /// </summary>
        private bool TryGetRowNumber(RowView row, out long number)
        {
            number = 0;
            switch (row.Info.Type)
            {
                case ControlType.ROW_COMBO_BOX:
                    ComboItem item = ((ComboBox)row.Input).SelectedItem as ComboItem;
                    if (item == null) return false;
                    number = item.Value;
                    return true;
                case ControlType.ROW_CHECK_BOX:
                    number = ((CheckBox)row.Input).Checked ? 1 : 0;
                    return true;
                default:
                    string text = (string)((TextBox)row.Input).Tag;
                    if (row.Info.GuiInfo.TxtBox_Mode == TextBoxMode.TXTBX_MODE_hex)
                        return long.TryParse(text, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out number);
                    return long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out number);
            }
        }

        /// <summary>
        /// Shows a number from a parameter file in the row; false when the row cannot take it.
        /// </summary>
        private bool SetRowNumber(RowView row, long number)
        {
            bool filling = _Filling;
            _Filling = true;
            try
            {
                switch (row.Info.Type)
                {
                    case ControlType.ROW_COMBO_BOX:
                        ComboBox cb = (ComboBox)row.Input;
                        for (int i = 0; i < cb.Items.Count; i++)
                        {
                            // Only an entry with exactly this value is selected; with none, the
                            // row is left as it was and false is returned.
                            if (((ComboItem)cb.Items[i]).Value != number) continue;
                            cb.SelectedIndex = i;
                            return true;
                        }
                        return false;
                    case ControlType.ROW_CHECK_BOX:
                        ((CheckBox)row.Input).Checked = number != 0;
                        return true;
                    default:
                        GuiParameterInfo gi = row.Info.GuiInfo;
                        int length = TextLength(row.Info.Value, row.Info.Size, gi.TxtBox_Mode);
                        // The number is written in the row's mode and padded: 5 in a 3-digit
                        // decimal row gives "005". A number too long for the row, or a negative
                        // one, fails TextToDigits.
                        string text = gi.TxtBox_Mode == TextBoxMode.TXTBX_MODE_hex ? number.ToString("X") : number.ToString(CultureInfo.InvariantCulture);
                        text = text.PadLeft(length, '0');
                        if (TextToDigits(text, length, gi.TxtBox_Mode) == null || !TextInLimits(text, gi.TxtBox_Mode, gi.TxtBox_MinVal, gi.TxtBox_MaxVal)) return false;
                        TextBox tb = (TextBox)row.Input;
                        tb.Text = text;
                        tb.Tag = text;
                        return true;
                }
            }
            finally
            {
                // Restores the previous _Filling on every return path, including the early returns
                // from inside the switch.
                _Filling = filling;
            }
        }

        /// <summary>
        /// Rows that go to a parameter file: shown, editable, read, not marked DoNotSave, and not
        /// a CAN protocol choice or a test command.
        /// </summary>
        private static bool IsFileRow(RowView row)
        {
            DeviceParameterInfo i = row.Info;
            // Only values the user could set, that the device has read and that can be written
            // back as one number are stored.
            return i.Enabled && i.Value != null && !i.GuiInfo.DoNotSave && !i.GuiInfo.Disabled && !i.GuiInfo.ReadOnly &&
                   !i.GuiInfo.TxtBox_ShowWithSeparators && i.SpecialParameter != SpecialType.ROW_SPECIAL_CAN_PROTOCOLS &&
                   i.SpecialParameter != SpecialType.ROW_SPECIAL_TESTMODE_COMMAND;
        }

        /// <summary>
        /// SqlLiteManager.Connect treats any path matching the pattern "Config.db" as the GUI
        /// configuration (and may recreate it): such names are refused.
        /// </summary>
        private bool IsUsableFileName(string path)
        {
            // The pattern is matched anywhere in the full path, folders included.
            if (!Regex.IsMatch(path, "Config.db")) return true;
            MessageBox.Show(this, "Please choose a file name and folder without \"Config\" followed by \"db\".", "Parameters file",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        private void SaveParametersToFile()
        {
            string path;
            using (SaveFileDialog dlg = new SaveFileDialog { Filter = "Parameter files (*.db)|*.db", FileName = "Parameters.db", Title = "Save parameters to file" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                path = dlg.FileName;
            }
            if (IsUsableFileName(path)) SaveParametersFile(path);
        }

        private void SaveParametersFile(string path)
        {
            try
            {
                // An existing file is deleted, so the saved file holds only this save.
                if (File.Exists(path)) File.Delete(path);
                SqlLiteManager file = new SqlLiteManager(true);
                file.Create_CreateNewDb(path);
                file.Connect(path, false);
                // The table is tagged with the device id and debug level, which LoadParametersFile
                // matches on.
                string table = file.Query_CreatedNew_SaveTable(_SelectedDeviceId, (int)_DebugLvl);
                HashSet<int> saved = new HashSet<int>();
                foreach (PageView pv in _Pages.Where(p => !p.IsEEprom && p.Type != TabPageType.TAB_PAGE_LOG))
                {
                    Dictionary<int, byte[]> values = new Dictionary<int, byte[]>();
                    foreach (RowView row in pv.Rows)
                    {
                        long number;
                        // Parameter_Id is the table key: an id is saved once.
                        if (IsFileRow(row) && !saved.Contains(row.Info.Id) && TryGetRowNumber(row, out number))
                        {
                            // Each value is stored as the 8 bytes of BitConverter.GetBytes, which
                            // LoadParametersFile reads back with ToInt64.
                            values[row.Info.Id] = BitConverter.GetBytes(number);
                            saved.Add(row.Info.Id);
                        }
                    }
                    // One save call per page with values; the page index is stored with them.
                    if (values.Count > 0) file.Query_Save_Parameters(table, pv.PageIdx, values);
                }
                // Reports how many distinct parameters were saved and where.
                ServiceMessage(ServiceMsg.SERV_MSG_NONE, saved.Count + " parameters saved to " + path);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "The parameters were not saved: " + ex.Message, "Parameters file", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Fills the rows from a parameter file of the same device and debug level; the user then
        /// writes them with Save.
        /// </summary>
        private void LoadParametersFromFile()
        {
            string path;
            using (OpenFileDialog dlg = new OpenFileDialog { Filter = "Parameter files (*.db)|*.db|All files (*.*)|*.*", Title = "Load parameters from file" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                path = dlg.FileName;
            }
            if (IsUsableFileName(path)) LoadParametersFile(path);
        }

        private void LoadParametersFile(string path)
        {
            Dictionary<int, List<SqlLiteManager.LoadParameter>> data;
            try
            {
                SqlLiteManager file = new SqlLiteManager(false);
                file.Connect(path, false);
                // Only the parameters of the selected device at the current debug level are
                // returned.
                data = file.Query_Load_Parameters(_SelectedDeviceId, (int)_DebugLvl);
            }
            catch (Exception ex)
            {
                ServiceMessage(ServiceMsg.SERV_MSG_ERROR_READ_PARAMETERS, "(not a parameters file)");
                MessageBox.Show(this, "The file could not be read: " + ex.Message, "Parameters file", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // Every page empty means the file belongs to another device or debug level.
            if (data.Values.All(l => l == null || l.Count == 0))
            {
                ServiceMessage(ServiceMsg.SERV_MSG_ERROR_READ_PARAMETERS, "(file of another device or debug level)");
                return;
            }

            List<ParameterRowDescriptor> changed = new List<ParameterRowDescriptor>();
            int skipped = 0;
            foreach (KeyValuePair<int, List<SqlLiteManager.LoadParameter>> page in data)
            {
                PageView pv = FindPage(page.Key);
                foreach (SqlLiteManager.LoadParameter p in page.Value)
                {
                    RowView row = pv == null || pv.IsEEprom ? null : pv.Rows.Find(r => r.Info.Id == p.Parameter_Id);
                    // The file's bytes are read back as the same 64-bit number that
                    // SaveParametersFile wrote.
                    long number = BitConverter.ToInt64(p.Value, 0), old;
                    // Rows that are missing, cannot go to a file or have no readable value are
                    // counted as not applied.
                    if (row == null || !IsFileRow(row) || !TryGetRowNumber(row, out old)) { skipped++; continue; }
                    // An unchanged value is neither marked nor counted.
                    if (old == number) continue;
                    if (!SetRowNumber(row, number)) { skipped++; continue; }
                    // The value is only shown and marked. It reaches the device when the user
                    // presses Save.
                    row.Edited = true;
                    row.Error = false;
                    changed.Add(Descriptor(pv, row));
                }
            }
            if (changed.Count > 0)
                RaiseOnWorker(() => ParameterModified?.Invoke(this, new ParametersToStore(changed)), false);
            UpdateButtons();
            ServiceMessage(ServiceMsg.SERV_MSG_OK_CFG_LOAD, "(" + changed.Count + " changed" + (skipped > 0 ? ", " + skipped + " not applied" : "") + ": press Save to write them)");
        }
        #endregion Parameter files

        #region Firmware update
        /// <summary>
        /// Asks for an Intel-HEX file, checks it and hands its path to the content manager.
        /// </summary>
        private void StartFwUpdate(bool forced)
        {
            // Guards against a second dialog, for example when ForceFwUpdating arrives while one
            // is open.
            if (_FwDialogOpen) return;
            _FwDialogOpen = true;
            try
            {
                string path;
                using (OpenFileDialog dlg = new OpenFileDialog { Filter = "Intel HEX (*.hex)|*.hex|All files (*.*)|*.*", Title = forced ? "Device in boot mode: choose the firmware" : "Firmware update" })
                {
                    if (dlg.ShowDialog(this) != DialogResult.OK) return;
                    path = dlg.FileName;
                }
                string text;
                // The whole file is read here for the check; only its path is handed on.
                try { text = File.ReadAllText(path); }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.Message, "Firmware update", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                if (!IsFwHexFileValid(text))
                {
                    ServiceMessage(ServiceMsg.SERV_MSG_ERROR_HEXFILE_WRONGFORMAT);
                    return;
                }
                // A forced update asks no question; the user has already been told the device is
                // in boot mode.
                if (!forced && !Confirm("Write the firmware " + Path.GetFileName(path) + " to the device?")) return;
                ServiceMessage(ServiceMsg.SERV_MSG_FW_UPDATING);
                // The update runs as a blocking event, so the buttons and menus stay locked until
                // the handler returns.
                RaiseOnWorker(() => FwUpdate_FromTestMode?.Invoke(this, new FileStream(path)), true);
            }
            finally
            {
                _FwDialogOpen = false;
            }
        }

        /// <summary>
        /// True for a firmware file the main loop can read record by record (CM_ManageFwPacket):
        /// lines ended by CR LF; Intel-HEX records ":LLAAAATT..CC" in upper-case hex with a right
        /// length and checksum, of type 00 (at most 16 data bytes), 02 (LL 02), 03 (LL 04) or the
        /// end record ":00000001FF"; the tokens "ID:" plus 5 characters and "WAIT:" plus 6 (whose
        /// 3rd and 4th are not "00", which would read as a data record); at least one data record
        /// and the end record last (only empty lines may follow it).
        /// </summary>
        internal static bool IsFwHexFileValid(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            bool data = false, end = false;
            int pos = 0;
            while (pos < text.Length)
            {
                // Lines are split on CR LF only.
                int eol = text.IndexOf("\r\n", pos, StringComparison.Ordinal);
                string line = eol < 0 ? text.Substring(pos) : text.Substring(pos, eol - pos);
                pos = eol < 0 ? text.Length : eol + 2;
                // A lone CR or LF inside a line makes the file invalid.
                if (line.IndexOf('\r') >= 0 || line.IndexOf('\n') >= 0) return false;
                if (end)
                {
                    if (line.Length > 0) return false;
                    continue;
                }
                // Every line before the end record must be followed by CR LF.
                if (eol < 0 && line != ":00000001FF") return false;
                if (line.StartsWith("ID:", StringComparison.Ordinal))
                {
                    // "ID:" and 5 characters make 8.
                    if (line.Length != 8) return false;
                    continue;
                }
                if (line.StartsWith("WAIT:", StringComparison.Ordinal))
                {
                    // "WAIT:" and 6 characters make 11.
                    if (line.Length != 11 || line.Substring(7, 2) == "00") return false;
                    continue;
                }
                // A record has at least 11 characters (":LLAAAATTCC") and an odd length, the colon
                // plus two digits per byte.
                if (line.Length < 11 || line.Length % 2 == 0 || line[0] != ':') return false;
                byte[] bytes = new byte[(line.Length - 1) / 2];
                int sum = 0;
                for (int i = 0; i < bytes.Length; i++)
                {
                    // Only upper-case hex digits are accepted.
                    int hi = "0123456789ABCDEF".IndexOf(line[1 + 2 * i]), lo = "0123456789ABCDEF".IndexOf(line[2 + 2 * i]);
                    if (hi < 0 || lo < 0) return false;
                    bytes[i] = (byte)(hi * 16 + lo);
                    sum += bytes[i];
                }
                // The byte count is LL plus 5 (count, two address bytes, type, checksum), and all
                // the bytes including the checksum must sum to 0 modulo 256. In ":00000001FF" the
                // bytes 00, 00, 00, 01 and FF sum to 0x100.
                if (bytes.Length != bytes[0] + 5 || (sum & 0xFF) != 0) return false;
                switch (bytes[3])
                {
                    case 0x00: if (bytes[0] > 16) return false; data = true; break;
                    case 0x01: if (line != ":00000001FF") return false; end = true; break;
                    case 0x02: if (bytes[0] != 2) return false; break;
                    case 0x03: if (bytes[0] != 4) return false; break;
                    default: return false;
                }
            }
            // Valid only with at least one data record and the end record.
            return data && end;
        }
        #endregion Firmware update

        #region Tools dialogs
        private void ShowManualMessage()
        {
            using (Form f = NewDialog("Manual bus message", 420, 150))
            {
                TextBox bytes = new TextBox { Left = 12, Top = 32, Width = 380 };
                CheckBox f1 = new CheckBox { Text = "F1", Left = 12, Top = 62, AutoSize = true };
                Button send = new Button { Text = "Send", Left = 236, Top = 80, Width = 75 };
                Button close = new Button { Text = "Close", Left = 317, Top = 80, Width = 75, DialogResult = DialogResult.Cancel };
                f.Controls.Add(new Label { Text = "Bytes in hex, separated by spaces (e.g. 14 00 01):", Left = 12, Top = 10, AutoSize = true });
                f.Controls.AddRange(new Control[] { bytes, f1, send, close });
                f.AcceptButton = send;
                f.CancelButton = close;
                send.Click += (s, e) =>
                {
                    // The text is parsed on the UI thread; nothing is sent when it does not parse
                    // or is empty.
                    byte[] msg = ParseHexBytes(bytes.Text);
                    if (msg == null || msg.Length == 0)
                    {
                        MessageBox.Show(f, "Write one or more bytes in hex (00..FF).", "Manual bus message", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    // The check box is read here, because the worker must not touch the controls.
                    bool isF1 = f1.Checked;
                    // Request and reply are written to the log by the content manager.
                    RaiseOnWorker(() => MessageManualySent?.Invoke(this, new MessageToSend(msg, isF1)), true);
                };
                // The dialog stays open after Send, so several messages can be sent in one
                // session.
                f.ShowDialog(this);
            }
        }

        private static byte[] ParseHexBytes(string text)
        {
            // Bytes can be separated by spaces, commas, semicolons or tabs; "14 0x0A,ff" gives
            // {0x14, 0x0A, 0xFF}.
            string[] parts = text.Split(new[] { ' ', ',', ';', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            List<byte> bytes = new List<byte>();
            foreach (string p in parts)
            {
                string s = p.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? p.Substring(2) : p;
                byte b;
                // An optional "0x" is allowed, and each byte may have one or two digits, so "123"
                // makes the whole text invalid.
                if (s.Length == 0 || s.Length > 2 || !byte.TryParse(s, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out b)) return null;
                bytes.Add(b);
            }
            return bytes.ToArray();
        }

        private void RaiseGenerateReport()
        {
            // The log's RTF is read on the UI thread, and the zip path is fixed before the event
            // is queued.
            string rtf = _LogBox.Rtf;
            string zip = Path.Combine(SystemCfg.DesktopPath, "PRG007_Report.zip");
            RaiseOnWorker(() =>
            {
                GenerateReport?.Invoke(this, new FileStream(rtf));
                // The message is shown when a zip exists at that path after the handler has run.
                if (File.Exists(zip))
                    RunOnUi(() => MessageBox.Show(this, "Report saved as " + zip, "Report", MessageBoxButtons.OK, MessageBoxIcon.Information));
            }, true);
        }

        /// <summary>
        /// Manual update from an already extracted folder: "Protocols.zip" needs
        /// folder\Protocols\ChangeLog.txt, "ChangeLog.zip" folder\ChangeLog.txt. A failed update
        /// deletes files, so the folder is checked first.
        /// </summary>
        private void ShowManualUpdate()
        {
            using (Form f = NewDialog("Manual update", 460, 200))
            {
                ComboBox name = new ComboBox { Left = 100, Top = 12, Width = 200, DropDownStyle = ComboBoxStyle.DropDownList };
                name.Items.AddRange(new object[] { "Protocols.zip", "ChangeLog.zip" });
                name.SelectedIndex = 0;
                TextBox folder = new TextBox { Left = 100, Top = 44, Width = 250 };
                Button browse = new Button { Text = "Browse...", Left = 356, Top = 42, Width = 80 };
                TextBox version = new TextBox { Left = 100, Top = 76, Width = 120 };
                Button ok = new Button { Text = "Update", Left = 280, Top = 120, Width = 75 };
                Button cancel = new Button { Text = "Cancel", Left = 361, Top = 120, Width = 75, DialogResult = DialogResult.Cancel };
                f.Controls.Add(new Label { Text = "Update:", Left = 12, Top = 15, AutoSize = true });
                f.Controls.Add(new Label { Text = "Folder:", Left = 12, Top = 47, AutoSize = true });
                f.Controls.Add(new Label { Text = "Version:", Left = 12, Top = 79, AutoSize = true });
                f.Controls.AddRange(new Control[] { name, folder, browse, version, ok, cancel });
                f.CancelButton = cancel;
                browse.Click += (s, e) =>
                {
                    using (FolderBrowserDialog dlg = new FolderBrowserDialog { Description = "Folder with the extracted update" })
                        if (dlg.ShowDialog(f) == DialogResult.OK) folder.Text = dlg.SelectedPath;
                };
                ok.Click += (s, e) =>
                {
                    string n = (string)name.SelectedItem, path = folder.Text.Trim(), ver = version.Text.Trim();
                    // Protocols updates expect the change log inside a Protocols subfolder; change
                    // log updates expect it at the folder's root.
                    string changeLog = n == "Protocols.zip" ? Path.Combine(Path.Combine(path, "Protocols"), "ChangeLog.txt") : Path.Combine(path, "ChangeLog.txt");
                    // A missing version, folder or change log keeps the dialog open with a
                    // warning.
                    if (ver.Length == 0 || !Directory.Exists(path) || !File.Exists(changeLog))
                    {
                        MessageBox.Show(f, "Give the version and the folder of the extracted update; it must hold " +
                                        (n == "Protocols.zip" ? "Protocols\\ChangeLog.txt." : "ChangeLog.txt."),
                                        "Manual update", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    // The update is queued as a blocking event and the dialog closes right away;
                    // SetUpdateChange later shows the result.
                    RaiseOnWorker(() => ManualUpdate?.Invoke(this, new ManualUpdateData(n, path, ver)), true);
                    f.DialogResult = DialogResult.OK;
                };
                f.ShowDialog(this);
            }
        }

        private void ShowTextWindow(string title, string notice, string text)
        {
            using (Form f = NewDialog(title, 560, 420))
            {
                // Resizable, unlike the other dialogs, so long change logs can be read.
                f.FormBorderStyle = FormBorderStyle.Sizable;
                TextBox box = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Text = text, BackColor = Color.White };
                // The notice label takes no height when the notice is "".
                Label label = new Label { Dock = DockStyle.Top, Text = notice, Height = notice.Length > 0 ? 28 : 0, Font = new Font(Font, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft };
                Button ok = new Button { Text = "OK", Dock = DockStyle.Bottom, DialogResult = DialogResult.OK };
                // The Fill box is added first, so it takes the space left after the label and the
                // button are docked.
                f.Controls.Add(box);
                f.Controls.Add(label);
                f.Controls.Add(ok);
                f.AcceptButton = ok;
                f.ShowDialog(this);
            }
        }

        /// <summary>
        /// A fixed, centred dialog with no minimise or maximise box and no taskbar entry. The
        /// callers dispose it through using.
        /// </summary>
        private static Form NewDialog(string title, int width, int height)
        {
            return new Form
            {
                Text = title, ClientSize = new Size(width, height), FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, StartPosition = FormStartPosition.CenterParent
            };
        }
        #endregion Tools dialogs
    }
}
