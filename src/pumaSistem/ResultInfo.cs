/*
 * Carries the outcome of one operation: a success flag, a message such as the step keys
 * NesneKayit.Save passes, and the exception behind a failure, or null. All three are set once by
 * the constructor and can only be read afterwards.
 */
using System;

namespace pumaSistem
{
    public class ResultInfo
    {
        #region Private Members

        private bool m_blnResult;
        private string m_strMessage;
        private Exception m_objException;

        #endregion Private Members

        #region Public Properties

        public bool Result
        {
            get { return m_blnResult; }
        }
        public string Message
        {
            get { return m_strMessage; }
        }
        public Exception Exception
        {
            get { return m_objException; }
        }

        #endregion Public Properties

        #region Constructors

        public ResultInfo(bool Result, string Message, Exception Exception)
        {
            m_blnResult = Result;
            m_strMessage = Message;
            m_objException = Exception;
        }

        #endregion Constructors
    }
}
