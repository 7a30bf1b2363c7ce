using ClosedXML.Excel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace C1DataUsageCommon.Infrastructure.DataTransformer
{
    /// <summary>
    /// Builds the whole workbook in memory; the size is bounded only by the input.
    /// </summary>
    public class ExcelWriter
    {
        /// <summary>
        /// Converts a dynamic collection into a byte array (Excel file).
        /// Works in memory.
        /// </summary>
        public async Task<byte[]> WriteToMemoryAsync<T>(IEnumerable<T> data, string sheetName = "C1UserData")
        {
            // Run the heavy synchronous generation on a background thread
            return await Task.Run(() =>
            {
                using var workbook = new XLWorkbook();
                var worksheet = workbook.Worksheets.Add(sheetName);

                // An empty or null input still yields a valid one-sheet file with a message, not
                // an empty byte array.
                if (data != null && data.Any())
                {
                    // ClosedXML's InsertTable handles dynamic typing efficiently
                    worksheet.Cell(1, 1).InsertTable(data, sheetName, true);
                    
                    worksheet.Columns().AdjustToContents();
                }
                else
                {
                    worksheet.Cell(1, 1).Value = "No Data Found for this Period";
                }

                using var stream = new MemoryStream();
                workbook.SaveAs(stream);
                // Saved inside the using scope so the workbook is written fully before disposal.
                return stream.ToArray();
            });
        }
    }
}
