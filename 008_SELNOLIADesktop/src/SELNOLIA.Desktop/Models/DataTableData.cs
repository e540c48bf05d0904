/*
 * Pairs a title with rows of string-keyed dictionaries; both are stored as passed.
 */
namespace SELNOLIA.Desktop.Models;

public class DataTableData
{
    public string Title { get; set; }

    public List<Dictionary<string, object>> Rows { get; set; }

    public DataTableData(string title, List<Dictionary<string, object>> rows)
    {
        Title = title;
        Rows = rows;
    }
}
