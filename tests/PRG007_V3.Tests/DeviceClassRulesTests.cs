// Rules of the device classes (src/Devices, src/Device) the connect, read and write jobs rest on:
// DeviceBase.AssembleDBData and the page building from the shipped Devices.db (read with
// SqlLiteManager.Query_GetDeviceParameters, as CM_DeviceFactory reads it), each class family's
// WriteParameters encoding, what ReadParameters shows, and DeviceBase.UpdateHiddenValues. Each device
// is built as the factory builds it; a "read" gives every row on its pages a value, as the content
// manager does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using PRG007_V3.Devices;
using Xunit;
using static PRG007_V3.GuiManager;

namespace PRG007_V3.Tests
{
    public class DeviceClassRulesTests : IDisposable
    {
        private const BindingFlags Members = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        private static readonly string BaseDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\');
        private static readonly FieldInfo RootField = typeof(SystemCfg).GetField("_ApplicationRootPath", BindingFlags.NonPublic | BindingFlags.Static);
        private readonly object _SavedRoot;

        public DeviceClassRulesTests()
        {
            // The log-decoding classes open <root>\DataBase\LOG_Labels.db in their constructor.
            _SavedRoot = RootField.GetValue(null);
            RootField.SetValue(null, BaseDir);
        }

        public void Dispose()
        {
            RootField.SetValue(null, _SavedRoot);
        }

        #region Devices as the factory builds them
        /// <summary>
        /// Device_GetID bytes [?, id, version, sub-version] and aux module id per factory branch.
        /// </summary>
        public static readonly object[][] Classes =
        {
            new object[] { "HPA_Evo", 17, 1, 30, 0 }, new object[] { "HPA_Evo_NoUS", 17, 2, 30, 0 },
            new object[] { "BLE42", 42, 46, 3, 0 }, new object[] { "BLE42 password", 42, 1, 0, 0 },
            new object[] { "M8299", 99, 1, 0, 0 }, new object[] { "EasyCan_CAN", 50, 1, 0, 20 },
            new object[] { "EasyCan_PLIP", 50, 1, 0, 31 }, new object[] { "EasyCan_SLI", 50, 1, 0, 47 },
            new object[] { "HPA3", 3, 1, 0, 0 }, new object[] { "M327", 25, 2, 28, 0 }, new object[] { "M325", 25, 2, 10, 0 },
            new object[] { "ActivePark14", 14, 2, 30, 0 }, new object[] { "ActiveParkPlus", 14, 3, 0, 0 },
            new object[] { "Test_Cap461", 61, 1, 0, 0 }, new object[] { "EasyCan_EVO_PSA", 108, 1, 0, 0 },
            new object[] { "EasyCan_EVO_CAN", 109, 2, 1, 0 }, new object[] { "DEFCOM", 110, 1, 0, 0 },
        };

        public static IEnumerable<object[]> ClassNames
        {
            get { return Classes.Select(c => new[] { c[0] }); }
        }

        private sealed class Dev
        {
            public string Name;
            public InterfaceDevice Device;
            public Dictionary<int, SqlLiteManager.DeviceRowMetaData> Meta;
            public List<DevicePage> Pages;

            public DeviceParameterInfo Row(int id)
            {
                foreach (DevicePage p in Pages)
                    if (p.ParPage.Parameters != null && p.ParPage.Parameters.Exists(r => r.Id == id))
                        return p.ParPage.Parameters.Find(r => r.Id == id);
                throw new Exception(Name + ": no row " + id + " on its pages");
            }

            public Dictionary<int, DeviceParameterInfo> Managed
            {
                get { return (Dictionary<int, DeviceParameterInfo>)typeof(DeviceBase).GetField("parametersToManage", Members).GetValue(Device); }
            }

