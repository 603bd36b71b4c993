/*
 * Tests XmlParser.GetDataFromExcelXML on Excel XML files copied into the test output's Data
 * folder. Each row's cells are named by the header in their column. Values keep both escaped and
 * bare ampersands. An empty cell stays in the row with an empty value, while cells with no named
 * column are dropped.
 */
using System;
using System.IO;
using System.Linq;
using XMLReader;
using Xunit;

namespace CRMDemoMonkey.Tests
{
    public class XmlParserTests
    {
        [Fact]
        public void GetDataFromExcelXML_GivesTheRowsOfTheFirstSheetByHeader_WithEscapedAndBareAmpersands()
        {
            // The path is built from the base directory, so the test fails if Contacts.xml is not
            // copied into the output.
            var rows = XmlParser.GetDataFromExcelXML(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Contacts.xml"));

            Assert.Equal(2, rows.Count);
            // The header row gives the names and is not returned as data, so two data rows remain.
            Assert.Equal(new[] { "firstname=Anna", "company=Smith & Sons", "numberofchildren=2" },
                rows[0].CellRows.Select(cell => cell.Name + "=" + cell.Value));
            // Ben's empty numberofchildren cell is still returned, with an empty value.
            Assert.Equal(new[] { "firstname=Ben", "company=Jones & Co", "numberofchildren=" },
                rows[1].CellRows.Select(cell => cell.Name + "=" + cell.Value));
        }

        [Fact]
        public void GetDataFromExcelXML_PairsEachCellWithItsColumnsHeader_InSparseRowsAndBesideUnnamedColumns()
        {
            var rows = XmlParser.GetDataFromExcelXML(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Sparse.xml"));

            // a cell under an unnamed header or past the last one has no column to go to
            Assert.Equal(new[] { "firstname=Anna", "lastname=Berg", "city=Paris" },
                rows[0].CellRows.Select(cell => cell.Name + "=" + cell.Value));
            // Ben's row skips a column, so lastname is missing, and city still lines up with its
            // own header.
            Assert.Equal(new[] { "firstname=Ben", "city=Lyon" },
                rows[1].CellRows.Select(cell => cell.Name + "=" + cell.Value));
        }
    }
}
