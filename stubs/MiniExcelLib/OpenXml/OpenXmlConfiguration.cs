/*
 * Stand-in for MiniExcel's version-2 OpenXmlConfiguration, handing on to MiniExcel 1.x. Only the
 * settings the program uses are here; OpenXmlExporter copies them into MiniExcel 1.x's own class.
 */
using MiniExcelLib.Core.Attributes;

namespace MiniExcelLib.OpenXml
{
    /// <summary>
    /// Settings for one .xlsx export.
    /// </summary>
    public class OpenXmlConfiguration
    {
        /// <summary>
        /// Per-column header name, position, width and format, matched to the data by Key.
        /// </summary>
        public DynamicExcelColumn[] DynamicColumns { get; set; }

        /// <summary>
        /// Adds an auto filter over the header row; on by default, as in MiniExcel.
        /// </summary>
        public bool AutoFilter { get; set; } = true;
    }
}
