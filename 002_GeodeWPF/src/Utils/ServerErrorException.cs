using System;

namespace GeodeWPF.Utils
{
    /// <summary>
    /// A server answered with an error report instead of the data asked for.
    /// </summary>
    public class ServerErrorException : Exception
    {
        public ServerErrorException(string message)
            : base(message)
        {
        }
    }
}
