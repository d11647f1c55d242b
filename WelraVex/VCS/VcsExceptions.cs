using System;
using MessageType = WelraVex.Forms.CommitProgressForm.MessageType;

namespace WelraVex.VCS
{
    /// <summary>
    /// Stops an operation on purpose; AbortType is how the progress window ends (e.g. Error or
    /// Cancel). Message is empty unless one was given.
    /// </summary>
    internal class OperationAbortedException : Exception
    {
        private readonly string _message;

        public OperationAbortedException(MessageType abortType, string message = null) : base(message)
        {
            AbortType = abortType;
            _message = message;
        }

        public MessageType AbortType { get; }

        public override string Message => _message ?? string.Empty;
    }

    /// <summary>
    /// The user refused an untrusted server certificate. Thrown inside LibGit2Sharp's certificate
    /// callback, it comes back out as a UserCancelledException carrying this message, which is how
    /// callers tell it apart from a cancel.
    /// </summary>
    internal class CertificateRejectedException : Exception
    {
        public CertificateRejectedException() : base("The server certificate was rejected by the user.")
        {
        }
    }

    /// <summary>
    /// A script that could not be parsed.
    /// </summary>
    internal class InvalidScriptSyntaxException : Exception
    {
    }

    /// <summary>
    /// Marks an exception, found as the inner exception of a git failure, that the caller can
    /// recover from; such failures are passed on rather than reported.
    /// </summary>
    internal interface IRecoverableException
    {
    }
}
