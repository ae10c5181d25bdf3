/*
 * Carries a status, an error code and an optional body alongside the message; IsAuth is true
 * exactly when Status is 401.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography;

namespace TalleZa.Installer.Core
{
    /// <summary>The API rejected a request. IsAuth marks an expired/absent session.</summary>
    public sealed class ApiException : Exception
    {
        public int     Status;
        public string  Code;
        public J       Body;

        public ApiException(int status, string code, string message, J body = null)
            : base(message) { Status = status; Code = code; Body = body; }

        public bool IsAuth { get { return Status == 401; } }
    }
}
