using System;

namespace TalleZa.Installer.Core
{
    /// <summary>An install step refused or failed; the message is for the user.</summary>
    public sealed class InstallException : Exception
    {
        /// <summary>Another edition already installed in the chosen folder.</summary>
        public InstallRecord OtherEdition;

        public InstallException(string message, Exception inner = null) : base(message, inner) { }
    }
}
