/*
 * Declares the enums and value types that the GuiManager form uses to describe device pages,
 * parameter rows, EEPROM grids, logs, service messages and settings. Parameter tabs keep their
 * rows as DeviceParameterInfo lists inside ParametersPage, and each row can be turned into a
 * ParameterRowDescriptor that is matched only by Id and page. EEpromPage holds a grid's address
 * range and row size and counts rows through RowCount until IsEELimit is reached. Most of these
 * are structs, so every assignment or list read yields a copy and changes must be written back.
 */
using MetaSystemAutoupdater;
using Microsoft.CSharp;
using PRG007_V3.Properties;
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Drawing;
using System.IO.Ports;
using System.Management;
using System.Runtime.CompilerServices;
using System.Security.Permissions;
using System.Text;
using System.Threading;
using System.Windows.Forms;
namespace PRG007_V3
{
	public partial class GuiManager : Form
	{
		/// <summary>
		/// Picks which kind of control shows a parameter row: combo box, check box or text box.
		/// </summary>
		public enum ControlType
		{
			ROW_COMBO_BOX,
			ROW_CHECK_BOX,
			ROW_TEXT_BOX
		}

		/// <summary>
		/// Marks rows or pages that need handling beyond a plain read and write, such as CAN
		/// protocol, transponder, test-mode or PLIP rows.
		/// </summary>
		public enum SpecialType
		{
			ROW_SPECIAL_NONE,
			ROW_SPECIAL_CAN_PROTOCOLS,
			ROW_SPECIAL_CAN_TRANSPONDER,
			ROW_SPECIAL_TESTMODE_COMMAND,
			ROW_SPECIAL_PLIP_CFG,
			ROW_SPECIAL_END,
			ROW_SPECIAL_SKIP
		}

		public enum ServiceMsg
		{
			SERV_MSG_NONE,
			SERV_MSG_INTERFACE_OK,
			SERV_MSG_DEVICE_SEARCHING,
			SERV_MSG_OK_CONNECTED,
			SERV_MSG_OK_CFG_LOAD,
			SERV_MSG_WARNING_INTERF_NOT_CONNECTED,
			SERV_MSG_WARNING_DEVICE_ALREADY_CONNECTED,
			SERV_MSG_WARNING_UNKNOW_DEVICE,
			SERV_MSG_WARNING_SAVE_DISABLED,
			SERV_MSG_ERROR_PARAMETER,
			SERV_MSG_ERROR_INTERFCOMUNICATION,
			SERV_MSG_ERROR_COMUNICATION_TOUT,
			SERV_MSG_ERROR_READ_PARAMETERS,
			SERV_MSG_ERROR_HEXFILE_WRONGFORMAT,
			SERV_MSG_FORCED_FW_UPDATING,
			SERV_MSG_FW_UPDATING,
			SERV_MSG_CAN_EXTERNUPDATE,
			SERV_MSG_OK_PARAMETERSUPDATED,
			SERV_MSG_WRITE_PERMISSION_NEEDED
		}

		private enum ServiceMessageBackGrounds
		{
			BKG_RED,
			BKG_GREEN,
			BKG_BLUE,
			BKG_BASE
		}

		public enum TabPageType
		{
			TAB_PAGE_NONE,
			TAB_PAGE_SPLASH,
			TAB_PAGE_PARAMETERS,
			TAB_PAGE_PARAMETERS_DOUBLED,
			TAB_PAGE_PARAM_AND_CAN,
			TAB_PAGE_LOG,
			TAB_PAGE_EEPROM_FLASH,
			TAB_PAGE_TEST_MODE,
			TAB_PAGE_PARAM_AND_PLIP
		}

		public enum MemoryType
		{
			TYPE_UNKNOW,
			TYPE_FLASH,
			TYPE_EEPROM
		}

		public enum CfgIndex
		{
			CFG_IDX_NONE,
			CFG_IDX_AUTOCON,
			CFG_IDX_LASTDEV_IDX,
			CFG_IDX_LANG_IDX,
			CFG_IDX_DEBUG_LVL,
			CFG_IDX_OPTION_STATE,
			CFG_IDX_USBMONITOR_EN,
			CFG_IDX_SECRETCODE,
			CFG_IDX_PROTOCOLS_VERSION
		}

