using System;

namespace MeltaLio.Common.Exceptions
{
    /// <summary>
    /// When a query by web server has failed.  Message of object will hold the message
    /// to send back to the client.
    /// </summary>
    public class JsonQueryException : Exception
    {
        /// <summary>
        /// Generic Constructor
        /// </summary>
        /// <param name="msg">Message to return</param>
        public JsonQueryException(string msg)
            : base(msg)
        {

        }
    }
}
