namespace SmartCashBack.Common.Models
{
    /// <summary>
    /// A group of terminals; Terminal.GroupId points at it.
    /// </summary>
    public class Group
    {
        public int Id { get; set; }
        public string? Name { get; set; }
    }
}
