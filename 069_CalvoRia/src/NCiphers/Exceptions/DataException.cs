using Org.BouncyCastle.Crypto;
using System;

namespace NCiphers.Exceptions
{
  /// <summary>
  /// this exception is thrown if there is a problem while reading data.
  /// </summary>
  public class DataException : DataLengthException
    {
        /// <summary>
        /// As a DataLengthException, this is caught by handlers written for BouncyCastle length
        /// errors.
        /// </summary>
        public DataException(string message) : base(message)
        {
        }

        public DataException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
