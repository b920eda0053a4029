// The start, interface, connect and parameter jobs, run through the whole
// program (ProgramHarness) with the stand-in interface and device.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using static PRG007_V3.Tests.ProgramHarness;
using CmState = PRG007_V3.ContentManager.ContentManager_State;

namespace PRG007_V3.Tests
{
    /// <summary>
    /// Runs the start-up, interface check, connect and parameter jobs end to end through
    /// ProgramHarness. It checks the device list, the interface and product labels, the password
    /// prompt and the memory banks after Load and Save. Each test calls Plug first and waits for
    /// the drawn tabs or a content-manager state before it touches rows by id. Rows are changed
    /// with Edit, written with Save and read back from Bank, so a test sees both what the GUI shows
    /// and what reached the device.
    /// </summary>
    [Collection(ProgramHarness.Collection)]
    public class ConnectAndParametersJobTests
    {
        [Fact]
        public void Start_ShowsTheEnabledDevicesAndTheInterfaceState()
        {
            // With Plug("0") no interface is shown, so the config file and device list come up but
            // Connect only reports the missing interface.
            Plug("0");
            Assert.True(File.Exists(SystemCfg.UserLocalFilePath + "\\Config.db"));
            // The list fills later; more than one item means devices beyond the Auto entry were
            // loaded.
            WaitFor(() => Ui(() => Field<ComboBox>("_DeviceList").Items.Count) > 1, "the device list");
            List<string> devices = Ui(() => Field<ComboBox>("_DeviceList").Items.Cast<object>().Select(i => i.ToString()).ToList());
            Assert.Equal("Auto", devices[0]);
            Assert.Contains("M8299", devices);
            Assert.DoesNotContain("Unused", devices);           // Enabled = 0 in Devices.db
            WaitFor(() => Text("_InterfaceLabel") == "Interface not connected", "no interface shown");
            Click("_ConnectButton");
            Assert.StartsWith("Interface not connected", Text("_StatusLabel"));

            // Plugging "1" afterwards must start the device connection and show interface id 01
            // with version 02.00.
            Plug("1");
            WaitState(CmState.CM_STATE_DEVICE_CONNECTING);
            WaitFor(() => Text("_InterfaceLabel") == "Interface Id 01  Ver. 02.00", "the interface id");
            Assert.Equal(System.Drawing.Color.LightGreen, Ui(() => Field<Label>("_InterfaceLabel").BackColor));    // not failed
        }

        [Fact]
        public void Interface_OldFirmware_IsReported()
        {
            // Version 1.5 is below the major version 2 that CM_Interf_CONNECTING accepts in the
            // InterfaceId theory, so a dialog titled Interface appears and the program stays idle.
            Plug("1.5", "99,1,0");
            Dialog("Interface");
            Assert.Equal(new[] { "Interface" }, CloseDialogs());
            Assert.Equal("Interface Id 01  Ver. 01.05: old firmware", Text("_InterfaceLabel"));
            Assert.Equal(CmState.CM_STATE_IDLE, State);
        }

        [Fact]
        public void AutomaticConnect_SaveWritesTheDevice_LoadShowsItsMemory()
        {
            Plug("1", "99,1,0");
            WaitDrawn();
            Assert.StartsWith("M8299", Text("_ProductLabel"));
            // The address of parameter 1 is read first, so the bank byte can be checked directly
            // after Save.
            int address = RowInfo(1).Address;

            Edit(1, "3");
            Click("_BtnSave");
            WaitIdle();
            Assert.Equal(3, Bank('M')[address]);
            Assert.False(Ui(() => Field<Button>("_BtnSave").Enabled));      // nothing left to write

            // The bank is changed without the program, so pressing Load and seeing 7 shows that
            // the row comes from device memory.
            Bank('M')[address] = 7;
            Click("_BtnLoad");
            WaitIdle();
            Assert.Equal("7", RowText(1));
        }

        [Fact]
        public void AutomaticConnect_ActiveParkOfMajorVersionTwo_IsTheActivePark14()
        {
            Plug("1", "14,2,40", "1200");
            WaitDrawn();
            // A device reported with major version two must be labelled ActivePark 14.
            Assert.StartsWith("ActivePark 14", Text("_ProductLabel"));
        }

