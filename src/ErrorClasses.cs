/*
 * Two message-only exception types: one for manifest paths escaping the install directory, one for
 * manifest verification failures.
 */
using System;

namespace EagleInstaller
{
    class UpdaterFailureException : Exception
    {
        public UpdaterFailureException(string message) : base(message) { }
    }
    
    class ManifestSecurityException : Exception
    {
        public ManifestSecurityException(string message) : base(message) { }
    }
}