		public enum ColorGorup
		{
			COLOR_DEFAULT,
			COLOR_GROUP_1,
			COLOR_GROUP_2,
			COLOR_GROUP_3,
			COLOR_GROUP_4,
			COLOR_GROUP_5,
			COLOR_CAN_GROUP
		}

		private enum UnlockLevel
		{
			UNLOCK_LVL_0,
			UNLOCK_LVL_1,
			UNLOCK_LVL_2,
			UNLOCK_LVL_3,
			UNLOCK_LVL_4
		}

		public enum Languages
		{
			LANG_GERMAN,
			LANG_ENGLISH,
			LANG_SPANISH,
			LANG_FRENCH,
			LANG_ITALIAN,
			/// <summary>
			/// LEN follows the last language, so it equals the number of languages (5) and can size
			/// language-indexed arrays.
			/// </summary>
			LEN
		}

		public enum DebugLevel
		{
			DEBUG_LVL_0,
			DEBUG_LVL_1,
			DEBUG_LVL_2,
			DEBUG_LVL_3
		}

		private enum OSnames
		{
			OS_UNKNOW,
			OS_WIN_XP_2000_2003,
			OS_WIN_VISTA_2008_7_8_10,
			OS_WIN_10
		}

		private enum OSlanguages
		{
			OS_LANG_GER,
			OS_LANG_ENG,
			OS_LANG_SPA,
			OS_LANG_FRA,
			OS_LANG_ITA
		}

		private enum TimeType
		{
			TIME_FILE_FORMAT
		}

		public enum TextBoxMode
		{
			/// <summary>
			/// Selects how a text box shows and accepts its value: decimal, hexadecimal, or digits
			/// 0 to 9.
			/// </summary>
			TXTBX_MODE_dec,
			TXTBX_MODE_hex,
			TXTBX_MODE_0_9
		}

		public struct EEpromRowDescriptor
		{
			public int TableIdx;

			public int StartAddress;

			public int Size;

			public byte[] Cells;
		}

		public struct GuiButton
		{
			public bool IsEditable;

			public bool EnableLoad;

			public bool EnableStore;

			public bool CurrStoreState;

			public bool EnableReset;
		}

		private struct GuiControlCollections
		{
			public ToolStripItemCollection ToolStripButtons_Collection;

			public Dictionary<int, Control> PanelProductId_Collection;

			public Dictionary<int, Control> PanelLog_Collection;

			public Dictionary<string, string> StatusStrip_LabelsCollection;

			public TabControl.TabPageCollection TabControl_Collection;

			public ToolStripItemCollection StatusStrip_Collection;
		}

		public struct GuiParameterInfo
		{
			public int Idx;

			public bool Disabled;

			public bool ReadOnly;

			public bool DoNotSave;

			public bool Protected_Level;

			public bool DisplayOnSecondColumn;

			public bool EventsDisabled;

			public bool Touch;

			[Obsolete("Do not use that variable")]
			public bool ErrorOnParameter;

			public ColorGorup Color;

			public bool ChkBox_ForceUnchecked;

			public bool TxtBox_ShowWithSeparators;

			/// <summary>
			/// Upper and lower limits for a text-box value, read together with TxtBox_Mode.
			/// </summary>
			public int TxtBox_MaxVal;

			public int TxtBox_MinVal;

			public TextBoxMode TxtBox_Mode;
		}

		public struct HiddenRowParameter
		{
			public int Id;

			public int BitMask;

			public int Address;

			public int Size;

			public byte[] Value;
		}

		private struct InfoData
		{
			public OSnames OperativeSystem;

			public OSlanguages SystemLanguage;

			public bool IsWritePermissionActive;

			public string UsbVersion;

			public string MtBusVersion;

			public string ContentManagerVersion;

			public string SqlLiteManagerVersion;

			public string PageFactoryVersion;

			public string GuiManagerVersion;

			public string Prj007Version;

			public string ProtocolsPatchVersion;

			public string SupportedDevices;
		}

		public struct LogData
		{
			public bool IsReadingLog;

			public bool IsReadingReg;

			public List<byte[]> RowLogData;

			public List<byte[]> RowRegData;

			public byte MaxLog;

			public byte TotLogCnt;

			public byte MaxReg;

			public byte TotRegCnt;

