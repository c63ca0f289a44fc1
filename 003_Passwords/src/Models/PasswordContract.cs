/*
 * Data contract for a stored password entry, serialized under a fixed namespace with some members
 * renamed: TemplateId is written as CategoryType and CategoryIds as Categories. Template and
 * Fields are resolved through the attached ViewModel. Template looks up a category by TemplateId,
 * and Fields loads the stored fields from the view model's context on first access. Categories and
 * Fields are ObservableChildCollections created with this entry as their owner.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

using Passwords.ViewModels;

namespace Passwords.Models
{
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/PasswordsService")]
    public class PasswordContract : Entity
    {
        [IgnoreDataMember]
        public bool HasTemplate
        { 
            get 
            {
                return !string.IsNullOrEmpty(TemplateId);
            }
        }

        [IgnoreDataMember]
        public CategoryContract Template 
        {
            get
            {
                if(string.IsNullOrEmpty(TemplateId))
                {
                    return null;
                }

                // Returns null when there is no ViewModel, even if TemplateId is set, so
                // HasTemplate can be true while Template is null.
                return ViewModel == null ? null : ViewModel.FindCategory(TemplateId);
            }
            set
            {
                // Compares by reference against a fresh lookup, so assigning the category that is
                // already current raises nothing.
                if (value != Template)
                {
                    // Only the Id is stored; the category object itself is looked up again on each
                    // get.
                    TemplateId = value == null ? null : value.Id;
                    OnPropertyChanged("Template");
                }             
            }
        }

        public bool IsNew
        {
            get
            {
                return Guid == Guid.Empty;
            }
        }

        [DataMember]
        public Guid Guid { get; set; }
        
        [DataMember(Name = "CategoryType")]
        public string TemplateId { get; set; }

        [DataMember]
        public bool IsSynced { get; set; }

        /// <summary>
        /// The backing field itself is serialized, so deserialization bypasses the setter and
        /// raises no change.
        /// </summary>
        [DataMember(Name = "Name")]
        private string name;
        public string Name
        {
            get { return this.name; }
            set 
            {
                if (this.name != value)
                {
                    this.name = value;
                }

                // Unlike IsFavorite, Name raises PropertyChanged on every set, even when the value
                // does not change.
                OnPropertyChanged("Name");
            }
        }

        [DataMember(Name = "IsFavorite")]
        private bool isFavorite;
        public bool IsFavorite
        {
            get { return this.isFavorite; }
            set
            {
                if (this.isFavorite != value)
                {
                    this.isFavorite = value;
                    OnPropertyChanged("IsFavorite");
                }
            }
        }

        private ObservableChildCollection<CategoryContract> categories;
        [IgnoreDataMember]
        public ObservableChildCollection<CategoryContract> Categories
        {
            get
            {
                if (this.categories == null)
                {
                    // Created lazily on first access, never filled from serialized data.
                    this.categories = new ObservableChildCollection<CategoryContract>(this);
                }

                return this.categories;
            }
        }

        [DataMember]
        public DateTime Modified { get; set; }

        private ObservableChildCollection<FieldContract> fields;
        [IgnoreDataMember]
        public ObservableChildCollection<FieldContract> Fields
        {
            get
            {
                if (this.fields == null)
                {
                    this.fields = new ObservableChildCollection<FieldContract>(this);
                    // this.fields is assigned before LoadFields runs, so the Fields read inside
                    // LoadFields returns this collection instead of recursing.
                    LoadFields();
                }

                return this.fields;
            }
            // Replacing the collection does not reload it from the context.
            set { this.fields = value; }
        }

        [DataMember]
        public byte[] EncryptedDetails { get; set; }

        [DataMember(Name = "Categories")]
        public string[] CategoryIds { get; set; }

        public override string ToString()
        {
            return Name + ",  id=" + Guid.ToString();
        }

        /// <summary>
        /// Clears and refills with QuietMode on, so loading does not raise changes or mark the
        /// password modified. Nothing happens when ViewModel is null.
        /// </summary>
        public void LoadFields()
        {
            if (this.ViewModel != null)
            {
                ObservableChildCollection<FieldContract> collection = this.Fields;
                collection.QuietMode = true;
                collection.Clear();
                // Stored fields are keyed by the string form of Guid. A null result leaves the
                // collection empty.
                IEnumerable<FieldContract> storedFields = ViewModel.Context.ReadPasswordFields(Guid.ToString());
                if (storedFields != null)
                foreach (FieldContract contract in storedFields)
                {
                     collection.Add(contract);
                }
                collection.QuietMode = false;
            }
        }
    }
}
