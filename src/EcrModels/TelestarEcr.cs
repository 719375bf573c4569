/*
 * Gives a second register model the same IEcr shape as the sibling model class: fixed make, model
 * code, display name, a receipt width of 32 and zero printer and journal types, with Version and
 * Motto held as settable per-instance strings.
 */
using System;
using Veltano.PluManager;

namespace Veltano.PluManager.EcrModels
{
    public class TelestarEcr : IEcr
    {
        private string version;
        private string motto;

        #region IEcr Members

        public string Make
        {
            get { return "Profilo"; }
        }

        public string Model
        {
            get { return "TLS8100"; }
        }

        public string FriendlyName
        {
            get { return "Telestar"; }
        }

        public string Version
        {
            get
            {
                return version;
            }
            set
            {
                version = value;
            }
        }

        /// <summary>
        /// Null until assigned; the value is stored and returned exactly as given.
        /// </summary>
        public string Motto
        {
            get
            {
                return motto;
            }
            set
            {
                motto = value;
            }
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

        #endregion
    }
}
