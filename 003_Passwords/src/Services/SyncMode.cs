/*
 * Picks one of three modes for a Login session: sync, backup or restore.
 */
namespace Passwords.Services
{
    public enum SyncMode
    {
        Sync,
        Backup,
        Restore,
    }
}
