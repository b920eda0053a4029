// ProgramHarness: the whole program, started once per test process the way Main starts it
// (Init_USB, Init_SQLlite, Init_ContentManager with its main-loop thread, then Init_GUI: the form,
// its 20 event subscriptions and Application.Run, here on an STA thread of its own). Its folders are
// in a scratch folder (SystemCfg: <root>\app with DataBase\*.db, <root>\local\...\Config.db); the USB
// interface and the device are the stand-in (stubs/HIDInterface.cs), picked with PRG007_SIM_*.
//
//   [Collection(ProgramHarness.Collection)]  on every class that uses it; that collection runs after
//                                            all others (they replace the program's statics)
//   Plug("1", "99,1,0"[, baud, aux, log])    PRG007_SIM_INTERFACE/_DEVICE/_BAUD/_AUX/_LOG; unplugs the
//                                            interface and plugs it in again (starts the program once)
//   State, SubState, WaitState(s[, sub])     the content manager's main state / sub-state
//   WaitDrawn()                              device tabs drawn (DrawTables ran), main loop idle
//   WaitIdle()                               GUI events handled, main loop back to CONNECTED/IDLE
//   WaitFor(cond, what[, seconds])           polls cond
//   Gui, Ui(...), Field<T>(name), Call(...)  the form; run on its UI thread; its private fields/methods
//   Click("_BtnSave"), Edit(id, text)        a button as the user clicks it; a row as the user edits it
//   RowText(id), RowInfo(id), RowInput(id)   what a row shows, its device data, its control
//   Dialog(title), CloseDialogs()            an open message box / prompt; closes them all (their titles)
//   UiAsync(...), ChooseFile(title, path),   a menu action that opens a modal window; a file dialog's
//   Answer(title, "Yes")                     choice; a message box's answer
//   SelectTab("Logs")                        a device tab chosen as the user does
//   DebugLevel(level)                        the debug level of Config.db row 4 (read at the start);
//                                            the next Plug connects with it
//   Bank('M')                                the stand-in device's memory (live)
//   Sim<T>("_SelectedIdx")                   a private field of the stand-in device (live)
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Xunit.Abstractions;

[assembly: TestCollectionOrderer("PRG007_V3.Tests.ProgramCollectionLast", "PRG007_V3.Tests")]

namespace PRG007_V3.Tests
{
    [CollectionDefinition(ProgramHarness.Collection)]
    public class ProgramCollection { }

