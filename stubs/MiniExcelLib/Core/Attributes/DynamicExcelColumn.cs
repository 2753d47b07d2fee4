/*
 * Stand-in for MiniExcel's version-2 DynamicExcelColumn, handing on to MiniExcel 1.x, where
 * OpenXmlExporter turns it into a MiniExcelLibs.Attributes.DynamicExcelColumn.
 */
namespace MiniExcelLib.Core.Attributes
{
    /// <summary>
    /// Describes one exported column, found in the data by Key (dictionary key or DataTable column
    /// name).
    /// </summary>
    public class DynamicExcelColumn
    {
        public DynamicExcelColumn(string key)
        {
            Key = key;
        }

        public string Key { get; private set; }

        /// <summary>Zero-based column position; -1 leaves the data's own order.</summary>
        public int Index { get; set; } = -1;

        /// <summary>Header text; null keeps the key.</summary>
        public string Name { get; set; }

        /// <summary>Column width in Excel character units; the default is MiniExcel 1.x's.</summary>
        public double Width { get; set; } = 8.42857143;

        /// <summary>Excel number format, e.g. "yyyy-mm-dd hh:mm:ss" for a DateTime column.</summary>
        public string Format { get; set; }
    }
}