        [Fact]
        public void Save_LevelAfterAnotherParameter_OnlyItsHiddenRowsAreSent()
        {
            Plug("1", "99,1,0");
            WaitDrawn();
            // The current level is kept so that finally can restore it.
            GuiManager.DebugLevel level = Field<GuiManager.DebugLevel>("_DebugLvl");
            SetGuiDebugLevel(GuiManager.DebugLevel.DEBUG_LVL_1);         // the log shows texts
            try
            {
                Edit(1, "3");
                Edit(12, "5");                                          // the level: two hidden rows
                Click("_BtnSave");
                WaitIdle();
                string log = Ui(() => Field<RichTextBox>("_LogBox").Text);
                // Only parameter 1's update is logged by id; parameter 12 goes out through its
                // hidden rows, yet its row still shows 5.
                Assert.Contains("TX -> Update Parameter id: 1 ", log);
                Assert.DoesNotContain("TX -> Update Parameter id: 12 ", log);
                Assert.Equal(3, Bank('M')[RowInfo(1).Address]);
                Assert.Equal("5", RowText(12));
            }
            finally
            {
                SetGuiDebugLevel(level);
            }
        }

        [Fact]
        public void Edit_CyclicTimeOut_RecomputesTheMaxTimeOut()
        {
            Plug("1", "99,1,0");
            WaitDrawn();
            Bank('M')[RowInfo(271).Address] = 90;               // the device keeps twice the percentage
            Click("_BtnLoad");
            WaitIdle();

            // Edit alone recomputes row 270 before any Save: with 90 stored the percentage is 45,
            // so 5 gives 5 x 45 = 225.
            Edit(269, "5");
            Assert.Equal("225", RowText(270));                 // 5 x 45
        }

        [Fact]
        public void Edit_OverrideLength_ResizesTheOverrideCodeBeforeSave()
        {
            Plug("1", "17,1,30");
            WaitDrawn();
            Assert.Equal("False", RowText(19));
            Assert.Equal(5, RowText(5).Length);
            // The stored byte is kept to show that the edit changes only the GUI.
            byte stored = Bank('M')[RowInfo(19).Address];

            Edit(19, "True");
            // Switching override length on shortens the override code in row 5 from 5 characters
            // to 3.
            Assert.Equal(3, RowText(5).Length);
            Assert.Equal(stored, Bank('M')[RowInfo(19).Address]);     // nothing written before Save
        }

        [Fact]
        public void ManualConnect_WrongDevice_FallsBackToAutomatic()
        {
            Plug("1", "99,1,0");
            WaitDrawn();
            // Unchecking automatic connect returns the program to idle before a device is picked
            // by hand.
            Ui(() => Field<CheckBox>("_AutoConnectBox").Checked = false);
            WaitState(CmState.CM_STATE_IDLE);
            // HPA 3 is not the plugged device, so the manual connect fails.
            Ui(() => Field<ComboBox>("_DeviceList").SelectedItem = Field<ComboBox>("_DeviceList").Items.Cast<object>().First(i => i.ToString() == "HPA 3"));
            Click("_ConnectButton");

            // Up to 60 s is allowed for the three failed attempts; after them the box is checked
            // again and the plugged M8299 is found.
            WaitFor(() => Ui(() => Field<CheckBox>("_AutoConnectBox").Checked), "three failures and the switch to automatic", 60);
            WaitDrawn();
            Assert.StartsWith("M8299", Text("_ProductLabel"));
        }

        [Fact]
        public void Password_EditingStaysLockedUntilTheDevicePassword()
        {
            Plug("1", "42,1,0");
            // The password prompt opens during connection and stays open while the tabs draw.
            Form prompt = Dialog("Enter Password");
            WaitDrawn();
            GuiManager.DeviceParameterInfo pwd = RowInfo(48);
            // The password is the decimal text of each byte at parameter 48's address and size in
            // bank B, joined with no separator.
            string password = string.Concat(Bank('B').Skip(pwd.Address).Take(pwd.Size));     // kept in the BLE bank

            // A wrong password leaves row 46 read-only and the same prompt takes the next try.
            EnterPassword(prompt, "0");
            Assert.True(Ui(() => ((TextBox)RowInput(46)).ReadOnly));
            EnterPassword(prompt, password);
            Assert.False(Ui(() => prompt.Visible));
            Assert.False(Ui(() => ((TextBox)RowInput(46)).ReadOnly));
        }