            /// <summary>
            /// Every row on a parameter page gets RealSize bytes, as a read gives them (a mark of
            /// its id, then counting up), or the given bytes; then the class's ReadParameters runs.
            /// </summary>
            public Dev Read(params KeyValuePair<int, byte[]>[] values)
            {
                foreach (DevicePage p in Pages)
                {
                    if (p.ParPage.Parameters == null) continue;
                    for (int i = 0; i < p.ParPage.Parameters.Count; i++)
                    {
                        DeviceParameterInfo r = p.ParPage.Parameters[i];
                        KeyValuePair<int, byte[]> given = values.FirstOrDefault(v => v.Key == r.Id);
                        r.Value = given.Value ?? Enumerable.Range(0, r.RealSize).Select(k => (byte)(r.Id + k)).ToArray();
                        // The CAN protocols row holds the slot list the content manager reads (none here).
                        if (r.SpecialParameter == SpecialType.ROW_SPECIAL_CAN_PROTOCOLS) r.Values = new Dictionary<int, object>();
                        p.ParPage.Parameters[i] = r;
                    }
                }
                // The content manager's CAN data as Init_ContentManager makes it.
                SpecialCanManager can = new SpecialCanManager();
                can.ResidentSlotInfoList = new Dictionary<int, object>();
                can.NonResidentSlotInfoList = new Dictionary<int, object>();
                can.TempSlotInfoList = new Dictionary<int, object>();
                Pages = Device.ReadParameters(Pages, can);
                return this;
            }

            /// <summary>
            /// The edited row as the GUI sends it (Descriptor): value in GUI form, hidden rows from
            /// the row's HiddenParametersList with the values shown.
            /// </summary>
            public ParameterRowDescriptor Edit(int id, params byte[] guiValue)
            {
                DeviceParameterInfo r = Row(id);
                ParameterRowDescriptor d = new ParameterRowDescriptor();
                d.Init();
                d.Id = id;
                d.TableIdx = r.Page;
                d.Address = r.Address;
                d.Size = r.Size;
                d.BitMask = r.BitMask;
                d.Type = r.Type;
                d.Value = guiValue;
                foreach (int h in r.HiddenParametersList ?? new List<int>())
                {
                    DeviceParameterInfo hr = Row(h);
                    d.HiddenParameters.Add(new HiddenRowParameter { Id = h, BitMask = hr.BitMask, Address = hr.Address, Size = hr.Size, Value = (byte[])hr.Value.Clone() });
                }
                return d;
            }

            /// <summary>
            /// WriteParameters as _CM_GUI_ClickOnSaveParameters calls it.
            /// </summary>
            public WriteOpType Write(ParameterRowDescriptor edited, out WriteData data, out List<ParameterRowDescriptor> queued)
            {
                data = new WriteData();
                data.ModifiedparameterData = edited;
                Pages[edited.TableIdx].ParPage.GetParameterInfo(edited.Id, ref data.ModifiedParameterInfo);
                queued = new List<ParameterRowDescriptor>();
                return Device.WriteParameters(ref data, ref queued);
            }

            /// <summary>
            /// UpdateRealTimeParameters as _CM_GUI_ParameterModified calls it for an edited row;
            /// the rows the GUI is to redraw.
            /// </summary>
            public List<DeviceParameterInfo> RealTime(ParameterRowDescriptor edited)
            {
                List<DeviceParameterInfo> redraw = new List<DeviceParameterInfo>();
                Device.UpdateRealTimeParameters(edited, Pages, ref redraw);
                return redraw;
            }
        }

