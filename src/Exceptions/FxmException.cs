using System;
using System.Diagnostics;

namespace TORBEVEX.Exceptions
{
    /// <summary>
    /// Base exception of the module.
    /// </summary>
    public class FxmException : Exception
    {
        /// <summary>
        /// Creates the exception with a message.
        /// </summary>
        public FxmException(string message) : base(message)
        {
        }

        /// <summary>
        /// Creates the exception with a message and the exception that caused it.
        /// </summary>
        public FxmException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// A step of PrepareCommunication failed; the step has already closed what it opened.
    /// </summary>
    public class FxmPrepareCommunicationFailureException : FxmException
    {
        /// <summary>
        /// Creates the exception with a message.
        /// </summary>
        public FxmPrepareCommunicationFailureException(string message) : base(message)
        {
        }

        /// <summary>
        /// Creates the exception with a message and the exception that caused it.
        /// </summary>
        public FxmPrepareCommunicationFailureException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// The checksum of the PRM configuration cannot be computed.
    /// </summary>
    public class FxmChecksumException : FxmException
    {
        /// <summary>
        /// Creates the exception with a message.
        /// </summary>
        public FxmChecksumException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Writes exceptions to System.Diagnostics.Trace as errors.
    /// </summary>
    public static class FxmExceptionHandler
    {
        /// <summary>
        /// Logs an exception of the module.
        /// </summary>
        public static void LogException(FxmException exception)
        {
            LogSystemException(exception);
        }

        /// <summary>
        /// Logs any exception with its inner exception.
        /// </summary>
        public static void LogSystemException(Exception exception)
        {
            Trace.TraceError("{0}: {1}{2}", exception.GetType().Name, exception.Message,
                exception.InnerException == null ? "" : " (" + exception.InnerException.Message + ")");
        }
    }
}
