/*
 * Names most of the sync contract's operations, with None = 0 as the default value.
 */
namespace Passwords.Services
{

    public enum ServiceState
    {
        None = 0,
        Login,
        Logout,
        GetPasswordCount,
        GetPassword,
        SendPassword,
        GetBackups,
        DeletePassword,
        GetPasswordHash,
        GetCategory,
        GetCategoryCount,
        SendCategory,
        DeleteCategory,
    }
}