        private static Dev Make(string name)
        {
            object[] c = Classes.Single(x => (string)x[0] == name);
            byte[] raw = { 0, Convert.ToByte(c[1]), Convert.ToByte(c[2]), Convert.ToByte(c[3]) };
            int aux = (int)c[4];
            SqlLiteManager sql = new SqlLiteManager(true);
            sql.Connect(BaseDir + "\\DataBase\\Devices.db", false);
            Dictionary<int, SqlLiteManager.DeviceRowMetaData> meta = sql.Query_GetDeviceParameters(raw[1]);
            const int perPanel = 19;
            InterfaceDevice dev;
            // The branches of CM_DeviceFactory.
            switch (raw[1])
            {
                case 17: dev = raw[2] == 1 ? (InterfaceDevice)new Device.HPA_Evo(meta, perPanel, raw) : new Device.HPA_Evo_NoUS(meta, perPanel, raw); break;
                case 42: dev = raw[2] == 46 ? new BLE42(meta, perPanel, false, true) : new BLE42(meta, perPanel, true, false); break;
                case 99: dev = new M8299(meta, perPanel); break;
                case 50: dev = aux == 31 ? new EasyCan_PLIP(meta, perPanel) : aux == 47 ? (InterfaceDevice)new EasyCan_SLI(meta, perPanel) : new EasyCan_CAN(meta, perPanel); break;
                case 3: dev = new HPA3(meta, perPanel); break;
                case 25: dev = raw[2] == 2 && raw[3] >= 28 ? (InterfaceDevice)new M327(meta, perPanel) : new M325(meta, perPanel); break;
                case 14: dev = raw[2] <= 2 && raw[3] <= 30 ? (InterfaceDevice)new ActivePark14(meta, perPanel) : new ActiveParkPlus(meta, perPanel); break;
                case 61: dev = new Test_Cap461(meta, perPanel); break;
                case 108: dev = new Device.EasyCan_EVO_PSA(meta, perPanel, raw); break;
                case 109: dev = new Device.EasyCan_EVO_CAN(meta, perPanel, raw); break;
                default: dev = new DEFCOM(meta, perPanel, raw); break;
            }
            List<DevicePage> pages = (List<DevicePage>)dev.GetType().GetMethod("GetPages").Invoke(dev, null);
            return new Dev { Name = name, Device = dev, Meta = meta, Pages = pages };
        }

        private static KeyValuePair<int, byte[]> V(int id, params byte[] value)
        {
            return new KeyValuePair<int, byte[]>(id, value);
        }
        #endregion Devices as the factory builds them

        #region AssembleDBData and page building
        [Theory]
        [MemberData(nameof(ClassNames))]
        public void Pages_FromTheShippedDataBase(string name)
        {
            Dev d = Make(name);
            List<SqlLiteManager.DeviceRowMetaData> rows = d.Meta.OrderBy(kv => kv.Key).Select(kv => kv.Value).ToList();
            Dictionary<int, DeviceParameterInfo> managed = d.Managed;
            Dictionary<int, int> map = (Dictionary<int, int>)d.Device.GetType().GetField("_AssignParameterToPages", Members).GetValue(d.Device);
            // HPA_Evo_NoUS assembles its rows itself, without hidden rows.
            bool assembled = !(d.Device is Device.HPA_Evo_NoUS);

            // One entry per parameter, with every combo value of its rows (ValLang_Id -> Value).
            Assert.Equal(rows.Select(r => r.Parameter_Id).Distinct().OrderBy(i => i), managed.Keys.OrderBy(i => i));
            foreach (IGrouping<int, SqlLiteManager.DeviceRowMetaData> g in rows.GroupBy(r => r.Parameter_Id))
            {
                DeviceParameterInfo p = managed[g.Key];
                Assert.Equal(g.ToDictionary(r => r.ValLang_id, r => (object)r.Value), p.Values);
                Assert.Equal(g.First().Size, p.RealSize);
                Assert.Equal(g.First().Address, p.Address);
                // A row hidden under another is disabled and listed under its parent, in database order.
                int parent = assembled ? g.First().HiddenUnder_ParId : 0;
                Assert.Equal(parent == 0, p.Enabled);
                if (parent != 0)
                    Assert.Contains(g.Key, managed[parent].HiddenParametersList);
            }
            foreach (DeviceParameterInfo p in managed.Values.Where(p => p.HiddenParametersList != null))
                Assert.Equal(rows.Where(r => r.HiddenUnder_ParId == p.Id).Select(r => r.Parameter_Id).Distinct(), p.HiddenParametersList);

            // Every id the class places is in the database; the pages hold them in map order, with
            // their page index and no value until read; a log page holds none; others keep page -1.
            Assert.Empty(map.Keys.Except(managed.Keys));
            for (int pg = 0; pg < d.Pages.Count && d.Pages[pg].EePage.Type != TabPageType.TAB_PAGE_EEPROM_FLASH; pg++)
            {
                ParametersPage page = d.Pages[pg].ParPage;
                if (page.Type == TabPageType.TAB_PAGE_LOG)
                {
                    Assert.Null(page.Parameters);
                    continue;
                }
                Assert.Equal(map.Where(kv => kv.Value == pg + 1 && managed.ContainsKey(kv.Key)).Select(kv => kv.Key), page.Parameters.Select(r => r.Id));
                Assert.All(page.Parameters, r => { Assert.Equal(pg, r.Page); Assert.Null(r.Value); });
            }
            Assert.All(managed.Values.Where(p => !map.ContainsKey(p.Id)), p => Assert.Equal(-1, p.Page));
        }

