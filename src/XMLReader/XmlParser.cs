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
            XNamespace d = "urn:schemas-microsoft-com:office:spreadsheet";
            var xml = System.IO.File.ReadAllText(fileName);
            string cleanXml = Regex.Replace(xml, @"<Data\b[^>]+>([^<]*(?:(?!</Data)<[^<]*)*)</Data>",
              m => Regex.Replace(m.Value, "&(?!#?\\w+;)", "&amp;"));
            XDocument xDoc = XDocument.Parse(cleanXml);

            IEnumerable<XElement> query1 = xDoc.Descendants(d + "Worksheet")
                                       .Select(e => e)
                                       .FirstOrDefault()
                                       .Elements(d + "Table")
                                       .Elements(d + "Row");

            XElement rowHeader = query1.FirstOrDefault();
            IEnumerable<XElement> rowDetails = query1.Skip(1);

            var query2 = rowHeader.Elements(d + "Cell").Select(d1 => d1);

            List<string> cellHeaders = new List<string>();
            foreach (var cell in query2)
            {
                string headerName = cell.Element(d + "Data") == null ? string.Empty : cell.Element(d + "Data").Value;
                while (cellHeaders.Count < (int?)cell.Attribute(d + "Index") - 1) cellHeaders.Add(string.Empty); //Excel leaves out empty cells and gives the next one its column's ss:Index
                cellHeaders.Add(headerName); //An unnamed column keeps its place, so the columns after it keep theirs
            }         

            List<Data> tableData = new List<Data>();
            foreach (XElement row in rowDetails)
            {
                var data = new Data();
                int index = 0;

                foreach (var cell in row.Descendants(d + "Cell"))
                {
                    index = (int?)cell.Attribute(d + "Index") - 1 ?? index; //ss:Index counts from 1
                    string headerValue = cell.Element(d + "Data") == null ? string.Empty : cell.Element(d + "Data").Value;
                    if (index < cellHeaders.Count && cellHeaders[index] != string.Empty) //A cell under an unnamed header or past the last one has no column
                    {
                        Data.CellRow cellRow = new Data.CellRow();
                        cellRow.Name = cellHeaders[index];
                        cellRow.Value = headerValue;
                        data.CellRows.Add(cellRow);
                    }
                    index++;
                }
                tableData.Add(data);
            }
            return tableData;
        }
    }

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