			public Dictionary<int, Dictionary<Languages, StringBuilder>> ParsedData;
		}

		public struct TestModePage
		{
			public TabPageType Type;

			public string Name;
		}

		/// <summary>
		/// Holds a Windows Forms timer with tick counters and prescalers for deriving slower
		/// one-second and half-second periods from its ticks.
		/// </summary>
		public struct TimerManager
		{
			public int Prescaler_1s;

			public int Prescaler_500ms;

			public System.Windows.Forms.Timer ObjTimer;

			public byte TickCnt;

			public int TickCnt_1s;

			public int TickCnt_500ms;
		}

		/// <summary>
		/// One parameter row of a page. Value is null until the row has been read from the device.
		/// </summary>
		public struct DeviceParameterInfo
		{
			public int Id;

			public int Language_Id;

			public ControlType Type;

			public bool Enabled;

			public SpecialType SpecialParameter;

			public int Page;

			public int Address;

			public int RealSize;

			public int Size;

			public int BitMask;

			public byte[] Value;

			public Dictionary<int, object> Values;

			public List<int> HiddenParametersList;

			public GuiParameterInfo GuiInfo;

			/// <summary>
			/// Copies every field of source; Value is copied deep, because callers then change its bytes.
			/// </summary>
			public void Clone(DeviceParameterInfo source)
			{
				// Assigning to this copies every field, so Values and HiddenParametersList still
				// point at the source's objects; only Value is then replaced by its own copy.
				this = source;
				if (source.Value != null)
					Value = (byte[])source.Value.Clone();
			}
		}

		/// <summary>
		/// A row edited in the GUI. Two descriptors are the same row when Id and TableIdx match, so a
		/// list still finds a row after a device has changed its Value or Size.
		/// </summary>
		public struct ParameterRowDescriptor
		{
			public int Id;

			public int TableIdx;

			public int Address;

			public int Size;

			public int BitMask;

			public ControlType Type;

			public byte[] Value;

			public List<HiddenRowParameter> HiddenParameters;

			public void Init()
			{
				// Zeroing first clears all fields, then Value and HiddenParameters get fresh empty
				// objects, so neither is null after Init.
				this = new ParameterRowDescriptor();
				Value = new byte[0];
				HiddenParameters = new List<HiddenRowParameter>();
			}

			public void Clone(DeviceParameterInfo source)
			{
				// Init runs first, so HiddenParameters is always a new empty list and Value stays
				// an empty array when the source has no Value yet; the source's Page becomes
				// TableIdx.
				Init();
				Id = source.Id;
				TableIdx = source.Page;
				Address = source.Address;
				Size = source.Size;
				BitMask = source.BitMask;
				Type = source.Type;
				if (source.Value != null)
					Value = (byte[])source.Value.Clone();
			}

			public override bool Equals(object obj)
			{
				// Address, Size, BitMask, Type and Value are ignored: a row {Id 3, TableIdx 1,
				// Size 2} equals {Id 3, TableIdx 1, Size 4}.
				return obj is ParameterRowDescriptor other && other.Id == Id && other.TableIdx == TableIdx;
			}

			public override int GetHashCode()
			{
				// Hashes the same two fields as Equals, so equal descriptors always share a hash;
				// for Id 5 and TableIdx 2 the result is 5 ^ 131072 = 131077.
				return Id ^ (TableIdx << 16);
			}
		}

		/// <summary>
		/// A parameter or log tab. Parameters is null on log pages.
		/// </summary>
		public struct ParametersPage
		{
			public string Name;

			public TabPageType Type;

			public List<DeviceParameterInfo> Parameters;

			public LogData Logs;

			public bool EnableLoad;

			public bool EnableStore;

			public bool EnableReset;

			public bool EnableReset_Special;

			public SpecialType IsSpecialManaging;

			/// <summary>
			/// Copies the row with that id into info; with no such row info is left empty (Value null).
			/// </summary>
			public void GetParameterInfo(int id, ref DeviceParameterInfo info)
			{
				// FindIndex returns the first row with that id, so with duplicate ids only the
				// first is seen; a null list gives -1.
				int idx = Parameters == null ? -1 : Parameters.FindIndex(p => p.Id == id);
				// The row is a struct, so info is a copy whose field changes reach the page only
				// through SetParameterInfo; its Value array is still the same array as the stored
				// row's.
				info = idx < 0 ? new DeviceParameterInfo() : Parameters[idx];
			}

