using System;

namespace Obbeto.Civil.Services
{
    /// <summary>An anticipated, user-facing problem that should print to the command line
    /// rather than as an unexpected-failure dialog.</summary>
    public sealed class UserException : Exception
    {
        /// <summary>
        /// The message text is what the user sees, so phrase it for them.
        /// </summary>
        public UserException(string message) : base(message) { }
    }
}
