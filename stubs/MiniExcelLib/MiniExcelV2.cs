/*
 * Stand-in for MiniExcel's version-2 API, handing on to MiniExcel 1.x (package MiniExcel 1.47.1,
 * namespace MiniExcelLibs). Only the entry point the program calls is here: Exporters gives the
 * OpenXml exporter that writes an .xlsx file.
 */
using MiniExcelLib.OpenXml;

namespace MiniExcelLib
{
    /// <summary>
    /// Entry point of the version-2 API, as in MiniExcelLib.MiniExcelV2.Exporters.GetOpenXmlExporter().
    /// </summary>
    public static class MiniExcelV2
    {
        /// <summary>
        /// Hands out exporters; only the OpenXml (.xlsx) one exists in this stand-in.
        /// </summary>
        public static class Exporters
        {
            /// <summary>
            /// Returns a new exporter; it keeps no state, so each call may get its own.
            /// </summary>
            public static OpenXmlExporter GetOpenXmlExporter()
            {
                return new OpenXmlExporter();
            }
        }
    }
}
