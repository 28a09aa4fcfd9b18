/*
 * Exception raised when handling a module load failure itself fails. It carries both the primary
 * exception, as InnerException, and the later one, as NestedException. ToString lays both out in
 * marked sections, and serialization stores the nested exception alongside the standard fields so
 * that a deserialized copy keeps it.
 */
using System;
using System.Runtime.Serialization;
using System.Security;

namespace msclr.interop
{
    [Serializable]
    internal class ModuleLoadExceptionHandlerException : ModuleLoadException
    {
        /// <summary>
        /// Placeholders: {0} is the exception type, {1} the message, {2} the primary (inner)
        /// exception text and {3} the nested exception text.
        /// </summary>
        private const string formatString = "\n" +
            "{0}: {1}\n" +
            "--- Start of primary exception ---\n" +
            "{2}\n" +
            "--- End of primary exception ---\n\n" +
            "--- Start of nested exception ---\n" +
            "{3}\n" +
            "--- End of nested exception ---\n";

        private Exception nestedException;

        protected ModuleLoadExceptionHandlerException(
            SerializationInfo info, StreamingContext context) :
            base(info, context)
        {
            Type exceptionType = typeof(Exception);
            // Reads the key that GetObjectData writes, so both must use the name
            // "NestedException".
            nestedException = ((Exception)info.GetValue("NestedException", exceptionType));
            GC.KeepAlive(this);
        }

        public ModuleLoadExceptionHandlerException(
            string message, Exception innerException, Exception nestedException) :
            base(message, innerException)
        {
            NestedException = nestedException;
        }

        /// <summary>
        /// Settable after construction; this value is what ToString and GetObjectData read.
        /// </summary>
        public Exception NestedException
        {
            get
            {
                return nestedException;
            }
            set
            {
                nestedException = value;
            }
        }

        /// <summary>
        /// A missing inner or nested exception gives an empty section instead of a null reference
        /// error.
        /// </summary>
        public override string ToString()
        {
            Type objectType;
            string innerExceptionString;
            string nestedExceptionString;
            if (InnerException != null)
            {
                innerExceptionString = InnerException.ToString();
            }
            else
            {
                innerExceptionString = string.Empty;
            }

            if (NestedException != null)
            {
                nestedExceptionString = NestedException.ToString();
            }
            else
            {
                nestedExceptionString = string.Empty;
            }

            string result;
            string message;
            string innerExceptionStr;
            string nestedExceptionStr;

            // Formatting a string with {} placeholders for parameters
            objectType = GetType();
            if (Message != null)
            {
                message = Message;
            }
            else
            {
                message = string.Empty;
            }

            if (innerExceptionString != null)
            {
                innerExceptionStr = innerExceptionString;
            }
            else
            {
                innerExceptionStr = string.Empty;
            }

            if (nestedExceptionString != null)
            {
                nestedExceptionStr = nestedExceptionString;
            }
            else
            {
                nestedExceptionStr = string.Empty;
            }

            // For example, with no inner or nested exception the result still has all four marker
            // lines, with empty text between each Start and End pair.
            result = string.Format(formatString, objectType, message, innerExceptionStr, nestedExceptionStr);

            GC.KeepAlive(this);
            return result;
        }

        [SecurityCritical]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // The base call stores the message, inner exception and other standard data before the
            // nested exception is added.
            base.GetObjectData(info, context);
            Type exceptionType = typeof(Exception);
            info.AddValue("NestedException", nestedException, exceptionType);
            GC.KeepAlive(this);
        }
    }
}