        [Fact]
        public void Pages_ShowTheRowsTheClassesEdit()
        {
            // The PLIP trio is edited row by row (EasyCan_PLIP and EasyCan_SLI validate 249/250 live).
            foreach (string name in new[] { "EasyCan_PLIP", "EasyCan_SLI" })
                foreach (int id in name == "EasyCan_PLIP" ? new[] { 248, 249, 250 } : new[] { 249, 250 })
                    Assert.True(Make(name).Row(id).Enabled, name + " " + id);

            // BLE42's polling row carries [switch, 5 RSSI] (copied into 59); its zone pass is 6 hex
            // digits, written as 5 bytes.
            Dev ble = Make("BLE42");
            Assert.Equal(6, ble.Row(257).RealSize);
            Assert.Equal(3, ble.Row(46).Size);

            // A one-shot box the class tests for Value[0] == 1 covers the whole byte, so the GUI
            // sends 1 or 0.
            Assert.Equal(0xFF, Make("EasyCan_PLIP").Row(91).BitMask);
            Assert.Equal(0xFF, Make("EasyCan_CAN").Row(76).BitMask);
            Assert.Equal(0xFF, Make("DEFCOM").Row(307).BitMask);
        }
        #endregion AssembleDBData and page building

        #region WriteParameters encoding
        public static readonly object[][] DigitAndByteOrderCases =
        {
            // class, id, GUI value, bytes sent, size sent
            new object[] { "HPA3", 93, new byte[] { 5 }, new byte[] { 5 }, 1 },                           // text: as typed
            new object[] { "EasyCan_CAN", 73, new byte[] { 4, 2 }, new byte[] { 42 }, 1 },                 // 2 digits -> 1 byte
            new object[] { "EasyCan_PLIP", 74, new byte[] { 1, 5 }, new byte[] { 15 }, 1 },
            new object[] { "ActivePark14", 190, new byte[] { 1, 2, 3 }, new byte[] { 123 }, 1 },          // 3 digits -> 1 byte
            new object[] { "Test_Cap461", 239, new byte[] { 2, 5, 5 }, new byte[] { 255 }, 1 },
            new object[] { "M327", 140, new byte[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 0xA, 0xB, 0xC, 0xD, 0xE, 0xF },
                           new byte[] { 0xEF, 0xCD, 0xAB, 0x89, 0x67, 0x45, 0x23, 0x01 }, 8 },           // hex key, reversed
            new object[] { "HPA3", 140, new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 0, 1, 2, 3, 4, 5, 6 },
                           new byte[] { 0x56, 0x34, 0x12, 0x90, 0x78, 0x56, 0x34, 0x12 }, 8 },
            new object[] { "BLE42", 46, new byte[] { 1, 2, 0xA, 0xB, 3, 4 }, new byte[] { 0x12, 0xAB, 0x34, 0, 0 }, 5 },
        };

        [Theory]
        [MemberData(nameof(DigitAndByteOrderCases))]
        public void Write_DigitsAndByteOrder(string name, int id, byte[] gui, byte[] sent, int size)
        {
            Dev d = Make(name).Read();
            WriteData data;
            List<ParameterRowDescriptor> queued;
            Assert.Equal(WriteOpType.WRITE_TYPE_NONE, d.Write(d.Edit(id, gui), out data, out queued));
            // The content manager writes Size bytes.
            Assert.Equal(size, data.ModifiedparameterData.Size);
            Assert.Equal(sent, data.MsgToSend.Take(size));
            Assert.Empty(queued);
        }

