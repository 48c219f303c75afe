/*
 * Wraps a setup error in an exception so that installation failures can be thrown and caught while
 * the structured error stays available through the Error property. Each constructor pairs the
 * error with nothing more, with a message, or with the exception that caused it. In the last case
 * the cause is also attached to the error through WithException, so code that reads only Error
 * still sees it.
 */
using zaldeRia.Setup.Errors;
using System;
using System.Runtime.Serialization;
namespace zaldeRia.Setup
{

    /// <summary>
    /// Represents any error that occurs during setup.
    /// </summary>
    [Serializable]
    public class SetupException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SetupException"/> class.
        /// </summary>
        /// <param name="error">The error that triggered the failure.</param>
        public SetupException(SetupError error)
        {
            // No message is passed, so Message falls back to the default text of the base
            // Exception.
            Error = error;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SetupException"/> class
        /// with a specified error message.
        /// </summary>
        /// <param name="error">The error that triggered the failure.</param>
        /// <param name="message">The message that describes the error.</param>
        public SetupException(SetupError error, string message)
            : base(message)
        {
            // The error is stored exactly as given; only the constructor taking an inner exception
            // changes it.
            Error = error;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SetupException"/> class
        /// with a specified error message and a reference to the inner exception
        /// that is the cause of this exception.
        /// </summary>
        /// <param name="error">The error that triggered the failure.</param>
        /// <param name="innerException">inner exception.</param>
        public SetupException(SetupError error, Exception innerException)
            : base(null, innerException)
        {
            // The base receives a null message, so Message uses the default text. The stored Error
            // is whatever WithException returns, so callers should read Error rather than the
            // argument they passed in.
            Error = error.WithException(innerException);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SetupException"/> class
        /// with serialized data.
        /// </summary>
        /// <param name="info">The SerializationInfo that holds the serialized object data
        /// about the exception being thrown.</param>
        /// <param name="context">The StreamingContext that contains contextual information
        /// about the source or destination.</param>
        protected SetupException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        /// <summary>
        /// Gets the error that triggered the exception.
        /// </summary>
        /// <value>The error.</value>
        public SetupError Error { get; }
    }
}
