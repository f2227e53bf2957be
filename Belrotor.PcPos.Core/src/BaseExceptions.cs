/*
 * Defines one exception type that carries a BelrotorErrorCodes value beside the usual message and
 * inner exception; each constructor sets the code once and ResponseCode only reads it.
 */
namespace Belrotor.PcPos.Core
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Exception carrying a BelrotorErrorCodes value so callers can report a terminal or connection
    /// failure by code, not only by message.
    /// </summary>
    public class BaseExceptions : Exception
    {
        private BelrotorErrorCodes _responseCode;

        public BelrotorErrorCodes ResponseCode
        {
            get { return _responseCode; }
        }

        public BaseExceptions()
        {
            // Zero is the enum's default value whether or not a named member equals it, so this
            // gives the same result as leaving the field unset.
            _responseCode = 0;
        }

        public BaseExceptions(BelrotorErrorCodes responseCode)
        {
            _responseCode = responseCode;
        }

        public BaseExceptions(string message, BelrotorErrorCodes responseCode)
            : base(message)
        {
            _responseCode = responseCode;
        }

        public BaseExceptions(string message, BelrotorErrorCodes responseCode, Exception innerException) : base(message, innerException)
        {
            _responseCode = responseCode;
        }

        /// <summary>
        /// Unlike the usual serialization constructor, the code is passed in as an argument, not
        /// read back from info.
        /// </summary>
        protected BaseExceptions(SerializationInfo info, BelrotorErrorCodes responseCode, StreamingContext context) : base(info, context)
        {
            _responseCode = responseCode;
        }
    }
}
