using System.Threading;
using System.Threading.Tasks;

namespace WelraVex.Troubleshooting
{
    /// <summary>
    /// One troubleshooter: IsSupported says whether it applies to the input, Execute does the work.
    /// </summary>
    interface IModule<TIn, TOut>
    {
        bool IsSupported(TIn input);
        Task<TOut> Execute(TIn input, CancellationToken cancellationToken);
    }

    /// <summary>
    /// Outcome of one troubleshooter. Only Suggestion and Success results reach the user; the
    /// first Success ends the troubleshooting.
    /// </summary>
    enum Resolution
    {
        Unresolved,
        Suggestion,
        Success,
    }

    /// <summary>
    /// Where the error came from; picks the error dialog's heading.
    /// </summary>
    enum ErrorContext
    {
        Logger,
        VCS,
        Database,
        FileRead,
        FileWrite,
    }
}