			/// <summary>
			/// Overwrites the first row with that id; with no such row or a null list nothing is
			/// added or changed.
			/// </summary>
			public void SetParameterInfo(int id, DeviceParameterInfo info)
			{
				int idx = Parameters == null ? -1 : Parameters.FindIndex(p => p.Id == id);
				if (idx >= 0)
					Parameters[idx] = info;
			}

			public void Reset()
			{
				// Clears only the special-handling mark; the rows and the button flags stay as
				// they are.
				IsSpecialManaging = SpecialType.ROW_SPECIAL_NONE;
			}
		}

		/// <summary>
		/// An EEPROM or flash hex grid. RowCount counts the rows asked for so far; Reset clears it and
		/// keeps the rows read.
		/// </summary>
		public struct EEpromPage
		{
			public string Name;

			public TabPageType Type;

			public MemoryType MemDataType;

			public GuiButton GuiButtonsState;

			public List<byte[]> Rows;

			public int RowCount;

			public int RowSize;

			public int StartAddress;

			public int TotalSize;

			/// <summary>
			/// True once the rows asked for cover the whole size: with RowSize 16 and TotalSize 256
			/// it turns true at RowCount 16, and at once if TotalSize is 0.
			/// </summary>
			public bool IsEELimit { get { return RowCount * RowSize >= TotalSize; } }

			public void SetUp(int startAddress, int totalSize, int rowSize)
			{
				StartAddress = startAddress;
				TotalSize = totalSize;
				RowSize = rowSize;
				RowCount = 0;
				// A new list replaces the old one, so rows read before SetUp are dropped.
				Rows = new List<byte[]>();
			}

			public void Reset()
			{
				// Being a struct method, this only changes the instance it is called on; a page
				// copied out of a list must be stored back.
				RowCount = 0;
			}

			public void CopyParameters(EEpromPage source)
			{
				Name = source.Name;
				Type = source.Type;
				MemDataType = source.MemDataType;
				GuiButtonsState = source.GuiButtonsState;
				// Going through SetUp copies the geometry but gives an empty Rows list and
				// RowCount 0, so the source's rows are not copied.
				SetUp(source.StartAddress, source.TotalSize, source.RowSize);
			}
		}

		/// <summary>
		/// A run of grid cells to read: Lenght bytes from StartAddress, answered in DataToUpdate.
		/// </summary>
		public struct EEpromSelectedCells
		{
			public bool ReadAllCells;

			public int StartAddress;

			public int Lenght;

			public byte[] DataToUpdate;

			public void Init()
			{
				// Zeroing leaves ReadAllCells false, the range empty and DataToUpdate null.
				this = new EEpromSelectedCells();
			}
		}

		/// <summary>
		/// Describes one CAN slot: its index, name characters, decode revision, version, type and
		/// group, enabled flag and an external file path.
		/// </summary>
		public struct CanSlotInfo
		{
			public byte Idx;

			public char[] Name;

			public char DecodeRevision;

			public byte DecodeVersion;

			public byte DecodeType;

			public byte DecodeGroup;

			public byte Enabled;

			public byte Reserved_0;

			public string ExternFilePath;
		}

		public struct AllSlotInfo
		{
			public byte Tot_Slots_Number;

			public byte ProtectedId;

			public byte ModuleLogNumber;

			public void Reset()
			{
				// Sets the slot count, protected id and log number back to zero.
				this = new AllSlotInfo();
			}
		}

		/// <summary>
		/// Holds the result of a protocols patch: its change log and version, whether to restart
		/// the application, and flags for telling the GUI what changed.
		/// </summary>
		public struct UpdatePatchData
		{
			public StringBuilder ChangeLog;

			public string ProtocolsVersion;

			public bool RestartApplication;

			public bool GUInotification_ProtocolsUpdated;

			public bool GUInotification_ChangeLogUpdated;
		}

		/// <summary>
		/// Takes the exception to record, so a crash report can be stored through a delegate call.
		/// </summary>
		private delegate void StoreCrashReport(Exception exc);

		private delegate void UpdateGUI_Delegate();
	}
}
