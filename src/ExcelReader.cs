/*
 * Parses a spreadsheet saved as XML from a TextAsset and reports each cell with data through a
 * callback, passing zero-based worksheet, row and column indices and the cell text. ReadFromFile
 * walks the worksheets, ReadWorksheet walks the rows of the first Table, ReadRow walks the cells
 * and ReadCell extracts the Data text. The current indices live in fields shared by these steps,
 * and each level resets its own counter before it descends.
 */
using System.Xml;
using System;
using UnityEngine;

public class ExcelReader
{
    /// <summary>
    /// Stored so ReadCell can reach it; each ReadFromFile call replaces it.
    /// </summary>
    Action<int, int, int, string> onCellDataAction;

    int worksheetIdx;
    int rowIdx;
    int cellIdx;

    public void ReadFromFile(TextAsset textAsset, Action<int, int, int, string> onCellDataAction)
    {
        this.onCellDataAction = onCellDataAction;

        XmlDocument xmlDocument = new XmlDocument();
        // With no resolver, external DTDs or entities referenced by the text are not fetched.
        xmlDocument.XmlResolver = null;
        xmlDocument.LoadXml(textAsset.text);

        worksheetIdx = 0;

        foreach (XmlNode worksheetNode in xmlDocument.GetElementsByTagName("ss:Worksheet"))
        {
            ReadWorksheet((XmlElement)worksheetNode);

            ++worksheetIdx;
        }

        // worksheetIdx is not reset between the two loops, so unprefixed worksheets are numbered
        // after the prefixed ones.
        foreach (XmlNode worksheetNode in xmlDocument.GetElementsByTagName("Worksheet"))
        {
            ReadWorksheet((XmlElement)worksheetNode);

            ++worksheetIdx;
        }

        Resources.UnloadAsset(textAsset);
    }

    void ReadWorksheet(XmlElement worksheetXmlElement)
    {
        XmlElement tableXmlElement = (XmlElement)worksheetXmlElement.GetElementsByTagName("Table")[0];

        rowIdx = 0;

        foreach (XmlNode rowNode in tableXmlElement.GetElementsByTagName("Row"))
        {
            XmlElement rowXmlElement = (XmlElement)rowNode;

            if (rowXmlElement.HasAttribute("ss:Index"))
            {
                // ss:Index is one-based and can skip rows: a row carrying ss:Index="5" sets rowIdx
                // to 4, and an unindexed row after it gets 5.
                rowIdx = int.Parse(rowXmlElement.GetAttribute("ss:Index")) - 1;
            }

            ReadRow(rowXmlElement);

            ++rowIdx;
        }
    }

    void ReadRow(XmlElement rowXmlElement)
    {
        cellIdx = 0;

        foreach (XmlNode cellNode in rowXmlElement.GetElementsByTagName("Cell"))
        {
            XmlElement cellXmlElement = (XmlElement)cellNode;

            if (cellXmlElement.HasAttribute("ss:Index"))
            {
                cellIdx = int.Parse(cellXmlElement.GetAttribute("ss:Index")) - 1;
            }

            ReadCell(cellXmlElement);

            ++cellIdx;
        }
    }

    void ReadCell(XmlElement cellXmlElement)
    {
        XmlNodeList dataNodeList = cellXmlElement.GetElementsByTagName("Data");

        if (dataNodeList.Count == 0)
        {
            dataNodeList = cellXmlElement.GetElementsByTagName("ss:Data");
        }

        if (dataNodeList.Count > 0)
        {
            XmlElement dataXmlElement = (XmlElement)dataNodeList[0];

            // A cell with no Data, or an empty one, reports nothing, but ReadRow still advances
            // cellIdx past it.
            if (dataXmlElement.HasChildNodes)
            {
                onCellDataAction(worksheetIdx, rowIdx, cellIdx, dataXmlElement.InnerText);
            }
        }
    }
}
