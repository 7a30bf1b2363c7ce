/*
 * Reads ExcelWriter's bytes back with ClosedXML: rows go to a sheet named C1UserData, with
 * property names as the header row and values from row 2, and an empty list still yields an
 * openable workbook whose first cell holds a no-data message.
 */
using C1DataUsageCommon.Infrastructure.DataTransformer;
using C1DataUsageCommon.Models.DataUsage;
using ClosedXML.Excel;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace C1DataUsageCommon.Tests
{
    public class ExcelWriterTests
    {
        [Fact]
        public async Task Rows_BecomeAWorkbookWithTheHeaderAndTheValues()
        {
            var rows = new[] { new SkuInstallationCount { ProductName = "Grid Pro", SkuCode = "SKU-1", InstallationCount = 3 } };

            var bytes = await new ExcelWriter().WriteToMemoryAsync(rows);

            using var workbook = new XLWorkbook(new MemoryStream(bytes));
            var sheet = workbook.Worksheet("C1UserData");
            Assert.Equal(new[] { "ProductName", "SkuCode", "InstallationCount" }, new[] { sheet.Cell(1, 1).GetString(), sheet.Cell(1, 2).GetString(), sheet.Cell(1, 3).GetString() });
            Assert.Equal("Grid Pro", sheet.Cell(2, 1).GetString());
            Assert.Equal("SKU-1", sheet.Cell(2, 2).GetString());
            // GetValue<int> checks that the count converts to an integer, not only that its text
            // matches.
            Assert.Equal(3, sheet.Cell(2, 3).GetValue<int>());
        }

        [Fact]
        public async Task NoRows_StillGiveAReadableWorkbookWithItsMessage()
        {
            var bytes = await new ExcelWriter().WriteToMemoryAsync(new List<SkuInstallationCount>());

            using var workbook = new XLWorkbook(new MemoryStream(bytes));
            // The empty case reads the sheet by index, so it does not depend on the sheet's name.
            Assert.Equal("No Data Found for this Period", workbook.Worksheet(1).Cell(1, 1).GetString());
        }
    }
}
