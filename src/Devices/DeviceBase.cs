using System.Collections.Generic;

using static PRG007_V3.GuiManager;
using static PRG007_V3.SqlLiteManager;
namespace PRG007_V3.Devices
{
    public abstract class DeviceBase
    {
        public struct EEpgToBuild
        {
            public string Name;
            public bool IsEditable;
            public int RowByteSize;
            public int RowsPerPage;
            public int TotPage;
            public int StartAddress;
        }

        public struct ParameterPgToBuild
        {
            public string Name;
            public TabPageType Type;
        }

        private Dictionary<int, EEpromPage> _EEpromPages;
        private Dictionary<int, ParametersPage> _ParameterPages;
        private Dictionary<int, TestModePage> _TestPages;
        protected Dictionary<int, EEpromPage> EEpromPages { get { return _EEpromPages; } }
        protected Dictionary<int, ParametersPage> ParameterPages { get { return _ParameterPages; } }
        protected Dictionary<int, TestModePage> TestPages { get { return _TestPages; } }
        protected Dictionary<int, List<DeviceParameterInfo>> HiddenParameters;

        protected int totParameterPages = 0;
        private int _MaxParameterPages = 0;

        private List<DevicePage> retDeviceInfo;
        protected Dictionary<int, DeviceParameterInfo> parametersToManage;
        protected int maxNumOfParamtersPerPanel;


        protected void Init(int maxNumOfParameters, int maxParameterPages)
        {
            //Allocate EEPROM Pages
            _EEpromPages = new Dictionary<int, EEpromPage>();
            //Allocate Parameter pages
            _ParameterPages = new Dictionary<int, ParametersPage>();
            //Allocate Test Pages
            _TestPages = new Dictionary<int, TestModePage>();
            HiddenParameters = new Dictionary<int, List<DeviceParameterInfo>>();
            maxNumOfParamtersPerPanel = maxNumOfParameters;
            _MaxParameterPages = maxParameterPages;
            retDeviceInfo = new List<DevicePage>();
        }

        /// <summary>
        /// Builds one DeviceParameterInfo per Parameter_Id from rows that repeat the parameter once
        /// per language, and stores the result in parametersToManage.
        /// </summary>
        protected internal void AssembleDBData(Dictionary<int, DeviceRowMetaData> metaData, Dictionary<int, DeviceParameterInfo> Rows)
        {
            // metaData is read by index from 0 to Count-1, so its keys must run without gaps from
            // 0 or the lookup throws.
            for (int i = 0; i < metaData.Count; i++)
            {
                DeviceParameterInfo NewPar = new DeviceParameterInfo();
                NewPar.Values = new Dictionary<int, object>();
                //If the parameter is not already present add it
                if (!Rows.ContainsKey(metaData[i].Parameter_Id))
                {
                     NewPar.Id = metaData[i].Parameter_Id;
                     NewPar.Language_Id = metaData[i].ParLang_id;
                     NewPar.Type = (ControlType)metaData[i].Type;
                     NewPar.Enabled = metaData[i].Enabled;
                     NewPar.SpecialParameter = (SpecialType)metaData[i].SpecialType;
                     // A page of -1 marks a parameter that is not yet on a page;
                     // CreateParametersPages sets the real page.
                     NewPar.Page = -1;
                     NewPar.Address = metaData[i].Address;
                     NewPar.RealSize = metaData[i].Size;
                     NewPar.Size = metaData[i].Size;
                     NewPar.BitMask = metaData[i].BitMask;

                     NewPar.Value = new byte[metaData[i].Size];
                     // The first row of a parameter also supplies its first language value; later
                     // rows only add values in the else branch below.
                     NewPar.Values.Add(metaData[i].ValLang_id, metaData[i].Value);

                     // A HiddenUnder_ParId of zero means the parameter is not hidden under another
                     // one.
                     if (metaData[i].HiddenUnder_ParId != 0)
                     {
                         List<DeviceParameterInfo> rows;

                         if (!HiddenParameters.ContainsKey(metaData[i].HiddenUnder_ParId))
                         {
                             //Parameter not already present
                             rows = new List<DeviceParameterInfo>();
                             rows.Add(NewPar);
                         }
                         else
                         {
                             //Parameter already present
                             rows = HiddenParameters[metaData[i].HiddenUnder_ParId];
                             rows.Add(NewPar);
                             // The list is removed here so the Add below does not throw for a key
                             // that is already present.
                             HiddenParameters.Remove(metaData[i].HiddenUnder_ParId);
                         }

                         // Hidden parameters start disabled whatever the database says.
                         NewPar.Enabled = false;
                         
                         HiddenParameters.Add(metaData[i].HiddenUnder_ParId, rows);
                     }

                     Rows.Add(metaData[i].Parameter_Id, NewPar);               
                }
                else
                {
                    // A repeated ValLang_id for the same parameter makes Add throw.
                    Rows[metaData[i].Parameter_Id].Values.Add(metaData[i].ValLang_id, metaData[i].Value);
                }
            }//for

            // Each parent id must be a key in Rows, or the Rows[key] lookup below throws.
            int[] keys = new int[HiddenParameters.Count];
            HiddenParameters.Keys.CopyTo(keys, 0);
            for (int i = 0; i < keys.Length; i++)
            {
                int key = keys[i];
                DeviceParameterInfo row = Rows[key];
                if (row.HiddenParametersList == null) row.HiddenParametersList = new List<int>();
                foreach (DeviceParameterInfo DPI in HiddenParameters[key]) row.HiddenParametersList.Add(DPI.Id);
                // The row is written back so the updated copy is what the dictionary holds.
                Rows[key] = row;
            }

            parametersToManage = Rows;
        }

