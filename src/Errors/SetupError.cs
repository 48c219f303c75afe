/*
 * Represents installer outcomes as small immutable values identified by an integer code, each
 * marked fatal or not and optionally carrying an exception. Callers pick one of the static
 * instances, may attach an exception with WithException, and later call Format to get the message
 * text. Parse turns a stored number back into a value. Equality looks only at Code, so an error
 * carrying an exception, or one rebuilt by Parse, still matches its static instance in every ==
 * check that Format and callers make.
 */
using System;
using System.Text;
using zaldeRia.Setup.Properties;

namespace zaldeRia.Setup.Errors
{
    /// <summary>
    /// Because equality and hashing use only Code, two values with the same code but different
    /// fatality or exception count as the same error. default(SetupError) has code 0 and therefore
    /// equals None.
    /// </summary>
    public readonly struct SetupError : IEquatable<SetupError>
    {
        public static readonly SetupError None = new SetupError(0, false);
        public static readonly SetupError Cancelled = new SetupError(1, false);

        public static readonly SetupError SetupInProgress = new SetupError(3, true);
        
        public static readonly SetupError NoVersionInstalled = new SetupError(10, false);
        public static readonly SetupError SameVersionInstalled = new SetupError(11, false);
        public static readonly SetupError HigherVersionInstalled = new SetupError(12, true);
        public static readonly SetupError AnotherZaldeRiaInstanceIsRunning = new SetupError(13, true);
        public static readonly SetupError RestartRequired = new SetupError(14, true);

        public static readonly SetupError UnableToRemoveApplicationFiles = new SetupError(101, true);
        public static readonly SetupError UnableToDownloadApplicationFilesDueToPoorConnection = new SetupError(102, true);
        public static readonly SetupError UnableToDownloadApplicationFiles = new SetupError(103, true);
        public static readonly SetupError UnableToDownloadApplicationFilesDueToAccessDenied = new SetupError(104, true);
        public static readonly SetupError UnableToInstallDotNetFramework = new SetupError(105, true);
        public static readonly SetupError UnhandledException = new SetupError(2609, true);
        public static readonly SetupError InvalidTargetApplication = new SetupError(2610, true);

        /// <summary>
        /// The constructor is private, so new values arise only from the fields here, from
        /// WithException, or from the fallback in Parse.
        /// </summary>
        private SetupError(Int32 code, Boolean isFatal, Exception exception = null)
        {
            Code = code;
            IsFatal = isFatal;
            Exception = exception;
        }

        public Int32 Code { get; }
        public Boolean IsFatal { get; }
        public Exception Exception { get; }

        /// <summary>
        /// Returns a copy with the same code and fatality, leaving the receiver unchanged because
        /// the struct is readonly. The copy still compares equal to the original, so Format's
        /// checks treat it the same way.
        /// </summary>
        public SetupError WithException(Exception exception)
        {
            return new SetupError(Code, IsFatal, exception);
        }

        /// <summary>
        /// Builds the message by testing the value against each known error in turn. Codes are
        /// distinct, so at most one of the specific branches appends text.
        /// </summary>
        public String Format(String productName)
        {
            // Returning here happens before the exception-detail step, so None yields empty text
            // even if an exception was attached.
            if (this == None)
            {
                return String.Empty;
            }
            
            var builder = new StringBuilder();

            if (this == SetupInProgress)
            {
                builder.Append(SetupStrings.Error_SetupInProgress);
            }

            if (this == NoVersionInstalled)
            {
                // Only the three version messages are format strings that receive productName;
                // every other branch appends its text unchanged.
                builder.AppendFormat(SetupStrings.Error_NoVersionInstalled, productName);
            }

            if (this == SameVersionInstalled)
            {
                builder.AppendFormat(SetupStrings.Error_SameVersionInstalled, productName);
            }

            if (this == HigherVersionInstalled)
            {
                builder.AppendFormat(SetupStrings.Error_HigherVersionInstalled, productName);
            }

            if (this == AnotherZaldeRiaInstanceIsRunning)
            {
                builder.Append(SetupStrings.AnotherCTraderAdminApplicationInstanceIsRunning);
            }
            
            if (this == RestartRequired)
            {
                builder.Append(SetupStrings.RestartRequired);
            }

            if (this == UnableToRemoveApplicationFiles)
            {
                builder.Append(SetupStrings.Error_UnableToRemoveApplicationFiles);
            }
            
            if (this == UnableToDownloadApplicationFilesDueToPoorConnection)
            {
                builder.Append(SetupStrings.Error_UnableToDownloadApplicationFilesDueToPoorConnection);
            }

            if (this == UnableToDownloadApplicationFilesDueToAccessDenied)
            {
                builder.Append(SetupStrings.Error_UnableToDownloadApplicationFilesDueToAccessDenied);
            }
            
            if (this == UnableToDownloadApplicationFiles)
            {
                builder.Append(SetupStrings.Error_UnableToDownloadApplicationFiles);
            }

            if (this == UnableToInstallDotNetFramework)
            {
                builder.Append(SetupStrings.Error_UnableToInstallDotNetFramework);
            }
            
            if (this == InvalidTargetApplication)
            {
                builder.Append(SetupStrings.Error_UnhandledException);
            }

            // Any code without a branch of its own, such as Cancelled or a number Parse did not
            // recognise, falls back to the generic unhandled-exception text. This way every error
            // other than None gets some message rather than none at all.
            if (this == UnhandledException || builder.Length == 0)
            {
                builder.Append(SetupStrings.Error_UnhandledException);
            }

            // The detail goes on a new line after the message and takes the innermost exception's
            // message through GetBaseException. For example, for an exception wrapping an
            // IOException, the IOException's text is shown.
            if (Exception != null)
            {
                builder.AppendLine();
                builder.AppendFormat(SetupStrings.Error_Details, Exception.GetBaseException().Message);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Compares Code only; IsFatal and Exception are ignored.
        /// </summary>
        public Boolean Equals(SetupError other)
        {
            return Code == other.Code;
        }

        public override Boolean Equals(Object obj)
        {
            if (obj is SetupError errorCode)
            {
                return Equals(errorCode);
            }

            return false;
        }

        /// <summary>
        /// Returning Code keeps hashing consistent with Equals, since equal values always share a
        /// code.
        /// </summary>
        public override Int32 GetHashCode()
        {
            return Code;
        }

        public static Boolean operator ==(SetupError left, SetupError right)
        {
            return left.Equals(right);
        }

        public static Boolean operator !=(SetupError left, SetupError right)
        {
            return !left.Equals(right);
        }

        /// <summary>
        /// Maps a number to its static instance by checking each one in turn, so known codes keep
        /// their defined fatality. For example, Parse(11) returns SameVersionInstalled, which is
        /// not fatal.
        /// </summary>
        public static SetupError Parse(Int32 code)
        {
            if (code == None.Code)
            {
                return None;
            }

            if (code == Cancelled.Code)
            {
                return Cancelled;
            }

            if (code == SetupInProgress.Code)
            {
                return SetupInProgress;
            }

            if (code == NoVersionInstalled.Code)
            {
                return NoVersionInstalled;
            }

            if (code == SameVersionInstalled.Code)
            {
                return SameVersionInstalled;
            }

            if (code == HigherVersionInstalled.Code)
            {
                return HigherVersionInstalled;
            }
            
            if (code == AnotherZaldeRiaInstanceIsRunning.Code)
            {
                return AnotherZaldeRiaInstanceIsRunning;
            }
            
            if (code == UnableToRemoveApplicationFiles.Code)
            {
                return UnableToRemoveApplicationFiles;
            }

            if (code == UnableToDownloadApplicationFilesDueToPoorConnection.Code)
            {
                return UnableToDownloadApplicationFilesDueToPoorConnection;
            }

            if (code == UnableToDownloadApplicationFilesDueToAccessDenied.Code)
            {
                return UnableToDownloadApplicationFilesDueToAccessDenied;
            }
            
            if (code == UnableToDownloadApplicationFiles.Code)
            {
                return UnableToDownloadApplicationFiles;
            }

            if (code == InvalidTargetApplication.Code)
            {
                return InvalidTargetApplication;
            }
            
            if (code == UnhandledException.Code)
            {
                return UnhandledException;
            }

            // Any other code becomes a new fatal error with no exception, and Format gives it the
            // generic message. Because equality uses only Code, a code such as 14 that has a
            // static field but no check above still compares equal to that field.
            return new SetupError(code, true);
        }
    }
}
