using System;

namespace Melravia.PureAccess.ADPod.Common.Exceptions
{
    /// <summary>
    /// Thrown when the access server refuses a call that needs the signed-in session.
    /// </summary>
    public class AuthException : Exception
    {
        public AuthException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
