using System.Collections.Generic;
using System.Xml;

namespace ZALVAVIA.Automator
{
    /// <summary>
    /// The report block, finding count and implementations used of one rule run.
    /// </summary>
    public class ActivityResults
    {
        public XmlDocument ActivityReport { get; set; }
        public int FindingsCounter { get; set; }
        public Dictionary<int, WorkflowAction> ParametersUsed { get; set; }
    }
}
