/*
 * Declares an empty internal class with no members or behavior.
 */
namespace Passwords.Models {
    internal class IEntity {
    }
}
