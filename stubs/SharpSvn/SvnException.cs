// Stand-in for SharpSvn's exception types and SvnErrorCode (SharpSvn ships Windows-native binaries only). The
// errors come from the "svn: E160013: ..." lines Debian's svn / svnmucc print on stderr; the first listed error
// is the outermost, the last the root cause, as in Subversion's own error chain.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SharpSvn
{
    /// <summary>Subversion error codes (svn_error_codes.h); only the ones callers test are named.</summary>
    public enum SvnErrorCode
    {
        SVN_ERR_FS_NOT_FOUND = 160013,
        SVN_ERR_FS_NOT_FILE = 160017,
        SVN_ERR_FS_ALREADY_EXISTS = 160020,
        SVN_ERR_FS_LOCK_OWNER_MISMATCH = 160039,
        SVN_ERR_FS_UNSUPPORTED_FORMAT = 160043,
        SVN_ERR_CANCELLED = 200015,
    }

    public class SvnException : Exception
    {
        internal SvnException(SvnErrorCode code, string message, Exception inner) : base(message, inner) { SvnErrorCode = code; }

        public SvnErrorCode SvnErrorCode { get; }

        /// <summary>The innermost error of the chain.</summary>
        public Exception RootCause
        {
            get
            {
                Exception e = this;
                while (e.InnerException != null) e = e.InnerException;
                return e;
            }
        }

        internal bool ChainHas(Func<int, bool> test)
        {
            for (Exception e = this; e != null; e = e.InnerException)
                if (e is SvnException s && test((int)s.SvnErrorCode)) return true;
            return false;
        }

        internal static bool IsAuthCode(int c) => c == 170001 || c / 1000 == 215 || c / 1000 == 220 || c == 175013;

        /// <summary>A path (or URL) that does not exist: RA "URL non-existent" or FS "not found".</summary>
        internal bool IsNotFound => (int)SvnErrorCode == 170000 || SvnErrorCode == SvnErrorCode.SVN_ERR_FS_NOT_FOUND;

        /// <summary>The SharpSvn exception class for an error code (by Subversion's error categories).</summary>
        internal static SvnException Create(int code, string message, Exception inner)
        {
            var c = (SvnErrorCode)code;
            if (code == 200015) return new SvnOperationCanceledException(c, message, inner);
            if (code >= 160035 && code <= 160041) return new SvnFileSystemLockException(c, message, inner);
            if (code == 160016 || code == 160017) return new SvnFileSystemNodeTypeException(c, message, inner);
            if (code / 1000 == 160) return new SvnFileSystemException(c, message, inner);
            if (code == 175013) return new SvnRepositoryIOForbiddenException(c, message, inner);
            if (code == 170001 || code / 1000 == 215) return new SvnAuthenticationException(c, message, inner);
            if (code / 1000 == 220) return new SvnAuthorizationException(c, message, inner);
            if (new[] { 170, 175, 180, 210, 230 }.Contains(code / 1000)) return new SvnRepositoryIOException(c, message, inner);
            if (code < 100000) return new SvnSystemException(c, message, inner);
            return new SvnException(c, message, inner);
        }

        /// <summary>
        /// Builds the exception from the client's stderr. A failed target of lock, unlock, cat or info shows as a
        /// warning followed by the generic E200009, so that warning is the error. An authentication, authorization
        /// or forbidden error anywhere in the chain comes first: it means a server answered and refused.
        /// </summary>
        internal static SvnException FromStderr(string stderr)
        {
            var lines = Regex.Matches(stderr, @"^\S+: (?:warning: )?([EW])(\d{6}): (.*)$", RegexOptions.Multiline).Cast<Match>()
                .Select(m => (Warning: m.Groups[1].Value == "W", Code: int.Parse(m.Groups[2].Value), Message: m.Groups[3].Value.TrimEnd('\r'))).ToList();
            if (lines.Count == 0) return new SvnException(0, stderr.Trim(), null);
            int firstError = lines.FindIndex(x => !x.Warning), firstWarning = lines.FindIndex(x => x.Warning);
            var primary = lines.FindIndex(x => IsAuthCode(x.Code));
            if (primary < 0)
                primary = firstError < 0 ? 0 : lines[firstError].Code == 200009 && firstWarning >= 0 && firstWarning < firstError ? firstWarning : firstError;
            var chain = new List<(bool Warning, int Code, string Message)> { lines[primary] };
            chain.AddRange(lines.Where((x, i) => i != primary && !x.Warning));
            Exception inner = null;
            for (var i = chain.Count - 1; i >= 0; i--) inner = Create(chain[i].Code, chain[i].Message, inner);
            return (SvnException)inner;
        }
    }

    public class SvnOperationCanceledException : SvnException { internal SvnOperationCanceledException(SvnErrorCode c, string m, Exception i) : base(c, m, i) { } }
    public class SvnSystemException : SvnException { internal SvnSystemException(SvnErrorCode c, string m, Exception i) : base(c, m, i) { } }
    public class SvnAuthenticationException : SvnException { internal SvnAuthenticationException(SvnErrorCode c, string m, Exception i) : base(c, m, i) { } }
    public class SvnAuthorizationException : SvnException { internal SvnAuthorizationException(SvnErrorCode c, string m, Exception i) : base(c, m, i) { } }
    public class SvnFileSystemException : SvnException { internal SvnFileSystemException(SvnErrorCode c, string m, Exception i) : base(c, m, i) { } }
    public class SvnFileSystemLockException : SvnFileSystemException { internal SvnFileSystemLockException(SvnErrorCode c, string m, Exception i) : base(c, m, i) { } }
    public class SvnFileSystemNodeTypeException : SvnFileSystemException { internal SvnFileSystemNodeTypeException(SvnErrorCode c, string m, Exception i) : base(c, m, i) { } }
    public class SvnRepositoryIOException : SvnException { internal SvnRepositoryIOException(SvnErrorCode c, string m, Exception i) : base(c, m, i) { } }
    public class SvnRepositoryIOForbiddenException : SvnRepositoryIOException { internal SvnRepositoryIOForbiddenException(SvnErrorCode c, string m, Exception i) : base(c, m, i) { } }
}
