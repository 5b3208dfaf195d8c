namespace ITS_UPDATER.Models
{
    /// <summary>
    /// An entry of a ComboBox: Id is what the code switches on, Name what the user sees.
    /// </summary>
    public class DropdownData
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
    }
}
