/*
 * Describes one failure for the troubleshooter, exposing the innermost exception and its message.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using WelraVex.Extensions;

namespace WelraVex.Troubleshooting
{
    record State(
        ErrorContext Context,
        IWin32Window ParentWindow,
        Exception TopLevelException,
        AdditionalInformation Info = null,
        bool Retriable = true)
    {
        /// <summary>
        /// Both fields are computed once from TopLevelException at construction; a with-expression
        /// copies them, so changing TopLevelException in a copy leaves BaseException and Exceptions
        /// from the original.
        /// </summary>
        private readonly Exception innermost = TopLevelException.GetInnermostException();
        private readonly IEnumerable<Exception> exceptions = TopLevelException.GetAllExceptions(false);

        public Exception BaseException { get => innermost; }
        public IEnumerable<Exception> Exceptions { get => exceptions; }

        public string ErrorMessage { get => BaseException.Message; }
    }
}