        [Theory]
        [InlineData("DEFCOM", 303)]
        [InlineData("ActiveParkPlus", 235)]
        public void Write_TwoByteNumberReadsBackAsTyped(string name, int id)
        {
            // Stored low byte first; shown (GUI dec text) most significant byte first.
            Dev d = Make(name).Read();
            WriteData data;
            List<ParameterRowDescriptor> queued;
            d.Write(d.Edit(id, 1, 2, 3, 4, 5), out data, out queued);
            d.Read(V(id, data.MsgToSend));
            Assert.Equal(new byte[] { 0x30, 0x39 }, d.Row(id).Value);
            Assert.Equal(5, d.Row(id).Size);
        }

        [Fact]
        public void Write_OneShotBoxes()
        {
            WriteData data;
            List<ParameterRowDescriptor> queued;

            // M327 learning: ticking writes the stored byte back and 0xFF into its hidden register;
            // untouched (unticked) it sends nothing.
            Dev m327 = Make("M327").Read(V(170, 0x5A), V(258, 0x10));
            Assert.Equal(WriteOpType.WRITE_TYPE_NONE, m327.Write(m327.Edit(170, 0x5B), out data, out queued));
            Assert.Equal(new byte[] { 0x5A }, data.MsgToSend);
            Assert.Equal(new[] { 258 }, queued.Select(q => q.Id));
            Assert.Equal(new byte[] { 0xFF }, queued[0].Value);
            Assert.Equal(m327.Row(258).Address, queued[0].Address);
            Assert.Equal(WriteOpType.WRITE_TYPE_SKIP, m327.Write(m327.Edit(170, 0x5A), out data, out queued));

            // HPA3 delete keys: sent only while ticked.
            Dev hpa3 = Make("HPA3").Read();
            Assert.Equal(WriteOpType.WRITE_TYPE_SKIP, hpa3.Write(hpa3.Edit(118, 0x00), out data, out queued));

            // Easy CAN delete key: 0xFF, and its hidden key count cleared; free override: 0 when ticked.
            Dev plip = Make("EasyCan_PLIP").Read();
            Assert.Equal(WriteOpType.WRITE_TYPE_NONE, plip.Write(plip.Edit(91, 1), out data, out queued));
            Assert.Equal(new byte[] { 0xFF }, data.MsgToSend);
            Assert.Equal(new[] { 92 }, queued.Select(q => q.Id));
            Assert.Equal(new byte[] { 0 }, queued[0].Value);
            Assert.Equal(WriteOpType.WRITE_TYPE_NONE, plip.Write(plip.Edit(76, 1), out data, out queued));
            Assert.Equal(new byte[] { 0 }, data.MsgToSend);
            Assert.Equal(WriteOpType.WRITE_TYPE_SKIP, plip.Write(plip.Edit(76, 0), out data, out queued));

            // DEFCOM delete HCS: nothing for the row itself, ten clearing writes.
            Dev defcom = Make("DEFCOM").Read();
            Assert.Equal(WriteOpType.WRITE_TYPE_SKIP, defcom.Write(defcom.Edit(307, 1), out data, out queued));
            Assert.Equal(10, queued.Count);
            Assert.All(queued, q => Assert.True(q.Value.All(b => b == 0) && q.Value.Length == q.Size));

            // BLE42 polling switch (a 6-byte row; the GUI sends a box's first byte): test command 23.
            Dev ble = Make("BLE42").Read();
            Assert.Equal(WriteOpType.WRITE_TYPE_TESTCOMMAND, ble.Write(ble.Edit(257, 1), out data, out queued));
            Assert.Equal(23, data.CustomId);
            Assert.Equal(new byte[] { 1 }, data.ModifiedparameterData.Value);
            Assert.True(data.IsPollingRequest);
            ble.Write(ble.Edit(257, 0), out data, out queued);
            Assert.Equal(new byte[] { 0 }, data.ModifiedparameterData.Value);
            Assert.False(data.IsPollingRequest);
        }

