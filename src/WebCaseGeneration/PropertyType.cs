namespace Torritix.Services.Ph.Ome.WebCaseGenerationETorritix
{
    /// <summary>
    /// A name/value pair added to a case note.
    /// </summary>
    public class PropertyType
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
