/*
 * Maps the library's input-error exceptions to a numeric error string. MinimumValueException,
 * MaximumValueException and PcPosBadInputException all derive from BaseExceptions and only pass
 * their arguments through to it, so each carries a BelrotorErrorCodes value. GetPcPosError turns
 * that value into text for these three types and yields an empty string for any other exception.
 */
using System;
// ReSharper disable MemberCanBePrivate.Global

namespace Belrotor.PcPos.Core
{
    public static class ExceptionEx
    {
        /// <summary>
        /// Checks the exact three types, not BaseExceptions in general, so another BaseExceptions
        /// subclass also yields an empty string. A null exception fails every `is` test and also
        /// yields an empty string.
        /// </summary>
        public static string GetPcPosError(this Exception exception)
        {
            if (exception is PcPosBadInputException || exception is MaximumValueException || exception is MinimumValueException)
            {
                // The enum's underlying number is formatted in decimal; a ResponseCode whose value
                // is 5 becomes "5".
                return ((int) (exception as BaseExceptions).ResponseCode).ToString();
            }
            return string.Empty;
        }
    }

    /// <summary>
    /// Input-error exception that carries a BelrotorErrorCodes value, which GetPcPosError reports
    /// as a number.
    /// </summary>
    public class MinimumValueException : BaseExceptions
    {
        public MinimumValueException()
        {
        }

        public MinimumValueException(BelrotorErrorCodes responseCode) : base(responseCode)
        {
        }

        public MinimumValueException(string message, BelrotorErrorCodes responseCode) : base(message, responseCode)
        {
        }

        public MinimumValueException(string message, BelrotorErrorCodes responseCode, Exception innerException) : base(message, responseCode, innerException)
        {
        }

        /// <summary>
        /// Takes a response code alongside the serialization data and hands all three to the
        /// matching base constructor.
        /// </summary>
        protected MinimumValueException(System.Runtime.Serialization.SerializationInfo info, BelrotorErrorCodes responseCode, System.Runtime.Serialization.StreamingContext context) : base(info, responseCode, context)
        {
        }
    }

    /// <summary>
    /// Input-error exception that GetPcPosError reports the same way as MinimumValueException.
    /// </summary>
    public class MaximumValueException: BaseExceptions
    {
        public MaximumValueException()
        {
        }

        public MaximumValueException(BelrotorErrorCodes responseCode) : base(responseCode)
        {
        }

        public MaximumValueException(string message, BelrotorErrorCodes responseCode) : base(message, responseCode)
        {
        }

        public MaximumValueException(string message, BelrotorErrorCodes responseCode, Exception innerException) : base(message, responseCode, innerException)
        {
        }

        protected MaximumValueException(System.Runtime.Serialization.SerializationInfo info, BelrotorErrorCodes responseCode, System.Runtime.Serialization.StreamingContext context) : base(info, responseCode, context)
        {
        }
    }

    /// <summary>
    /// Input-error exception also recognised by GetPcPosError; it carries its BelrotorErrorCodes
    /// value through BaseExceptions.
    /// </summary>
    public class PcPosBadInputException: BaseExceptions
    {
        public PcPosBadInputException()
        {
        }

        public PcPosBadInputException(BelrotorErrorCodes responseCode) : base(responseCode)
        {
        }

        public PcPosBadInputException(string message, BelrotorErrorCodes responseCode) : base(message, responseCode)
        {
        }

        public PcPosBadInputException(string message, BelrotorErrorCodes responseCode, Exception innerException) : base(message, responseCode, innerException)
        {
        }

        protected PcPosBadInputException(System.Runtime.Serialization.SerializationInfo info, BelrotorErrorCodes responseCode, System.Runtime.Serialization.StreamingContext context) : base(info, responseCode, context)
        {
        }
    }
}