        [Fact]
        public void Write_HiddenRowsOfTheDataBase()
        {
            WriteData data;
            List<ParameterRowDescriptor> queued;

            // Ultrasound level: the level is not written, its table row is (M8299/HPA EVO/PSA: 273
            // then 274; EVO CAN: 273, 274, 367).
            foreach (string name in new[] { "M8299", "HPA_Evo", "EasyCan_EVO_PSA", "EasyCan_EVO_CAN" })
            {
                Dev d = Make(name).Read();
                Assert.Equal(WriteOpType.WRITE_TYPE_SKIP, d.Write(d.Edit(12, 3), out data, out queued));
                byte[] expected = name == "EasyCan_EVO_CAN" ? new byte[] { 23, 3, 75 } : name == "M8299" ? new byte[] { 23, 3 } : new byte[] { 0x17, 0x03 };
                Assert.Equal(name == "EasyCan_EVO_CAN" ? new[] { 273, 274, 367 } : new[] { 273, 274 }, queued.Select(q => q.Id));
                Assert.Equal(expected, queued.Select(q => q.Value[0]));
                Assert.All(queued, q => Assert.Equal(d.Row(q.Id).Address, q.Address));
            }

            // ActivePark 14 channel offset: 2 digits, its mono/bi flag cleared, its companion set to 20.
            Dev ap = Make("ActivePark14").Read(V(173, 0x0D), V(260, 7));
            Assert.Equal(WriteOpType.WRITE_TYPE_NONE, ap.Write(ap.Edit(175, 3, 5), out data, out queued));
            Assert.Equal(new byte[] { 35 }, data.MsgToSend);
            Assert.Equal(new[] { 173, 260 }, queued.Select(q => q.Id));
            Assert.Equal(new byte[] { 0x0C, 20 }, queued.Select(q => q.Value[0]));

            // ActivePark Plus system sensitivity (0..10): 2 digits -> 1 byte, its flag (228) cleared.
            Dev app = Make("ActiveParkPlus").Read(V(228, 0x0F));
            Assert.Equal(WriteOpType.WRITE_TYPE_NONE, app.Write(app.Edit(227, 1, 0), out data, out queued));
            Assert.Equal(1, data.ModifiedparameterData.Size);
            Assert.Equal(new byte[] { 10 }, data.MsgToSend);
            Assert.Equal(new[] { 228 }, queued.Select(q => q.Id));
            Assert.Equal(0x0E, queued[0].Value[0]);

            // Easy CAN override code: sent as typed; its hidden rows go to their own addresses:
            // 88 = 0, 89 with its mask bits cleared, 90 (retries) = 3.
            foreach (string name in new[] { "EasyCan_CAN", "EasyCan_PLIP", "EasyCan_SLI" })
            {
                Dev d = Make(name).Read(V(89, 0x19));
                Assert.Equal(WriteOpType.WRITE_TYPE_NONE, d.Write(d.Edit(87, 1, 2, 3, 4, 5), out data, out queued));
                Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, data.MsgToSend);
                Assert.Equal(new[] { 88, 89, 90 }, queued.Select(q => q.Id));
                Assert.Equal(new byte[] { 0, 0x18, 3 }, queued.Select(q => q.Value[0]));
                Assert.All(queued, q => { Assert.Equal(d.Row(q.Id).Address, q.Address); Assert.Equal(d.Row(q.Id).Size, q.Size); Assert.Equal(d.Row(87).Page, q.TableIdx); });
            }
        }

        [Fact]
        public void Write_PlipTrioIsOneMergedWrite()
        {
            WriteData data;
            List<ParameterRowDescriptor> queued;

            // EasyCan_PLIP: any of the three rows is skipped and queues 255 = [command, command
            // polarity, inhibit polarity], taken from the other two rows as the device holds them.
            Dev plip = Make("EasyCan_PLIP").Read(V(248, 1), V(249, 2), V(250, 3));
            Assert.Equal(WriteOpType.WRITE_TYPE_SKIP, plip.Write(plip.Edit(249, 3), out data, out queued));
            Assert.Equal(255, queued.Single().Id);
            Assert.Equal(new byte[] { 1, 3, 3 }, queued[0].Value);
            // The queued row is sent as the PLIP setup.
            ParameterRowDescriptor merged = queued[0];
            merged.TableIdx = 0;
            Assert.Equal(WriteOpType.WRITE_TYPE_PLIP_CFG, plip.Write(merged, out data, out queued));
            Assert.Equal(new byte[] { 1, 3, 3 }, data.MsgToSend);
            // An invalid trio (HYU with a positive command polarity) sends nothing, and the next
            // edit is still checked and merged, not sent alone.
            plip.Write(plip.Edit(248, 6), out data, out queued);
            Assert.Empty(queued);
            Assert.Equal(WriteOpType.WRITE_TYPE_SKIP, plip.Write(plip.Edit(249, 3), out data, out queued));
            Assert.Equal(new byte[] { 1, 3, 3 }, queued.Single().Value);

            // EasyCan_SLI: FGA, command byte 2; an invalid pair (automatic inhibit) likewise.
            Dev sli = Make("EasyCan_SLI").Read(V(249, 2), V(250, 3));
            Assert.Equal(WriteOpType.WRITE_TYPE_SKIP, sli.Write(sli.Edit(250, 1), out data, out queued));
            Assert.Empty(queued);
            Assert.Equal(WriteOpType.WRITE_TYPE_SKIP, sli.Write(sli.Edit(250, 2), out data, out queued));
            Assert.Equal(new byte[] { 2, 2, 2 }, queued.Single().Value);
        }
        #endregion WriteParameters encoding

        #region ReadParameters display
        [Fact]
        public void Read_LiveSignalLevelsOfTheTagsWithAnAddress()
        {
            // BLE42: the polling row 257 holds [switch, 5 signal levels]; the readout 59 shows each
            // on the 0..10 scale (level / 25, above 250: 10), 0 for a tag slot without an address
            // (tag 2, row 37).
            Dev ble = Make("BLE42").Read(V(257, 0, 130, 200, 250, 255, 60), V(37, 0, 0, 0));
            Assert.Equal(new byte[] { 5, 0, 10, 10, 2 }, ble.Row(59).Value);
        }

        [Fact]
        public void Read_FirstPassWithRowsNotLoaded()
        {
            // A read that ends before the rows arrive (a failed first read) still passes the pages
            // to the class; rows without a value keep none.
            Dev defcom = Make("DEFCOM");
            defcom.Pages = defcom.Device.ReadParameters(defcom.Pages, new SpecialCanManager());
            Assert.Null(defcom.Row(301).Value);
        }
        #endregion ReadParameters display

        #region UpdateHiddenValues
        private static void UpdateHiddenValues(Dev d, ParameterRowDescriptor x)
        {
            typeof(DeviceBase).GetMethod("UpdateHiddenValues", Members).Invoke(d.Device, new object[] { x });
        }

        [Fact]
        public void UpdateHiddenValues_RowsTheDeviceHoldsNow()
        {
            Dev plip = Make("EasyCan_PLIP").Read(V(248, 5), V(249, 2), V(250, 3), V(92, 0x44));

            // A trio row gets the other two, in id order, with the values the device holds (a live
            // edit of 248 changes the page's value in place).
            ParameterRowDescriptor x = plip.Edit(250, 2);
            Assert.Empty(x.HiddenParameters);
            plip.Row(248).Value[0] = 1;
            UpdateHiddenValues(plip, x);
            Assert.Equal(new[] { 248, 249 }, x.HiddenParameters.Select(h => h.Id));
            Assert.Equal(new byte[] { 1, 2 }, x.HiddenParameters.Select(h => h.Value[0]));
            Assert.Equal(new[] { plip.Row(248).Address, plip.Row(249).Address }, x.HiddenParameters.Select(h => h.Address));

            // A row linked in the database gets what the device holds now (the GUI's copy may be
            // older: after a write the page holds what was sent), and a copy of it.
            ParameterRowDescriptor del = plip.Edit(91, 1);
            del.HiddenParameters[0] = new HiddenRowParameter { Id = 92 };
            UpdateHiddenValues(plip, del);
            HiddenRowParameter h92 = del.HiddenParameters.Single();
            Assert.Equal(new byte[] { 0x44 }, h92.Value);
            Assert.NotSame(plip.Row(92).Value, h92.Value);
            Assert.Equal(plip.Row(92).Address, h92.Address);
            Assert.Equal(plip.Row(92).Size, h92.Size);

            // A row the device queued itself (no hidden list) and a row without hidden rows are left alone.
            ParameterRowDescriptor queued = new ParameterRowDescriptor { Id = 255, Value = new byte[3] };
            UpdateHiddenValues(plip, queued);
            Assert.Null(queued.HiddenParameters);
            ParameterRowDescriptor plain = plip.Edit(62, 1);
            UpdateHiddenValues(plip, plain);
            Assert.Empty(plain.HiddenParameters);

            // SLI: the trio's command row is not on its pages; it still comes first.
            Dev sli = Make("EasyCan_SLI").Read(V(249, 2), V(250, 3));
            ParameterRowDescriptor s = sli.Edit(249, 3);
            UpdateHiddenValues(sli, s);
            Assert.Equal(new[] { 248, 250 }, s.HiddenParameters.Select(h => h.Id));
            Assert.Equal(3, s.HiddenParameters[1].Value[0]);
        }
        #endregion UpdateHiddenValues

        #region EasyCan EVO CAN reads and real-time edits
        [Theory]
        [InlineData(332, new[] { 328, 336, 340, 341, 344 })]
        [InlineData(336, new[] { 328, 332, 340, 341, 344 })]
        public void RealTime_TagSlotConfigLocksTheOtherSlots(int slot, int[] others)
        {
            // A tag slot's config changed from what the device holds: the other slots go read-only.
            Dev d = Make("EasyCan_EVO_CAN").Read();
            List<DeviceParameterInfo> redraw = d.RealTime(d.Edit(slot, (byte)(d.Row(slot).Value[0] ^ 1)));
            Assert.Equal(others, redraw.Select(r => r.Id));
            Assert.All(redraw, r => Assert.True(r.GuiInfo.ReadOnly, r.Id.ToString()));
        }

        [Fact]
        public void RealTime_HeaterGreysOutNegativeAux()
        {
            // Heater 357 and negative AUX 364 share bit 4 (16) of their bytes. Ticked: 364 greyed
            // out and its bit cleared; unticked: 364 enabled and left as it is.
            Dev d = Make("EasyCan_EVO_CAN").Read(V(357, 0x65), V(364, 0x7C));
            DeviceParameterInfo aux = d.RealTime(d.Edit(357, 0x75)).Single(r => r.Id == 364);
            Assert.True(aux.GuiInfo.Disabled);
            Assert.Equal(0x6C, aux.Value[0]);

            d = Make("EasyCan_EVO_CAN").Read(V(357, 0x75), V(364, 0x7C));
            aux = d.RealTime(d.Edit(357, 0x65)).Single(r => r.Id == 364);
            Assert.False(aux.GuiInfo.Disabled);
            Assert.Equal(0x7C, aux.Value[0]);
        }

        [Fact]
        public void Read_CanProtocolWithoutValue_WithResidentSlots()
        {
            // Parameter 54 not read yet while the content manager holds resident slots: it is
            // shown disabled.
            Dev d = Make("EasyCan_EVO_CAN").Read();
            ParametersPage page = d.Pages[d.Row(54).Page].ParPage;
            int i = page.Parameters.FindIndex(r => r.Id == 54);
            DeviceParameterInfo row = page.Parameters[i];
            row.Value = null;
            page.Parameters[i] = row;
            SpecialCanManager can = new SpecialCanManager();
            can.ResidentSlotInfoList = new Dictionary<int, object> { { 1, new CanSlotInfo { Idx = 1, Name = "CAN1".ToCharArray(), DecodeType = 54, DecodeVersion = 12 } } };
            can.NonResidentSlotInfoList = new Dictionary<int, object>();
            can.TempSlotInfoList = new Dictionary<int, object>();
            d.Pages = d.Device.ReadParameters(d.Pages, can);
            Assert.True(d.Row(54).GuiInfo.Disabled);
        }
        #endregion EasyCan EVO CAN reads and real-time edits
    }
}
