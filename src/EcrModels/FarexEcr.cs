/*
 * Reports a fixed register identity through IEcr: Make "Profilo", Model "FR8300", FriendlyName
 * "Farex", a 32-column receipt width, and PrinterType and EJType of 0. Version and Motto are the
 * only settable members; each keeps whatever a caller assigns.
 */
using PluManager.RCP_Protocol;

namespace Veltano.PluManager.EcrModels
{
    /// <summary>
    /// Needed for Farex ECR class
    /// </summary>
    public class FarexEcr : IEcr
    {
        /// <summary>
        /// Make is "Profilo" in the other IEcr models as well, so only Model or FriendlyName tells
        /// this class apart from them.
        /// </summary>
        public string Make
        {
            get { return "Profilo"; }
        }

        public string Model
        {
            get { return "FR8300"; }
        }

        public string FriendlyName
        {
            get { return "Farex"; }
        }

        private string version;
        public string Version
        {
            get { return version; }
            set { version = value; }
        }

        private string motto;
        public string Motto
        {
            get { return motto; }
            set { motto = value; }
        }

        public int ReceiptWidth
        {
            get { return 32; }
        }

        public int PrinterType
        {
            get { return 0; }
        }

        public int EJType
        {
            get { return 0; }
        }
    }
}
