namespace Passwords.Models {
    /// <summary>
    /// The main display mode of the application
    /// </summary>
    public enum AppDisplayMode {
        /// <summary>
        /// The default value of each enum here is its first member: Login, and Passwords below.
        /// </summary>
        Login,
        Passwords,
        Categories,
        Settings,
        EditPassword,
        ChangePassword,
        BackupAndRestore,
        Password,
        About
    }

    /// <summary>
    /// Display mode: Categories or favorites
    /// </summary>
    public enum DisplayMode {
        Passwords,
        Favorites,
        Categories,
        Search
    }
}
