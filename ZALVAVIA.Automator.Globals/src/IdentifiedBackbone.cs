namespace ZALVAVIA.Automator.Globals
{
    /// <summary>
    /// An index file found in the application and the backbone definition it belongs to.
    /// Stored with XmlSerializer as ArrayOfIdentifiedBackbone.
    /// </summary>
    public class IdentifiedBackbone
    {
        public string Id { get; set; }
        public string FileName { get; set; }
        public string Sequence { get; set; }
    }
}
