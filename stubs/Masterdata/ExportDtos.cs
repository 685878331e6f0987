// Stand-in for the maker's Masterdata module: the rows of its name/id lookup sheets.
namespace Melteria.Masterdata
{
    public class ExportToExcelBaseDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public class ExportEnumToExcelBaseDto
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
