using System.Collections.Generic;
using System.Linq;
using System.Text;

/// <summary>
/// Reads CSV as a published sheet exports it.
/// </summary>
public class CSVReader
{
    public List<string[]> rows = new List<string[]>();

    public static CSVReader New(string text)
    {
        CSVReader reader = new CSVReader();
        List<string> row = new List<string>();
        StringBuilder cell = new StringBuilder();
        bool quoted = false;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (quoted)
            {
                if (c != '"') cell.Append(c);
                else if (i + 1 < text.Length && text[i + 1] == '"') cell.Append(text[++i]);
                else quoted = false;
            }
            else if (c == '"') quoted = true;
            else if (c == ',' || c == '\n')
            {
                row.Add(cell.ToString());
                cell.Clear();
                if (c == '\n')
                {
                    reader.rows.Add(row.ToArray());
                    row.Clear();
                }
            }
            else if (c != '\r') cell.Append(c);
        }
        if (cell.Length > 0 || row.Count > 0)
        {
            row.Add(cell.ToString());
            reader.rows.Add(row.ToArray());
        }
        return reader;
    }

    /// <summary>
    /// The cells of the header.
    /// </summary>
    public string[] GetColumns()
    {
        return rows.Count > 0 ? rows[0] : new string[0];
    }

    /// <summary>
    /// The cell where the row whose first cell is <paramref name="row"/> meets the column headed <paramref name="column"/>,
    /// or <paramref name="defaultValue"/> where either is missing or, with <paramref name="defaultIfEmpty"/>, where the cell is empty.
    /// </summary>
    public string SafeParse(string row, string column, string defaultValue, bool defaultIfEmpty)
    {
        int index = System.Array.IndexOf(GetColumns(), column);
        string[] cells = rows.FirstOrDefault(r => r[0] == row);
        if (index < 0 || cells == null || index >= cells.Length || (defaultIfEmpty && cells[index] == ""))
            return defaultValue;
        return cells[index];
    }
}
