namespace ZALVAVIA.Automator
{
    /// <summary>
    /// A severity level of a profile with its localised name, report colour and a counter of the
    /// findings reported at that level.
    /// </summary>
    public class Severity
    {
        public int Level { get; set; }
        public string Name { get; set; }
        public string Color { get; set; }
        public int Counter { get; set; }
        /// <summary>
        /// Key of the name; the resource key is i18n_severity_ followed by it.
        /// </summary>
        public string I18N { get; set; }
    }
}