        /// <summary>
        /// Brings x's hidden rows up to date before a message is built from them: each gets the
        /// address, size, mask and value this device holds for it now (last read, or last sent).
        /// A row of a special type (the PLIP trio 248/249/250) also gets the other rows of that
        /// type, in database order, which a hidden-row link (one parent per row) cannot express.
        /// </summary>
        protected void UpdateHiddenValues(ParameterRowDescriptor x)
        {
            DeviceParameterInfo row;
            if (x.HiddenParameters == null || !parametersToManage.TryGetValue(x.Id, out row))
                return;
            if (row.SpecialParameter != SpecialType.ROW_SPECIAL_NONE)
                foreach (DeviceParameterInfo par in parametersToManage.Values)
                    if (par.Id != x.Id && par.SpecialParameter == row.SpecialParameter && !x.HiddenParameters.Exists(h => h.Id == par.Id))
                        x.HiddenParameters.Add(new HiddenRowParameter { Id = par.Id });

            for (int i = 0; i < x.HiddenParameters.Count; i++)
            {
                DeviceParameterInfo par;
                if (!parametersToManage.TryGetValue(x.HiddenParameters[i].Id, out par))
                    continue;
                // The pages share their parameter lists with the content manager's pages.
                DeviceParameterInfo onPage = new DeviceParameterInfo();
                if (_ParameterPages.ContainsKey(par.Page))
                    _ParameterPages[par.Page].GetParameterInfo(par.Id, ref onPage);
                if (onPage.Id == par.Id)
                    par = onPage;
                x.HiddenParameters[i] = new HiddenRowParameter { Id = par.Id, BitMask = par.BitMask, Address = par.Address,
                    Size = par.Size, Value = par.Value == null ? null : (byte[])par.Value.Clone() };
            }
        }

