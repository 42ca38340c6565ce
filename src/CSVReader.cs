using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// a class that can read csv data
/// use SetCSVData() to load new csv data in
/// </summary>
public class CSVReader
{
    const char CELL_PARSER = ',';
    const char LINE_PARSER = '\n';
    const string HEADER_ID = "ID";

    string csvString = "";

    public List<CSVLine> lines = new List<CSVLine>();

    public CSVReader() { }

    /// <summary>
    /// Reads the new csv data into the CSVReader
    /// </summary>
    /// <param name="newString">The new csv data</param>
    public void SetCSVData(string newString)
    {
        csvString = newString;
        lines.Clear();
        foreach (string line in GetEscapedLines())
        {
            List<string> escapedItems = GetEscapedCells(line);
            lines.Add(new CSVLine(escapedItems));
        }
    }

    /// <summary>
    /// Reads the csv data and returns every escaped line separately
    /// </summary>
    /// <returns>an array of all the CSV data's lines</returns>
    public List<string> GetEscapedLines()
    {
        List<string> resultLines = new List<string>();
        bool escapeMode = false, escapedQuoteFound = false; //the second is only for escaped quotes, to make sure the escaped input *only has 1* quote
        string curLine = "";
        //is it heavy? maybe. it works. if it ain't broke, don't fix it.
        if (string.IsNullOrEmpty(csvString))
        {
            Debug.Log("Error: Trying to get values with no csv data set.");
            resultLines.Add("Error: csv data undefined");
            return resultLines;
        }
        foreach (char c in csvString)
        {
            if (escapeMode && escapedQuoteFound)
            {
                escapeMode = false;
                escapedQuoteFound = false;
            }
            if (c == '\"')
            {
                if (!escapeMode && !escapedQuoteFound)
                { //if isn't escaping, and escape isn't started
                    escapeMode = true;
                }
                else if (escapeMode && !escapedQuoteFound)
                {
                    //might be end escape, or escaped quote
                    //but escape mode is active
                    //and we've found one quote
                    escapedQuoteFound = true;
                }
            }
            if (c == LINE_PARSER)
            {
                if (escapeMode && !escapedQuoteFound)
                {
                    //case where line parser is in escaped text, which allows for newlines
                    curLine += c.ToString();
                }
                else //not in escape mode, or quote has been found (and raw escaped parser should end)
                {
                    resultLines.Add(curLine);
                    curLine = "";
                }
            }
            else
            {
                curLine += c.ToString();
            }
        }

        //remove final headache: last (first) row not being added
        resultLines.Add(curLine + " ");
        curLine = "";

        return resultLines;
    }

    /// <summary>
    /// Reads the CSV's data and returns the cells of the line.
    /// </summary>
    /// <param name="line">input data to parse through</param>
    /// <returns>String List where each index is a cell in the line</returns>
    public List<string> GetEscapedCells(string line)
    {
        List<string> resultParsed = new List<string>();
        if (line.StartsWith("Notfound: ") || line.StartsWith("Error: "))
        {
            resultParsed.Add(line);
            return resultParsed;
        }

        bool escapeMode = false, escapedQuoteFound = false, escapedQuote = false;
        string parsedCell = "";

        foreach (char c in line)
        {
            if (escapeMode && escapedQuoteFound)
            {
                escapeMode = false;
                escapedQuoteFound = false;
            }
            if (c == '\"')
            {
                //the following block of code is for escaped quotes.
                //because it was so troublesome to add into the code, i'll explain it:
                //what it does is it checks for consecutive quotes, and
                //if it finds more than 1 consecutive, it adds a quote character.
                if (escapedQuote)
                {
                    parsedCell += c.ToString();
                    escapedQuote = false;
                }
                else
                    escapedQuote = true;

                if (!escapeMode && !escapedQuoteFound)
                { //if isn't escaping, and escape isn't started
                    escapeMode = true;
                }
                else if (escapeMode && !escapedQuoteFound)
                {
                    //might be end escape, or escaped quote
                    //but escape mode is active
                    //and we've found one quote
                    escapedQuoteFound = true;
                }

            }
            else
                escapedQuote = false;
            if (c == CELL_PARSER)
            {
                if (escapeMode && !escapedQuoteFound)
                {
                    //case where cell parser is in escaped text, which allows for commas
                    parsedCell += c.ToString();
                }
                else //not in escape mode, or quote has been found (and raw escaped parser should end)
                {
                    resultParsed.Add(parsedCell);
                    parsedCell = "";
                }
            }
            else if (c != '\"')
            {
                parsedCell += c.ToString();
            }
        }

        resultParsed.Add(parsedCell.Trim());

        parsedCell = "";

        return resultParsed;
    }
    
    /// <summary>
    /// Gets the line, given an ID.
    /// </summary>
    /// <param name="ID">The ID of the desired line</param>
    /// <returns></returns>
    public CSVLine GetLineFromID(string ID)
    {
        foreach(CSVLine line in lines)
            if (line.ID == ID)
                return line;

        Debug.LogError("\"" + ID + "\" isn't within the IDs of the current csv data\nCSV data:\n" + csvString);
        return new CSVLine(new List<string> { "Notfound: " + ID});
    }

