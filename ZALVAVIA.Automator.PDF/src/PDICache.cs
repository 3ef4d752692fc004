/*
 * Pairs a file string with a Zalvavia.YAPP.PDIDocument as two public fields set by the
 * constructor.
 */
using System.Windows.Forms;


namespace ZALVAVIA.Automator
{
    internal class PDICache
    {
        public string file;
        public Zalvavia.YAPP.PDIDocument pdi;

        public PDICache(string file, Zalvavia.YAPP.PDIDocument pdi)
        {
            this.file = file;
            this.pdi = pdi;
        }
    }
}