        /// <summary>
        /// Saves an edited row's value in its page row as the device holds it (a value that is not
        /// text in reverse byte order, as it is written), for a manager that reads the row from the
        /// page before the edit is saved. Bytes the edit does not cover (a check box carries one)
        /// keep their value.
        /// </summary>
        internal static void SaveEditedValue(ParameterRowDescriptor x, List<DevicePage> pages)
        {
            DeviceParameterInfo row = new DeviceParameterInfo();
            pages[x.TableIdx].ParPage.GetParameterInfo(x.Id, ref row);
            if (row.Value == null || x.Value == null)
                return;
            byte[] value = (byte[])x.Value.Clone();
            if (x.Type != ControlType.ROW_TEXT_BOX)
                System.Array.Reverse(value);
            row.Value = (byte[])row.Value.Clone();
            System.Array.Copy(value, row.Value, System.Math.Min(value.Length, row.Value.Length));
            pages[x.TableIdx].ParPage.SetParameterInfo(x.Id, row);
        }

        /// <summary>
        /// Dictionary keys are the list index, so a second call with pages already added throws on
        /// the duplicate key.
        /// </summary>
        protected void CreateEEpages(List<EEpgToBuild> pagesToBuild)
        {
            for (int i = 0; i < pagesToBuild.Count; i++)
            {
                EEpromPage pg = new EEpromPage();
                int rowByteSize = pagesToBuild[i].RowByteSize;
                int RowPerPage = pagesToBuild[i].RowsPerPage;
                // For example, 16 bytes per row and 8 rows per page give 128 bytes per page; with
                // TotPage 4 the whole area is 512 bytes.
                int PageByteSize = rowByteSize * RowPerPage;
                int PageStartAddress = pagesToBuild[i].StartAddress;

                int GuiBuiltSize = PageByteSize * pagesToBuild[i].TotPage;
                pg.Type = TabPageType.TAB_PAGE_EEPROM_FLASH;

                pg.MemDataType = MemoryType.TYPE_EEPROM;
                pg.Name = pagesToBuild[i].Name;
                pg.SetUp(PageStartAddress, GuiBuiltSize, rowByteSize);
                pg.GuiButtonsState.IsEditable = pagesToBuild[i].IsEditable;
                _EEpromPages.Add(i, pg);
            }//for
        }

        /// <summary>
        /// The parametersToPage values are page numbers that start at 1, and AssembleDBData must
        /// run first so parametersToManage is filled.
        /// </summary>
        protected void CreateParametersPages(List<ParameterPgToBuild> pagesToBuild, Dictionary<int, int> parametersToPage)
        {
            //Parameter pages
            for (int i = 0; i < pagesToBuild.Count; i++)
            {
                // Pages past the maximum are dropped, so a parameter mapped to one of them throws
                // in the page lookup below.
                if (i < _MaxParameterPages)
                {
                    ParametersPage pg = new ParametersPage();
                    pg.Name = pagesToBuild[i].Name;
                    pg.Type = pagesToBuild[i].Type;
                    // Log pages keep a null Parameters list and never receive parameters.
                    if (pg.Type != TabPageType.TAB_PAGE_LOG)
                        pg.Parameters = new List<DeviceParameterInfo>();
                     _ParameterPages.Add(i, pg);  
                }

            }//for
            //Associate a parameter to a page
            int[] keys = new int[parametersToPage.Count];
            parametersToPage.Keys.CopyTo(keys, 0);
            for (int i = 0; i < keys.Length; i++)
            {
                int key = keys[i];
                // Ids missing from the database data are skipped without error.
                if (parametersToManage.ContainsKey(key))
                {
                    DeviceParameterInfo par = parametersToManage[key];
                    int page = parametersToPage[key] - 1;
                    // The byte buffer made in AssembleDBData is cleared here for every parameter
                    // placed on a page.
                    par.Value = null;
                    //Save the page number
                    par.Page = page;
                    //Update the Dictionary
                    parametersToManage[key] = par;
                    // A parameter mapped to a log page still gets its page number, but it is not
                    // added to any list.
                    if (_ParameterPages[page].Type != TabPageType.TAB_PAGE_LOG)
                    {
                        ParametersPage PPg = _ParameterPages[page];
                        //Build the Page
                        PPg.Parameters.Add(par);
                        //Update the value
                        _ParameterPages[page] = PPg;
                    }

                }
            }
        }

        protected void CreateTestPages()
        {
        }
    }
}
