/*
 * Reads the first worksheet of an Excel XML spreadsheet file into a list of records. The first row
 * supplies column names and each later row becomes a Data holding name/value pairs for its named
 * columns. Bare ampersands inside cell text are escaped before parsing so the file loads as XML.
 * Header and body cells are both placed by column position, using ss:Index where Excel gives it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace XMLReader
{
    public static class XmlParser
    {
        public static List<Data> GetDataFromExcelXML(string fileName)
        {
            XNamespace ss = "urn:schemas-microsoft-com:office:spreadsheet";
            var xml = System.IO.File.ReadAllText(fileName);
            // Within each Data element, an & that does not start an entity such as &amp; or &#38;
            // becomes &amp;, so "A & B" parses while "&lt;" is kept.
            string cleanXml = Regex.Replace(xml, @"<Data\b[^>]+>([^<]*(?:(?!</Data)<[^<]*)*)</Data>",
              m => Regex.Replace(m.Value, "&(?!#?\\w+;)", "&amp;"));
            XDocument xDoc = XDocument.Parse(cleanXml);

            IEnumerable<XElement> rows = xDoc.Descendants(ss + "Worksheet")
                                       .Take(1)
                                       .Elements(ss + "Table")
                                       .Elements(ss + "Row");

            XElement rowHeader = rows.FirstOrDefault();
            IEnumerable<XElement> rowDetails = rows.Skip(1);

            var headerCells = rowHeader?.Elements(ss + "Cell") ?? Enumerable.Empty<XElement>(); //A sheet without rows has no header

            List<string> cellHeaders = new List<string>();
            // Example: cells "A", then "D" with ss:Index=4 give ["A","","","D"]. A missing
            // ss:Index casts to null, the comparison is false and nothing is padded.
            foreach (var cell in headerCells)
            {
                string headerName = cell.Element(ss + "Data") == null ? string.Empty : cell.Element(ss + "Data").Value;
                while (cellHeaders.Count < (int?)cell.Attribute(ss + "Index") - 1) cellHeaders.Add(string.Empty); //Excel leaves out empty cells and gives the next one its column's ss:Index
                cellHeaders.Add(headerName); //An unnamed column keeps its place, so the columns after it keep theirs
            }         

            List<Data> tableData = new List<Data>();
            foreach (XElement row in rowDetails)
            {
                var data = new Data();
                int index = 0;

                foreach (var cell in row.Descendants(ss + "Cell"))
                {
                    // Without ss:Index the position carries on from the previous cell, so cells at
                    // 1, ss:Index=5, then none land at indexes 0, 4, 5.
                    index = (int?)cell.Attribute(ss + "Index") - 1 ?? index; //ss:Index counts from 1
                    string cellValue = cell.Element(ss + "Data") == null ? string.Empty : cell.Element(ss + "Data").Value;
                    if (index < cellHeaders.Count && cellHeaders[index] != string.Empty) //A cell under an unnamed header or past the last one has no column
                    {
                        Data.CellRow cellRow = new Data.CellRow();
                        cellRow.Name = cellHeaders[index];
                        cellRow.Value = cellValue;
                        data.CellRows.Add(cellRow);
                    }
                    index++;
                }
                // Rows are added even when no cell matched a named column, so a Data may have no
                // CellRows.
                tableData.Add(data);
            }
            return tableData;
        }
    }

    /// <summary>
    /// One worksheet row, as the named cells it holds in column order.
    /// </summary>
    public class Data
    {
        public Data()
        {
            CellRows = new List<CellRow>();
        }
        public List<CellRow> CellRows { get; set; }
        
        public class CellRow
        {
            public String Name { get; set; }
            public String Value { get; set; }
        }
    }
}
