using System;

namespace elnoTo.Exceptions
{
    /// <summary>A tag service could not be reached or gave an answer that cannot be read.</summary>
    class TaggingServerException : Exception
    {
        public TaggingServerException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Keeps the underlying failure as InnerException, so its type and stack trace reach
        /// whoever logs this exception.
        /// </summary>
        public TaggingServerException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
