namespace Passwords.Models {
    /// <summary>
    /// Kind of an item in the alpha group display
    /// </summary>
    public enum AlphaItemType {
        Password,
        GroupHeader
    }

    /// <summary>
    /// Item for alpha group display
    /// </summary>
    public class AlphaItem : Entity {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="password"></param>
        public AlphaItem(PasswordContract password) {
            // Fields are set directly, so construction raises no change notifications.
            this.password = password;
            this.itemType = AlphaItemType.Password;
        }
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="header"></param>
        public AlphaItem(string header) : base() {
            // A header item keeps Password null, and a password item keeps header null.
            this.header = header;
            this.itemType = AlphaItemType.GroupHeader;
        }

        /// <summary>
        /// Is the item a password?
        /// </summary>
        public bool IsPassword {
            get {
                return this.itemType == AlphaItemType.Password;
            }
        }

        #region ItemType

        private AlphaItemType itemType;
        /// <summary>
        /// Password or group-header
        /// </summary>
        public AlphaItemType ItemType {
            get { return this.itemType; }
            set {
                if (this.itemType != value) {
                    this.itemType = value;
                    OnPropertyChanged("ItemType");
                    // IsPassword is computed from ItemType, so its bindings need their own
                    // notification.
                    OnPropertyChanged("IsPassword");
                }
            }
        }
        #endregion

        #region Password
        private PasswordContract password;
        /// <summary>
        /// Password
        /// </summary>
        public PasswordContract Password {
            get { return this.password; }
            set {
                if (this.password != value) {
                    this.password = value;
                    OnPropertyChanged("Password");
                }
            }
        }
        #endregion

        #region Header
        private string header;
        /// <summary>
        /// Group Header
        /// </summary>
        public string Header {
            get {
                // Password items have no header and read as an empty string, never null.
                return header ?? string.Empty;
            }
            set {
                // The raw field is compared, so assigning an empty string over null still raises
                // Header even though the getter's result is unchanged.
                if (this.header != value) {
                    this.header = value;
                    OnPropertyChanged("Header");
                }
            }
        }
        #endregion

    }
}
