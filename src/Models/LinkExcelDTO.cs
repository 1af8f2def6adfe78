/*
 * Links an element Id to a spreadsheet address, which may be null.
 */
namespace MultiTables.Models
{
    public class LinkExcelDTO
    {
        public string ElementId { get; set; } = "";
        public string? ExcelAddress { get; set; } 
    }
}