    /// <summary>
    /// Gets the cell from a CSVLine, given the column number/index.
    /// In most tables, keep in mind that the ID counts as a column too.
    /// The below function, GetCellFromCSV(), could be preferable if you don't need the CSVLine.
    /// </summary>
    /// <param name="line">which line</param>
    /// <param name="column">which column/index</param>
    /// <returns></returns>
    public string GetCell(CSVLine line, int column)
    {
        return column < line.items.Count ? line[column] : "";
    }

    /// <summary>
    /// Gets the desired cell that the ID points to, given the column number/index.
    /// </summary>
    /// <param name="ID">ID of the row that you want</param>
    /// <param name="columnIndex">column/index of the row's items</param>
    /// <returns></returns>
    public string GetCellFromCSV(string ID, int columnIndex)
    {
        return GetCell(GetLineFromID(ID), columnIndex);
    }

    /// <summary>
    /// Gets the desired cell that the ID points to, **according to the header row.**
    /// </summary>
    /// <param name="ID">The desired row ID</param>
    /// <param name="column">The desired cell ID/column (must be in header!)</param>
    /// <returns></returns>
    public string Parse(string ID, string column)
    {

        List<string> columnNames = GetColumns();
        if (columnNames[0].StartsWith("Notfound: ") || columnNames[0].StartsWith("Error: "))
        {
            Debug.LogError("Error: the header row couldn't be found in the provided csv data" +
                "\nThe header row's ID must be \"" + HEADER_ID + "\"." +
                "\nIf header row is missing, use GetCellFromCSV(string ID, int columnNumber) instead" +
                "\nCSV Data:\n" + csvString);
            return "Error: language row not found";
        }

        if (!columnNames.Contains(column))
        {
            Debug.LogError("Error: the demanded header ID ("
                + column + ") doesn't exist in the csv data\n" + csvString);
            return "Error: language undefined";
        }

        return GetCell(GetLineFromID(ID), GetColumnIDIndex(column));
    }

    /// <summary>
    /// Gets the cell, but if there's an error, will return the fallback string.
    /// Such as, the cell is blank, or the column/ID don't exist, etc.
    /// Will also throw an error message in the console.
    /// </summary>
    /// <param name="ID"></param>
    /// <param name="column"></param>
    /// <param name="fallbackString"></param>
    /// <returns></returns>
    public string SafeParse(string ID, string column, string fallbackString = "", bool fallbackIfBlank = false)
    {
        if (!IDExists(ID))
            return fallbackString;
        string result = Parse(ID, column);
        if (!GetColumns().Contains(column) || fallbackIfBlank && result == "")
            return fallbackString;

        return result;
    }

    /// <summary>
    /// Gets the column number from the header row, given the header string.
    /// </summary>
    /// <param name="column"></param>
    /// <returns></returns>
    public int GetColumnIDIndex(string column)
    {
        return GetColumns().IndexOf(column);
    }

    /// <summary>
    /// Returns a list of all the IDs in the first cell of each row.
    /// </summary>
    /// <returns>All row IDs</returns>
    public List<string> GetIDs()
    {
        List<string> IDs = new List<string>();
        foreach (CSVLine line in lines)
            IDs.Add(line.items[0]);
        return IDs;
    }

    public List<string> GetSimpleColumns()
    {
        List<string> data = new List<string>();
        data.AddRange(GetColumns());
        data.RemoveAt(0);
        return data;
    }

    /// <summary>
    /// Gets the column names from the file's header row (the row with an ID of "ID").
    /// </summary>
    /// <returns></returns>
    public List<string> GetColumns()
    {
        return GetLineFromID(HEADER_ID).items;
    }

    /// <summary>
    /// Returns true if the ID exists in the csv file
    /// </summary>
    /// <param name="ID">The ID of the row to check</param>
    /// <returns></returns>
    public bool IDExists(string ID)
    {
        return GetIDs().Contains(ID);
    }

    /// <summary>
    /// Returns a new CSVReader with csv data input into it
    /// </summary>
    /// <param name="data"></param>
    /// <returns></returns>
    public static CSVReader New(string data)
    {
        CSVReader csvr = new CSVReader();
        csvr.SetCSVData(data);
        return csvr;
    }
}

/// <summary>
/// A line in the csv data
/// </summary>
public class CSVLine
{
    public string ID;
    public List<string> items = new List<string>();

    public CSVLine(List<string> data)
    {
        ID = data[0];
        items = data;
    }

    public bool isBlank
    {
        get
        {
            foreach (string item in items)
                if (!string.IsNullOrEmpty(item))
                    return false;
            return true;
        }
    }

    public bool isEmpty
    {
        get
        {
            return string.IsNullOrEmpty(ID);
        }
    }

    public string this[int i]
    {
        get
        {
            return items[i];
        }
        set
        {
            items[i] = value;
        }
    }

}
