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
            var rows = XmlParser.GetDataFromExcelXML(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Contacts.xml"));

            Assert.Equal(2, rows.Count);
            Assert.Equal(new[] { "firstname=Anna", "company=Smith & Sons", "numberofchildren=2" },
                rows[0].CellRows.Select(cell => cell.Name + "=" + cell.Value));
            Assert.Equal(new[] { "firstname=Ben", "company=Jones & Co", "numberofchildren=" },
                rows[1].CellRows.Select(cell => cell.Name + "=" + cell.Value));
        }
    }
}
