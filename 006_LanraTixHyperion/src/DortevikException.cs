/*
 * Defines an exception type and a helper, also offered as an extension method, that joins an
 * exception's message chain into one string.
 */
using System;

namespace LanraTix.Hyperion
{
    public class DortevikException : Exception
    {
        public DortevikException() : base()
        {

        }

        public DortevikException(String message) : base(message)
        {

        }

        public DortevikException(String message, Exception innerException) : base(message, innerException)
        {

        } 

        /// <summary>
        /// Returns an empty string for null; for an outer "A" wrapping "B", it yields "A =&gt; B".
        /// </summary>
        public static String GetAllMessages(Exception ex)
        {
            String allMessages = String.Empty;
            while (ex != null)
            {
                allMessages += ex.Message;
                // Advancing inside the test adds the separator only between messages, never after
                // the last.
                if ((ex = ex.InnerException) != null)
                {
                    allMessages += " => ";
                }
            }
            return allMessages;
        }
    }

    public static class ExceptionExtensions
    {
        public static String GetAllMessages(this Exception ex)
        {
            return DortevikException.GetAllMessages(ex);
        }
    }
}
