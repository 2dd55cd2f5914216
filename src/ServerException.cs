using System;

namespace App.Licensing
{
    /// <summary>
    /// The licence service's own refusal, carrying the reason it gave.
    /// </summary>
    internal sealed class ServerException : Exception
    {
        public ServerException(string message) : base(message)
        {
        }
    }
}
