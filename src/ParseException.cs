using System;

namespace Connect.Client.QueryParser
{
    /// <summary>
    /// Thrown by the parser to indicate a syntax error or other problems during parsing.
    /// </summary>
    [Serializable]
    public class ParseException : Exception
    {
        #region Constructors

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        public ParseException()
            : base()
        {
        }

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        /// <param name="message"></param>
        public ParseException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="innerException"></param>
        public ParseException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        #endregion

    }
}