    /// <summary>
    /// Runs the harness collection last: the other tests replace the program's statics.
    /// </summary>
    public class ProgramCollectionLast : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections)
        {
            return collections.OrderBy(c => c.DisplayName.EndsWith(ProgramHarness.Collection) ? 1 : 0).ThenBy(c => c.DisplayName);
        }
    }

    internal static class ProgramHarness
    {
        public const string Collection = "Program started as Main starts it";
        private const BindingFlags Static = BindingFlags.NonPublic | BindingFlags.Static;
        private const BindingFlags Inst = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        private static readonly object _Lock = new object();
        private static DateTime _StartedAt;

        public static string Root { get; private set; }

        public static GuiManager Gui { get { return (GuiManager)CmStatic("_GUI"); } }

        public static ContentManager.ContentManager_State State { get { return CmState().MainState; } }

        public static ContentManager.ContentManager_SubState SubState { get { return CmState().MainSubState; } }

        #region Start and plug
        /// <summary>
        /// Sets the stand-in's settings (null: unset) and plugs the interface in again; the first
        /// call starts the program with them.
        /// </summary>
        public static void Plug(string iface, string device = null, string baud = null, string aux = null, string log = null)
        {
            lock (_Lock)
            {
                if (Root != null)
                {
                    // What an earlier test left open goes; the interface is unplugged and left so
                    // until the main loop has seen it.
                    CloseDialogs();
                    Environment.SetEnvironmentVariable("PRG007_SIM_INTERFACE", "0");
                    HIDInterface.HIDusb.Replug();
                    Thread.Sleep(700);
                    FlushUi();
                }
                Environment.SetEnvironmentVariable("PRG007_SIM_INTERFACE", iface);
                Environment.SetEnvironmentVariable("PRG007_SIM_DEVICE", device);
                Environment.SetEnvironmentVariable("PRG007_SIM_BAUD", baud);
                Environment.SetEnvironmentVariable("PRG007_SIM_AUX", aux);
                Environment.SetEnvironmentVariable("PRG007_SIM_LOG", log);
                if (Root == null) Start();
                else HIDInterface.HIDusb.Replug();
            }
        }

        private static void Start()
        {
            Root = Path.Combine(Path.GetTempPath(), "prg007_program_" + Guid.NewGuid().ToString("N"));
            SetStatic(typeof(SystemCfg), "_PrivateExternFilePath", Path.Combine(Root, "local"));
            SetStatic(typeof(SystemCfg), "_DesktopPath", Path.Combine(Root, "desktop"));
            SetStatic(typeof(SystemCfg), "_ApplicationRootPath", Path.Combine(Root, "app"));
            SetStatic(typeof(SystemCfg), "_TempFolder", Path.Combine(Root, "temp") + Path.DirectorySeparatorChar);
            Directory.CreateDirectory(SystemCfg.UserLocalFilePath);
            Directory.CreateDirectory(SystemCfg.DesktopPath);
            Directory.CreateDirectory(SystemCfg.UserTempFilePath);
            Directory.CreateDirectory(SystemCfg.ApplicationRootPath + "\\DataBase");
            foreach (string db in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DataBase"), "*.db"))
                File.Copy(db, SystemCfg.ApplicationRootPath + "\\DataBase\\" + Path.GetFileName(db));
            SetStatic(typeof(ContentManager), "_ConfigPath", SystemCfg.UserLocalFilePath + '\\');
            SetStatic(typeof(ContentManager), "_UpdatedDataPath", SystemCfg.UserLocalFilePath + '\\');

            // What Main sets before the Init_ chain; the session data as the process starts.
            GuiManager.UpdatePatchData patch = new GuiManager.UpdatePatchData();
            patch.ChangeLog = new StringBuilder();
            patch.ProtocolsVersion = String.Empty;
            SetStatic(typeof(ContentManager), "_UpdatePatchDataInfo", patch);
            SetStatic(typeof(ContentManager), "_CmData", Activator.CreateInstance(CmDataType));
            SetStatic(typeof(ContentManager), "_GUI", null);
            Application.EnableVisualStyles();

            CmInvoke("Init_USB");
            CmInvoke("Init_SQLlite");
            CmInvoke("Init_ContentManager");
            // The test process must be able to end.
            ((Thread)CmStatic("_thrd_CM_MainLoop")).IsBackground = true;

            // Main's Init_GUI(ExternFilePath = null without arguments, ApplicationPath = "").
            Thread ui = new Thread(() => CmInvoke("Init_GUI", null, "")) { IsBackground = true, Name = "Program UI" };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            WaitFor(() => Gui != null && Gui.IsHandleCreated && Gui.Visible, "the window to open");
            FlushUi();
            _StartedAt = DateTime.Now;
        }
        #endregion Start and plug

        #region Waiting
        public static void WaitFor(Func<bool> condition, string what, int seconds = 30)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                    throw new TimeoutException("Waited " + seconds + " s for " + what + " (state " + State + "/" + SubState + ")");
                Thread.Sleep(20);
            }
        }

        public static void WaitState(ContentManager.ContentManager_State state, ContentManager.ContentManager_SubState? sub = null, int seconds = 30)
        {
            WaitFor(() => State == state && (sub == null || SubState == sub), state + "/" + sub, seconds);
            FlushUi();
        }

        public static void WaitDrawn(int seconds = 60)
        {
            WaitFor(() => State == ContentManager.ContentManager_State.CM_STATE_DEVICE_CONNECTED &&
                          SubState == ContentManager.ContentManager_SubState.CM_SUBS_IDLE && Field<bool>("_TablesDrawn"),
                    "the device tabs to be drawn", seconds);
            FlushUi();
        }

        /// <summary>
        /// The GUI's queued events have run (a marker queued behind them), then the main loop is
        /// back in CONNECTED/IDLE and the UI thread has shown what it was given.
        /// </summary>
        public static void WaitIdle(int seconds = 60)
        {
            ManualResetEventSlim done = new ManualResetEventSlim();
            Field<BlockingCollection<Action>>("_EventQueue").Add(() => done.Set());
            if (!done.Wait(TimeSpan.FromSeconds(seconds)))
                throw new TimeoutException("the GUI events did not end");
            WaitFor(() => Field<int>("_BlockingCount") == 0 && State == ContentManager.ContentManager_State.CM_STATE_DEVICE_CONNECTED &&
                          SubState == ContentManager.ContentManager_SubState.CM_SUBS_IDLE, "the main loop to be idle", seconds);
            FlushUi();
        }

        /// <summary>
        /// Everything queued to the UI thread before this call has run.
        /// </summary>
        public static void FlushUi()
        {
            Ui(() => { });
        }
        #endregion Waiting

        #region The form
        public static void Ui(Action action)
        {
            Ui<object>(() => { action(); return null; });
        }

        public static T Ui<T>(Func<T> func)
        {
            T result = default(T);
            Exception error = null;
            IAsyncResult r = Gui.BeginInvoke((Action)(() => { try { result = func(); } catch (Exception ex) { error = ex; } }));
            if (!r.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(30)))
                throw new TimeoutException("the UI thread did not answer");
            if (error != null)
                throw new Exception("on the UI thread", error);
            return result;
        }

        public static T Field<T>(string name)
        {
            return (T)typeof(GuiManager).GetField(name, Inst).GetValue(Gui);
        }

        /// <summary>
        /// A private method of the form, on the UI thread.
        /// </summary>
        public static object Call(string method, params object[] args)
        {
            MethodInfo mi = typeof(GuiManager).GetMethods(Inst).Single(m => m.Name == method && m.GetParameters().Length == args.Length);
            return Ui(() =>
            {
                try { return mi.Invoke(Gui, args); }
                catch (TargetInvocationException ex) { throw ex.InnerException; }
            });
        }

        /// <summary>
        /// Clicks a button of the form (a field name), which must be enabled, as the user does.
        /// </summary>
        public static void Click(string button)
        {
            Ui(() =>
            {
                Button b = Field<Button>(button);
                Assert.True(b.Enabled && b.Visible, button + " is not enabled");
                b.PerformClick();
            });
        }

        /// <summary>
        /// Edits a row as the user does: a text typed and left, a combo entry (text or raw value)
        /// chosen, or a check box set ("True"/"False"); then waits for the edit's handling.
        /// </summary>
        public static void Edit(int id, string text)
        {
            Ui(() =>
            {
                object pv, row;
                FindRow(id, out pv, out row);
                Control input = (Control)Get(row, "Input");
                if (input is CheckBox)
                {
                    ((CheckBox)input).Checked = bool.Parse(text);
                    return;
                }
                if (input is ComboBox)
                {
                    ComboBox cb = (ComboBox)input;
                    object item = cb.Items.Cast<object>().FirstOrDefault(i => i.ToString() == text || Get(i, "Value").ToString() == text);
                    Assert.True(item != null, "row " + id + " has no entry " + text);
                    cb.SelectedItem = item;
                    CallOn(Gui, "RowEdited", pv, row);
                    return;
                }
                input.Text = text;
                CallOn(Gui, "CommitText", pv, row);
            });
            WaitIdle();
        }

        public static string RowText(int id)
        {
            return Ui(() =>
            {
                Control input = RowInput(id);
                return input is CheckBox ? ((CheckBox)input).Checked.ToString() : input.Text;
            });
        }

        public static GuiManager.DeviceParameterInfo RowInfo(int id)
        {
            return Ui(() =>
            {
                object pv, row;
                FindRow(id, out pv, out row);
                return (GuiManager.DeviceParameterInfo)Get(row, "Info");
            });
        }

        /// <summary>
        /// The ids of the rows on the device tabs, in their order.
        /// </summary>
        public static List<int> RowIds()
        {
            return Ui(() => Field<IList>("_Pages").Cast<object>().SelectMany(pv => ((IList)Get(pv, "Rows")).Cast<object>())
                .Select(row => ((GuiManager.DeviceParameterInfo)Get(row, "Info")).Id).ToList());
        }

        /// <summary>
        /// The control of a row (touch it on the UI thread only).
        /// </summary>
        public static Control RowInput(int id)
        {
            object pv, row;
            FindRow(id, out pv, out row);
            return (Control)Get(row, "Input");
        }

        /// <summary>
        /// Closes the forms open besides the main window (message boxes, prompts) and returns their
        /// titles.
        /// </summary>
        public static List<string> CloseDialogs()
        {
            return Ui(() =>
            {
                List<Form> open = Application.OpenForms.Cast<Form>().Where(f => f != Gui && f.Visible).ToList();
                foreach (Form f in open) f.Close();
                return open.Select(f => f.Text).ToList();
            });
        }

        /// <summary>
        /// Waits for a form with that title besides the main window (touch it on the UI thread only).
        /// </summary>
        public static Form Dialog(string title)
        {
            Form found = null;
            WaitFor(() => (found = Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != Gui && f.Visible && f.Text == title))) != null,
                    "the window " + title);
            return found;
        }

        /// <summary>
        /// Queues an action to the UI thread without waiting for it (one that opens a modal window).
        /// </summary>
        public static void UiAsync(Action action)
        {
            Gui.BeginInvoke(action);
        }

        /// <summary>
        /// In the open file dialog with that title, types the path and clicks Open, as the user does.
        /// </summary>
        public static void ChooseFile(string title, string path)
        {
            Form dialog = Dialog(title);
            Ui(() =>
            {
                AllControls(dialog).OfType<ComboBox>().Single(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
                AllControls(dialog).OfType<Button>().Single(b => b.Text.Replace("&", "") == "Open").PerformClick();
            });
        }

        /// <summary>
        /// Clicks the button with that text ("Yes", "OK"...) in the open window with that title.
        /// </summary>
        public static void Answer(string title, string button)
        {
            Form dialog = Dialog(title);
            Ui(() => AllControls(dialog).OfType<Button>().First(b => b.Text.Replace("&", "") == button).PerformClick());
        }

        /// <summary>
        /// Chooses the device tab with that text, as the user does.
        /// </summary>
        public static void SelectTab(string name)
        {
            Ui(() =>
            {
                TabControl tabs = Field<TabControl>("_TabPages");
                tabs.SelectedTab = tabs.TabPages.Cast<TabPage>().Single(t => t.Text == name);
            });
            FlushUi();
        }

        private static IEnumerable<Control> AllControls(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                yield return c;
                foreach (Control inner in AllControls(c)) yield return inner;
            }
        }

        private static void FindRow(int id, out object pageView, out object rowView)
        {
            foreach (object pv in Field<IList>("_Pages"))
            {
                foreach (object row in (IList)Get(pv, "Rows"))
                {
                    if (((GuiManager.DeviceParameterInfo)Get(row, "Info")).Id != id) continue;
                    pageView = pv;
                    rowView = row;
                    return;
                }
            }
            throw new Exception("no row " + id + " on the device tabs");
        }
        #endregion The form

        #region The stand-in
        /// <summary>
        /// The device's memory bank ('M' EEPROM/parameters, 'B' BLE, 'T' BT), live.
        /// </summary>
        public static byte[] Bank(char bank)
        {
            return HIDInterface.HIDusb.DeviceBank(bank);
        }

        /// <summary>
        /// A private field of the stand-in device (SimDevice), e.g. "_SelectedIdx", live.
        /// </summary>
        public static T Sim<T>(string field)
        {
            object itf = typeof(HIDInterface.HIDusb).GetField("_Interface", Inst).GetValue(typeof(HIDInterface.HIDusb).GetField("_Live", Static).GetValue(null));
            object device = itf.GetType().GetProperty("Device").GetValue(itf);
            return (T)device.GetType().GetField(field, Inst).GetValue(device);
        }
        #endregion The stand-in

        #region Debug level
        /// <summary>
        /// Gives the GUI and the content manager the debug level they read once at the start (from
        /// Config.db row 4), as a start with that row would; the next Plug connects with it.
        /// </summary>
        public static void DebugLevel(GuiManager.DebugLevel level)
        {
            // The main loop copies the GUI's level once, within about 1.5 s of the window opening.
            int wait = 2500 - (int)(DateTime.Now - _StartedAt).TotalMilliseconds;
            if (wait > 0) Thread.Sleep(wait);
            typeof(GuiManager).GetField("_DebugLvl", Inst).SetValue(Gui, level);
            // _CmData is a struct the main loop keeps changing: only its one field is written.
            FieldInfo cmData = typeof(ContentManager).GetField("_CmData", Static);
            FieldInfo field = CmDataType.GetField("DebugLevel");
            System.Reflection.Emit.DynamicMethod set = new System.Reflection.Emit.DynamicMethod("SetDebugLevel", null, new[] { typeof(GuiManager.DebugLevel) }, typeof(ContentManager), true);
            System.Reflection.Emit.ILGenerator il = set.GetILGenerator();
            il.Emit(System.Reflection.Emit.OpCodes.Ldsflda, cmData);
            il.Emit(System.Reflection.Emit.OpCodes.Ldarg_0);
            il.Emit(System.Reflection.Emit.OpCodes.Stfld, field);
            il.Emit(System.Reflection.Emit.OpCodes.Ret);
            set.Invoke(null, new object[] { level });
        }
        #endregion Debug level

        #region Reflection
        private static readonly Type CmDataType = typeof(ContentManager).GetNestedType("contentManagerData", BindingFlags.NonPublic);

        private static ContentManager.CmStateInfo CmState()
        {
            return (ContentManager.CmStateInfo)CmDataType.GetField("State").GetValue(CmStatic("_CmData"));
        }

        public static object CmStatic(string name)
        {
            return typeof(ContentManager).GetField(name, Static).GetValue(null);
        }

        private static void SetStatic(Type type, string name, object value)
        {
            type.GetField(name, Static).SetValue(null, value);
        }

        private static object CmInvoke(string method, params object[] args)
        {
            try { return typeof(ContentManager).GetMethod(method, Static).Invoke(null, args); }
            catch (TargetInvocationException ex) { throw new Exception(method + " failed", ex.InnerException); }
        }

        private static object Get(object target, string field)
        {
            return target.GetType().GetField(field, Inst).GetValue(target);
        }

        private static object CallOn(object target, string method, params object[] args)
        {
            try { return target.GetType().GetMethod(method, Inst).Invoke(target, args); }
            catch (TargetInvocationException ex) { throw new Exception(method + " failed", ex.InnerException); }
        }
        #endregion Reflection
    }
}
