/*
 * Holds a result's severity, findings count and display flags. The constructor sets all of them
 * except IsHiddenFromResults, which starts false.
 */
namespace eValidatorWorkstation
{
    public class Result
    {
        public int Severity;
        public int FindingsCount;
        public bool IsComposite;
        public bool IsSkipped;
        public bool IsVisible;
        public bool IsHiddenFromResults;
        public Result(int severity, int findingsCount, bool isComposite, bool skipped, bool visible) { Severity = severity; FindingsCount = findingsCount; IsComposite = isComposite; IsSkipped = skipped; IsVisible = visible; IsHiddenFromResults = false; }
    }
}
