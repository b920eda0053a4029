/*
 * Declares a partial COM view of the Excel workbook interface covering saving, the unsaved-changes
 * flag, the sheet collection, save-as and the workbook password. Calls go through COM to Excel,
 * and each member carries the dispatch id Excel uses to identify it.
 */
using System;
using System.Drawing.Imaging;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Permissions;
namespace Microsoft.Office.Interop.Excel
{
    /// <summary>
    /// The GUID must match Excel's workbook interface, and TypeIdentifier lets the runtime treat
    /// this declaration as equivalent to other declarations with the same GUID.
    /// </summary>
    [ComImport]
    [Guid("000208DA-0000-0000-C000-000000000046")]
    [TypeIdentifier]
    public interface _Workbook
    {
        /// <summary>
        /// LCIDConversion(0) passes a locale id as the first unmanaged argument ahead of the
        /// method's own parameters.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(283)]
        [LCIDConversion(0)]
        void Save();

        [DispId(298)]
        bool Saved
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(298)]
            [LCIDConversion(0)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(298)]
            [LCIDConversion(0)]
            [param: In]
            set;
        }

        [DispId(485)]
        Sheets Sheets
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(485)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        /// <summary>
        /// LCIDConversion(12) places the locale id after the twelve declared parameters. Each
        /// object argument is marshalled as a VARIANT and may be omitted, while AccessMode falls
        /// back to xlNoChange.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [LCIDConversion(12)]
        [DispId(1925)]
        void SaveAs([In][Optional][MarshalAs(UnmanagedType.Struct)] object Filename, [In][Optional][MarshalAs(UnmanagedType.Struct)] object FileFormat, [In][Optional][MarshalAs(UnmanagedType.Struct)] object Password, [In][Optional][MarshalAs(UnmanagedType.Struct)] object WriteResPassword, [In][Optional][MarshalAs(UnmanagedType.Struct)] object ReadOnlyRecommended, [In][Optional][MarshalAs(UnmanagedType.Struct)] object CreateBackup, [In][Optional][DefaultParameterValue(XlSaveAsAccessMode.xlNoChange)] XlSaveAsAccessMode AccessMode, [In][Optional][MarshalAs(UnmanagedType.Struct)] object ConflictResolution, [In][Optional][MarshalAs(UnmanagedType.Struct)] object AddToMru, [In][Optional][MarshalAs(UnmanagedType.Struct)] object TextCodepage, [In][Optional][MarshalAs(UnmanagedType.Struct)] object TextVisualLayout, [In][Optional][MarshalAs(UnmanagedType.Struct)] object Local);

        /// <summary>
        /// The password travels to and from Excel as a BSTR in both directions.
        /// </summary>
        [DispId(429)]
        string Password
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(429)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall)]
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            [DispId(429)]
            set;
        }
    }
}
