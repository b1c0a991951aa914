using System;

namespace NORDALIN
{
    /// <summary>
    /// Adds the HTTP status code to the error; it stays 0 unless it is set.
    /// </summary>
    public class EcmException : Exception
    {
        /// <summary>
        /// The http status code depending on the error
        /// </summary>
        public int StatusCode { get; set; }

        public EcmException(string message)
            : base(message)
        {
        }
    }
}
