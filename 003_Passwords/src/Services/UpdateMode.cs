/*
 * Outcome of sending or deleting one password or category through the sync service.
 */
namespace Passwords.Services
{
    public enum UpdateMode
    {
        Unchanged,
        Modified,
        Rejected,
        Deleted,
        Timeout,
    }
}
