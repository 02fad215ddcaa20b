namespace Belnenex
{
    /// <summary>
    /// Named by CloudServer's using directive; the /api/Auth calls live in CloudServer itself.
    /// </summary>
    internal static class Auth
    {
    }
}
