using System.ServiceModel;
using Passwords.DAL;

namespace Passwords.Models {
    public enum SyncDisplayMode {
        /// <summary>
        /// None is the first member and so the default for an unset SyncDisplayMode.
        /// </summary>
        None,
        Login,
        /// <summary>
        /// Wrong password displays  in details
        /// </summary>
        WrongPassword,
        /// <summary>
        /// Syncronization is in progress
        /// </summary>
        Synchronize
    }
}
