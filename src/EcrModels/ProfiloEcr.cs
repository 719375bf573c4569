/*
 * Reports a fixed register identity through IEcr: Make "Profilo", Model "YK8200", FriendlyName
 * "Profilo", a 32-column receipt width, and PrinterType and EJType of 0. Version and Motto are the
 * only settable members.
 */
using PluManager.RCP_Protocol;

namespace Veltano.PluManager.EcrModels
{
    /// <summary>
    /// Needed for Profilo ECR class
    /// </summary>
    public class ProfiloEcr : IEcr
    {
        public string Make
        {
            get { return "Profilo"; }
        }

        public string Model
        {
            get { return "YK8200"; }
        }

        public string FriendlyName
        {
            get { return "Profilo"; }
        }

        /// <summary>
        /// Version and Motto start as null and stay null until set; the setters store any value,
        /// including null, without checks.
        /// </summary>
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
