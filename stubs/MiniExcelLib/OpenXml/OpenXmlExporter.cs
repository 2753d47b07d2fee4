/*
 * Stand-in for MiniExcel's version-2 OpenXml exporter, handing on to MiniExcel 1.x. Export copies
 * the version-2 configuration into a MiniExcelLibs.OpenXml.OpenXmlConfiguration and calls
 * MiniExcel.SaveAs with ExcelType.XLSX.
 */
using System.Linq;
using MiniExcelLib.Core.Attributes;

namespace MiniExcelLib.OpenXml
{
    /// <summary>
    /// Writes one sheet of an .xlsx file.
    /// </summary>
    public class OpenXmlExporter
    {
        /// <summary>
        /// value is what MiniExcel 1.x accepts, e.g. an IEnumerable of IDictionary&lt;string, object&gt;
        /// or a System.Data.DataTable. Returns the row counts MiniExcel reports. With overwriteFile
        /// false an existing file makes MiniExcel throw.
        /// </summary>
        public int[] Export(string path, object value, bool printHeader = true, string sheetName = "Sheet1",
                            bool overwriteFile = false, OpenXmlConfiguration configuration = null)
        {
            return MiniExcelLibs.MiniExcel.SaveAs(path, value, printHeader, sheetName,
                MiniExcelLibs.ExcelType.XLSX, configuration: ToV1(configuration), overwriteFile: overwriteFile);
        }

        /// <summary>
        /// Null stays null, so MiniExcel uses its own defaults.
        /// </summary>
        private static MiniExcelLibs.OpenXml.OpenXmlConfiguration ToV1(OpenXmlConfiguration configuration)
        {
            if (configuration == null) return null;
            return new MiniExcelLibs.OpenXml.OpenXmlConfiguration
            {
                AutoFilter = configuration.AutoFilter,
                DynamicColumns = configuration.DynamicColumns == null ? null
                    : configuration.DynamicColumns.Select(ToV1).ToArray()
            };
        }

        private static MiniExcelLibs.Attributes.DynamicExcelColumn ToV1(DynamicExcelColumn column)
        {
            return new MiniExcelLibs.Attributes.DynamicExcelColumn(column.Key)
            {
                Index = column.Index,
                Name = column.Name,
                Width = column.Width,
                Format = column.Format
            };
        }
    }
}
