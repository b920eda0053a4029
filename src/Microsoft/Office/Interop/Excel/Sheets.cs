namespace Microsoft.Office.Interop.Excel
{
    /// <summary>
    /// Plain declarations of the two types _Workbook names; nothing in the program calls them.
    /// </summary>
    public interface Sheets
    {
    }

    public enum XlSaveAsAccessMode
    {
        xlNoChange = 1
    }
}