        [Fact]
        public void Password_WithTwoDigitCodeBytes_CanBeTypedInFull()
        {
            Plug("1", "42,1,0");
            Dialog("Enter Password");
            WaitDrawn();
            // The first prompt is closed unanswered, so the code can be planted and a fresh
            // connection started.
            Assert.Equal(new[] { "Enter Password" }, CloseDialogs());
            WaitIdle();
            GuiManager.DeviceParameterInfo pwd = RowInfo(48);
            byte[] code = { 47, 19, 0, 5 };                             // typed as 471905
            // The code bytes go into bank B at parameter 48's address; joined as decimals, 47, 19,
            // 0 and 5 give the six digits 471905.
            Array.Copy(code, 0, Bank('B'), pwd.Address, code.Length);

            Click("_ConnectButton");
            Form prompt = Dialog("Enter Password");
            WaitDrawn();
            // The code is typed key by key instead of setting Text, so a length limit in the box
            // would cut the code short and fail the test.
            Ui(() =>
            {
                Control panel = prompt.Controls[0];
                TypeKeys(panel.Controls.OfType<TextBox>().Single(), "471905");
                panel.Controls.OfType<Button>().Single().PerformClick();
            });
            WaitIdle();
            Assert.False(Ui(() => prompt.Visible));
            Assert.False(Ui(() => ((TextBox)RowInput(46)).ReadOnly));
        }

        [Fact]
        public void ParametersFile_SavedAndLoadedBack()
        {
            Plug("1", "99,1,0");
            WaitDrawn();
            string file = Path.Combine(Root, "parameters.db");
            Assert.True(Ui(() => Field<ToolStripMenuItem>("_MiSaveFile").Enabled));
            // Saving the file needs the menu item enabled; the row value at that point is the one
            // expected back.
            Call("SaveParametersFile", file);
            string saved = RowText(1);

            Bank('M')[RowInfo(1).Address] = 9;
            Click("_BtnLoad");
            WaitIdle();
            Assert.Equal("9", RowText(1));

            // Loading the file puts the saved value back into the row, and Save must then write it
            // to the device too.
            Call("LoadParametersFile", file);
            WaitIdle();
            Assert.Equal(saved, RowText(1));
            Click("_BtnSave");
            WaitIdle();
            Assert.Equal(saved, Bank('M')[RowInfo(1).Address].ToString());
        }

        private static string Text(string label)
        {
            return Ui(() => Field<Label>(label).Text);
        }

        /// <summary>
        /// Each character as a key the user types (a WM_CHAR to the box), so the box's own limits apply.
        /// </summary>
        private static void TypeKeys(TextBox box, string text)
        {
            // WndProc is protected, so it is reached by reflection. 0x0102 is WM_CHAR with the
            // character as wParam; reading box.Handle creates the window handle if none exists.
            MethodInfo wndProc = typeof(TextBox).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance);
            foreach (char c in text)
                wndProc.Invoke(box, new object[] { Message.Create(box.Handle, 0x0102, (IntPtr)c, IntPtr.Zero) });
        }

        private static void SetGuiDebugLevel(GuiManager.DebugLevel level)
        {
            typeof(GuiManager).GetField("_DebugLvl", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(ProgramHarness.Gui, level);
        }

        private static void EnterPassword(Form prompt, string text)
        {
            Ui(() =>
            {
                // The prompt's first control is a panel with exactly one text box and one button;
                // Single throws if that layout differs.
                Control panel = prompt.Controls[0];
                panel.Controls.OfType<TextBox>().Single().Text = text;
                panel.Controls.OfType<Button>().Single().PerformClick();
            });
            // Waiting for idle lets the password check finish before the caller asserts.
            WaitIdle();
        }
    }
}
