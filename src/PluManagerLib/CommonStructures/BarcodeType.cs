using System;
using System.Xml.Serialization;

namespace PluManagerLib
{
    namespace CommonStructures
    {
        #region BarcodeStructures
        /// <summary>
        /// Type and start code of PLU barcode
        /// </summary>
        public class BarcodeType
        {
            /// <summary>
            /// Any int is stored as given, with no range or digit-count check.
            /// </summary>
            private int startCode;
            /// <summary>
            /// Start code of barcode
            /// </summary>
            public int StartCode
            {
                get { return startCode; }
                set { startCode = value; }
            }
            /// <summary>
            /// The setter accepts any byte; the ranges listed in the summary are not enforced here.
            /// </summary>
            private byte type;
            /// <summary>
            /// Type of barcode, 0-2 packet, 3-4 normal 7 digits, >5 normal 6 digits
            /// </summary>
            public byte Type
            {
                get { return type; }
                set { type = value; }
            }

        }

        #endregion
    }
}
