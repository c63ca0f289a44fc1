/*
 * Base class for data-contract models that raises property-change notifications, tracks a modified
 * flag and reports changes up to a Parent entity. OnPropertyChanged first calls the parent's
 * OnChildChanged. That raises ChildChanged with the child as the sender and marks the parent
 * modified the first time, raising the parent's own "IsModified" notification, which climbs
 * further up the same way.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using Passwords.ViewModels;

namespace Passwords.Models
{
    [DataContract]
    public class Entity : INotifyPropertyChanged
    {
        private bool isModified = false;

        [IgnoreDataMember]
        public bool IsModified
        {
            get { return this.isModified; }
            set { isModified = value; }
        }

        /// <summary>
        /// ViewModel and Parent are not serialized, so after deserialization they stay null until
        /// set again.
        /// </summary>
        [IgnoreDataMember]
        internal DataViewModel ViewModel;

        [IgnoreDataMember]
        internal Entity Parent;

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler ChildChanged;

        protected internal void OnPropertyChanged(string propertyName)
        {
            Entity parent = Parent;
            if (parent != null)
            {
                parent.OnChildChanged(this);
            }
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                // The flag is set only when something is subscribed to PropertyChanged; with no
                // listeners IsModified is left unchanged.
                IsModified = true;
                handler(this, new PropertyChangedEventArgs(propertyName));
            }      
        }

        protected void OnChildChanged(Entity child)
        {
            EventHandler handler = ChildChanged;
            if (handler != null)
            {
                handler(child, EventArgs.Empty);
            }

            // This guard makes the parent raise its "IsModified" notification only on the first
            // child change.
            if (!IsModified)
            {
                IsModified = true;
                OnPropertyChanged("IsModified");
            }
        }
    }
}
