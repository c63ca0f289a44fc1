/*
 * An internal class that declares no members.
 */
namespace Passwords.Models
{
    internal class IsolatedFileStream
    {
    }
}
