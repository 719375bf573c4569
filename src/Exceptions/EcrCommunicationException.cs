/*
 * Carries a failed register exchange up to callers with three separate texts. The user-facing
 * description becomes the exception Message, a caption is kept beside it, and a debug string holds
 * technical detail. A Visible flag and an optional low-level error code travel with it. The class
 * only stores these values, so their meaning is set by the code that throws and catches it.
 */
using System;
using Veltano.PluManager;

namespace Veltano.PluManager.Exceptions
{
    public class EcrCommunicationException: Exception
    {

        private string m_debug_string;
        private string m_caption;
        private bool m_visible;
        private LowLevelCommunication.ErrorCode m_error_code;

        public EcrCommunicationException(string caption, string user_description, string debug_exception)
            :base(user_description)
        {
            // This overload marks the error as not visible and leaves the error code at its enum
            // default.
            m_visible = false;
            m_debug_string = debug_exception;
            m_caption = caption;
        }

        public EcrCommunicationException(bool visible, string caption, string user_description, string debug_exception)
            : base(user_description)
        {
            m_visible = visible;
            m_debug_string = debug_exception;
            m_caption = caption;
        }

        public EcrCommunicationException(bool visible, string caption, string user_description, string debug_exception, 
            LowLevelCommunication.ErrorCode error_code)
            : base(user_description)
        {
            m_visible = visible;
            m_debug_string = debug_exception;
            m_caption = caption;
            m_error_code = error_code;
        }

        public string Caption
        {
            get
            {
                return m_caption;
            }
        }

        public string DebugDescription
        {
            get
            {
                return m_debug_string;
            }
        }

        public bool Visible
        {
            get
            {
                return m_visible;
            }
        }

        public LowLevelCommunication.ErrorCode Error
        {
            get
            {
                return m_error_code;
            }
        }
    }
}
