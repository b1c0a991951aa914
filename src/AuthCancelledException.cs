using System;

namespace NORDALIN
{
    /// <summary>
    /// Exception for when user cancels auth dialog
    /// </summary>
    public class AuthCancelledException : Exception
    {
        /// <summary>
        /// Has no message, because the exception type itself says that the user cancelled.
        /// </summary>
        public AuthCancelledException()
        {
        }
    }
}
