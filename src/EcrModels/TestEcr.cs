/*
 * Reports a fixed register identity through IEcr: Make "Profilo", Model "TEST", FriendlyName
 * "Test". Version and Motto are the only settable members and stay null until a caller assigns
 * them.
 */
using PluManager.RCP_Protocol;

namespace Veltano.PluManager.EcrModels
{
    /// <summary>
    /// Needed for Test ECR class
    /// </summary>
    public class TestEcr : IEcr
    {
        public string Make
        {
            get { return "Profilo"; }
        }

        public string Model
        {
            get { return "TEST"; }
        }

        public string FriendlyName
        {
            get { return "Test"; }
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

        /// <summary>
        /// ReceiptWidth, PrinterType and EJType match ProfiloEcr and FarexEcr exactly, so code that
        /// branches on them treats this model the same way.
        /// </summary>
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
