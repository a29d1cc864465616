/*
 * Holds one public constant, a base server URL string.
 */
namespace EagleInstaller
{
    public class CredentialManager
    {
        public const string ServerUrl = "https://downloads.example";
    }
}
