/*
 * Contract for a view that can persist its own settings through SaveSettings.
 */
namespace Passwords.Views
{
    public interface IConfigSetter
    {
        void SaveSettings();
    }
}
