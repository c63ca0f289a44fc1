/*
 * Acts as the view model of a WPF password manager window: it lazily loads categories and
 * passwords from a DataContext, exposes them through change-notifying properties, and handles
 * routed commands that search, edit, save, delete and back up entries. Mode and selection setters
 * cascade into handlers. Setting AppDisplayMode or DisplayMode rebuilds edit lists and refills the
 * displayed password list, while SelectedPassword and EditCategory move change subscriptions to
 * the object they now point at. The shown list is kept as a source list plus a displayed
 * observable copy, and save and delete paths update both together with Favorites and the category
 * lists. Sync login crosses threads: GetSyncPassword blocks a worker until the UI-thread login
 * command raises SyncLoginCompleted.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Passwords.DAL;
using Passwords.Events;
using Passwords.Models;
using Passwords.Services;
using Passwords.Utils;
using System.Threading;
using System.Windows.Threading;
using System.ComponentModel;

namespace Passwords.ViewModels
{
  public partial class DataViewModel: ViewModelBase, IDisposable, IDataContext
  {
    /// <summary>
    /// A null context is rejected at once because the lazy loaders and save paths dereference it
    /// without further checks. Commands are bound during construction, so the instance handles
    /// routed commands as soon as it exists.
    /// </summary>
    public DataViewModel(DataContext context)
    {
      if(context == null)
        throw new ArgumentNullException("context");

      this.context = context;
      BindCommands();
    }

    /// <summary>
    /// Commands are unbound only while an application and its main window still exist.
    /// SuppressFinalize afterwards stops the finalizer from queueing another Dispose on the
    /// dispatcher.
    /// </summary>
    public void Dispose()
    {
      if(Application.Current != null)
        if(Window != null) // if Window == null, commands weren't bound to window.
          UnbindCommands();
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The finalizer hands Dispose to the application's dispatcher, because the main window it
    /// reads belongs to the UI thread.
    /// </summary>
    ~DataViewModel()
    {
      Application.Current?.Dispatcher.BeginInvoke(new Action(Dispose));
    }

    /// <summary>
    /// Read-only to the view. SearchText recomputes it after each change, so it is true exactly
    /// when the last assigned text was null or empty.
    /// </summary>
    public bool IsSearchEmpty
    {
      get {
        return isSearchEmpty;
      }
      private set {
        if(isSearchEmpty == value) 
          return; 
        isSearchEmpty = value; 
        OnPropertyChanged("IsSearchEmpty");
      }
    }

    public string SearchText 
    {
      get {
        // Null is reported as an empty string, so bindings and GetFilteredPasswords never receive
        // null, although the field itself may still hold null.
        return searchText ?? String.Empty;
      }
      set {
        if(searchText == value) 
          return; 
        searchText = value; 
        OnPropertyChanged("SearchText");
        // OnSearchTextChanged runs before IsSearchEmpty is updated. It may switch DisplayMode,
        // which can reassign SearchText re-entrantly, so IsSearchEmpty is derived from this call's
        // value last.
        OnSearchTextChanged();
        IsSearchEmpty = String.IsNullOrEmpty(value);
      }
    }

    /// <summary>
    /// Holds the generator opened for one field. OpenPasswordGenCommand and ClosePasswordGenCommand
    /// dispose the current instance before replacing or clearing it.
    /// </summary>
    public PasswordGenViewModel PasswordGen
    {
      get {
        return passwordGen;
      }
      private set {
        if(passwordGen == value) 
          return; 
        passwordGen = value; 
        OnPropertyChanged("PasswordGen");
      }
    }

    public bool IsPasswordGenVisible 
    {
      get {
        return isPasswordGenVisible;
      }
      set {
        if(isPasswordGenVisible == value) 
          return; 
        isPasswordGenVisible = value; 
        OnPropertyChanged("IsPasswordGenVisible");
        OnPasswordGenVisibleChanged();
      }
    }

    /// <summary>
    /// Assigning a context switches the sync indicator to Synchronize, which starts the ten-second
    /// timer through the SyncDisplayMode setter. Assigning null hides it by setting None.
    /// </summary>
    public SyncContext SyncContext
    {
      get {
        return syncContext;
      }
      set {
        if(syncContext == value)
          return;
        syncContext = value;
        OnPropertyChanged("SyncContext");
        if(value == null) {
          SyncDisplayMode = SyncDisplayMode.None;
        } else {
          SyncDisplayMode = SyncDisplayMode.Synchronize;
        }
      }
    }

    public SyncDisplayMode SyncDisplayMode
    {
      get {
        return syncDisplayMode;
      }
      set {
        if(syncDisplayMode == value)
          return;
        syncDisplayMode = value;
        OnPropertyChanged("SyncDisplayMode");
        // Entering Synchronize restarts the timer that drops the mode back to None after ten
        // seconds. Because of the equality guard, a repeated Synchronize does nothing here, which
        // is why UpdateProgress restarts the timer itself.
        if(value == SyncDisplayMode.Synchronize) {
          RestartSyncElapsedTimer();
        }
      }
    }

    /// <summary>
    /// Reads Application.Current.MainWindow, so it needs a current application; Dispose checks
    /// Application.Current before reading it.
    /// </summary>
    protected Window Window
    {
      get {
        return Application.Current.MainWindow;
      }
    }

    public FieldContract SelectedEditField
    {
      get {
        return selectedEditField;
      }
      set {
        if(selectedEditField == value)
          return;
        selectedEditField = value;
        OnPropertyChanged("SelectedEditField");
      }
    }

    public bool IsCategoryFocused
    {
      get {
        return isCategoryFocused;
      }
      set {
        if(isCategoryFocused == value)
          return;
        isCategoryFocused = value;
        OnPropertyChanged("IsCategoryFocused");
      }
    }

    /// <summary>
    /// DetermineUnlockedTemplate clears this as soon as a template is set and an edit field holds a
    /// value. It is true when there is no template or every edit field is empty.
    /// </summary>
    public bool IsTemplateUnlocked
    {
      get {
        return isTemplateUnlocked;
      }
      private set {
        if(isTemplateUnlocked == value)
          return;
        isTemplateUnlocked = value; 
        OnPropertyChanged("IsTemplateUnlocked");
      }
    }

    /// <summary>
    /// Driven from AppDisplayMode through GetMinWidthFromAppDisplayMode. It starts at 320, the
    /// value that function gives for Login, Passwords and Password.
    /// </summary>
    public double MinWidth
    {
      get {
        return minWidth;
      }
      private set {
        if(minWidth == value)
          return;
        minWidth = value;
        OnPropertyChanged("MinWidth");
      }
    }

    /// <summary>
    /// Proxies the selected password's Template. With no password selected the getter returns null,
    /// and a non-null assignment is not stored but still runs OnTemplateChanged and raises the
    /// notification.
    /// </summary>
    public CategoryContract Template
    {
      get {
        if(selectedPassword == null)
          return null;
        return selectedPassword.Template;
      }
      set {
        var oldTemplate = Template;
        if(oldTemplate != value) {
          if(selectedPassword != null)
            selectedPassword.Template = value;
          // OnTemplateChanged runs before the notification, so the category selection and
          // EditFields already match the new template when bindings re-read Template.
          OnTemplateChanged(oldTemplate);
          OnPropertyChanged("Template");
        }
      }
    }

    public AppSettings Settings
    {
      get {
        return App.Settings;
      }
    }

    public bool IsCategoryModified
    {
      get {
        return isCategoryModified;
      }
      // The flag is copied to the category being edited.
      private set {
        if(isCategoryModified == value)
          return;
        isCategoryModified = value;
        if(editCategory != null)
          editCategory.IsModified = value;
        OnPropertyChanged("IsCategoryModified");
      }
    }

    public DataContext Context
    {
      get {
        return context;
      }
    }

    /// <summary>
    /// OnSelectedCategoryChanged sets this from whether a category is selected. NewPasswordCommand
    /// uses that category's Id as the TemplateId of the new password.
    /// </summary>
    public bool IsNewPasswordEnabled
    {
      get {
        return isNewPasswordEnabled;
      }
      set {
        if(isNewPasswordEnabled == value)
          return;
        isNewPasswordEnabled = value;
        OnPropertyChanged("IsNewPasswordEnabled");
      }
    }

    /// <summary>
    /// Holds the collection returned by EditCategory.Fields (see CreateIndexedFields), so moves and
    /// removals made by the field commands act on that collection. SaveCategory copies its contents
    /// into TransferFields.
    /// </summary>
    public ObservableChildCollection<FieldContract> CategoryEditFields
    {
      get {
        return categoryEditFields;
      }
      private set {
        if(categoryEditFields == value)
          return;
        categoryEditFields = value;
        OnPropertyChanged("CategoryEditFields");
      }
    }

    /// <summary>
    /// Field list of the password being edited. It is built by DataUtil.GetEditFields on entering
    /// EditPassword mode, on a template change or on undo, written back by DataUtil.UpdateFields on
    /// save, and set to null when EditPassword mode is left.
    /// </summary>
    public ObservableChildCollection<FieldContract> EditFields
    {
      get {
        return editFields;
      }
      private set {
        if(editFields == value)
          return;
        editFields = value;
        OnPropertyChanged("EditFields");
      }
    }

    /// <summary>
    /// The notification precedes OnEditCategoryChanged, which moves the PropertyChanged
    /// subscription from the old category to the new one and resets IsCategoryModified.
    /// </summary>
    public CategoryContract EditCategory
    {
      get {
        return editCategory;
      }
      set {
        if(editCategory == value)
          return;
        var oldCategory = editCategory;
        editCategory = value;
        OnPropertyChanged("EditCategory");
        OnEditCategoryChanged(oldCategory);
      }
    }

    /// <summary>
    /// Selection list used while editing a password. It is built by SelectedCategory.GetCollection
    /// on entering EditPassword and reset to null whenever SelectedPassword changes.
    /// </summary>
    public ObservableCollection<SelectedCategory> SelectedCategories
    {
      get {
        return selectedCategories;
      }
      private set {
        if(selectedCategories == value)
          return;
        selectedCategories = value;
        OnPropertyChanged("SelectedCategories");
      }
    }

    public bool IsPasswordSelected
    {
      get {
        return selectedPassword != null;
      }
    }

    /// <summary>
    /// The getter creates the displayed collection on first read, so callers of this property never
    /// receive null.
    /// </summary>
    public IList<PasswordContract> SelectedPasswords
    {
      get {
        if(selectedPasswords == null)
          selectedPasswords = new ObservableCollection<PasswordContract>();
        return selectedPasswords;
      }
      // Invariant: the displayed selectedPasswords collection holds exactly the items of the
      // source list selectedPasswordsSource; the source is kept so ReorderPassword and the Passwords
      // display mode can refill from it.
      private set {
        // When value is assigned, fill SelectedPasswords with value to maintain the following invariant:
        // - SelectedPasswords.Contains(p) is true if and only if selectedPasswordsSource.Contains(p) is true
        if(selectedPasswordsSource == value)
          return;
        selectedPasswordsSource = value;
        // Reading SelectedPasswords here creates the display collection if needed, so Fill has a
        // target; the source value itself, which may be null, is passed on to Fill.
        var target = SelectedPasswords;
        if(target != null)
          selectedPasswords.Fill(value);
      }
    }

    /// <summary>
    /// Follows SelectedCategory only when AutoChangeCurrentCategory allows it. In Passwords app
    /// mode with a list other than Categories, it keeps its previous value.
    /// </summary>
    public CategoryContract CurrentCategory
    {
      get {
        return currentCategory;
      }
      set {
        if(currentCategory == value)
          return;
        currentCategory = value;
        OnPropertyChanged("CurrentCategory");
      }
    }

    public CategoryContract SelectedCategory
    {
      get {
        return selectedCategory;
      }
      set {
        // The original name is captured before the equality check, so reassigning the same
        // category still resets the name that SaveCategoryCommand passes to DataUtil.SaveCategory.
        originalCategoryName = value != null ? value.Name : string.Empty;
        if(selectedCategory == value)
          return;
        var oldCategory = selectedCategory;
        selectedCategory = value;
        // The change handler runs before the notification, so DisplayMode and SelectedPasswords
        // already reflect the new category when the view reacts.
        OnSelectedCategoryChanged(oldCategory);
        OnPropertyChanged("SelectedCategory");
        if(AutoChangeCurrentCategory())
          CurrentCategory = value;
      }
    }

    public PasswordContract SelectedPassword
    {
      get {
        return selectedPassword;
      }
      set {
        // Captured before the equality check, as for SelectedCategory; OnSelectedPasswordChanged
        // records it again from the new password's name.
        originalPasswordName = value != null ? value.Name : string.Empty;
        if(selectedPassword == value)
          return;
        var oldPassword = selectedPassword;
        // IsPasswordSelected is computed, so its notification is raised only when the selection
        // switches between null and non-null.
        var oldIsPasswordSelected = IsPasswordSelected;
        selectedPassword = value;
        OnPropertyChanged("SelectedPassword");
        OnSelectedPasswordChanged(oldPassword);
        if(oldIsPasswordSelected != IsPasswordSelected)
          OnPropertyChanged("IsPasswordSelected");
      }
    }

    /// <summary>
    /// The first read triggers LoadPasswords, which also fills Favorites and links passwords into
    /// the category lists; reading Favorites first has the same effect.
    /// </summary>
    public ObservableCollection<PasswordContract> Passwords
    {
      get {
        if(passwords == null)
          LoadPasswords();
        return passwords;
      }
    }

    public IList<PasswordContract> Favorites
    {
      get
      {
        if(favorites == null)
          LoadPasswords();
        return favorites;
      }
    }

    /// <summary>
    /// Built on first read from the categories whose IsTemplate is set at that moment, and cached
    /// afterwards.
    /// </summary>
    public ObservableCollection<CategoryContract> Templates
    {
      get {
        if(templates == null) {
          templates = new ObservableCollection<CategoryContract>(Categories.Where(c => c.IsTemplate));
        }
        return templates;
      }
    }

    /// <summary>
    /// Loaded lazily from the context by id. Ids that ReadCategory resolves to null are skipped,
    /// and each category is inserted at its sorted position by SortInto.
    /// </summary>
    public ObservableCollection<CategoryContract> Categories
    {
      get {
        if(categories == null) {
          categories = new ObservableCollection<CategoryContract>();
          var categoryIds = context.ReadCategoryIds();
          if(categoryIds != null) {
            foreach(var categoryId in categoryIds) {
              var category = ReadCategory(categoryId);
              if(category != null)
                categories.SortInto(category);
            }
          }
        }
        return categories;
      }
    }

    /// <summary>
    /// Wraps context.ReadCategory and sets this view model as ViewModel on the category and on
    /// every one of its transfer fields. An id that is not found returns null unchanged.
    /// </summary>
    public CategoryContract ReadCategory(string categoryId)
    {
      var category = context.ReadCategory(categoryId);
      if(category != null) {
        category.ViewModel = this;
        var transfers = category.TransferFields;
        if(transfers != null) {
          foreach(var field in transfers) {
            field.ViewModel = this;
          }
        }
      }
      return category;
    }

    /// <summary>
    /// OnAppDisplayModeChanged runs before the notification and receives the old mode. It tears
    /// down the state of the mode being left and builds the state of the new one.
    /// </summary>
    public AppDisplayMode AppDisplayMode
    {
      get {
        return appDisplayMode;
      }
      set {
        if(appDisplayMode == value)
          return;
        var oldMode = appDisplayMode;
        appDisplayMode = value;
        OnAppDisplayModeChanged(oldMode);
        OnPropertyChanged("AppDisplayMode");
      }
    }

    /// <summary>
    /// The notification precedes OnDisplayModeChanged, which resets search state and refills
    /// SelectedPasswords for the list this mode shows.
    /// </summary>
    public DisplayMode DisplayMode
    {
      get {
        return displayMode;
      }
      set {
        if(displayMode == value)
          return;
        var oldMode = displayMode;
        displayMode = value;
        OnPropertyChanged("DisplayMode");
        OnDisplayModeChanged(oldMode);
      }
    }

    public bool IsCategoryListVisible
    {
      get {
        return isCategoryListVisible;
      }
      set {
        if(isCategoryListVisible == value)
          return;
        isCategoryListVisible = value;
        OnPropertyChanged("IsCategoryListVisible");
      }
    }

    /// <summary>
    /// Raised at the end of OnAppDisplayModeChanged, after mode-specific state and MinWidth have
    /// been updated.
    /// </summary>
    public event EventHandler AppDisplayModeChanged;
    /// <summary>
    /// Raised by OnSyncLoginCompleted. GetSyncPassword subscribes a one-shot handler to it while it
    /// waits for the user.
    /// </summary>
    public event EventHandler<SyncPasswordEventArgs> SyncLoginCompleted;

    // commands
    
    private void BindCommands()
    {
      // The first six commands go through a BindCommand overload that takes execute and
      // can-execute handlers separately, with null for can-execute. The rest are passed as ready
      // CommandBinding objects, several of which have a can-execute check.
      BindCommand(Commands.CopyValue, CopyValue, null);
      BindCommand(Commands.OpenPasswordGen, OpenPasswordGenCommand, null);
      BindCommand(Commands.ClosePasswordGen, ClosePasswordGenCommand, null);
      BindCommand(Commands.CancelSearch, CancelSearch, null);
      BindCommand(Commands.BeginSearch, BeginSearch, null);
      BindCommand(BackupCommands.Backup, BackupCommand, null);
      // CanModifyPassword gates delete, edit and view, so those commands are disabled while no
      // password is selected.
      BindCommand(new CommandBinding(Commands.DeletePasswordCommand, DeletePasswordCommand, CanModifyPassword));
      BindCommand(new CommandBinding(Commands.ToggleFaveCommand, ToggleFaveCommand));
      BindCommand(new CommandBinding(Commands.EditPasswordCommand, EditPasswordCommand, CanModifyPassword));
      BindCommand(new CommandBinding(Commands.NewPasswordCommand, NewPasswordCommand));
      BindCommand(new CommandBinding(Commands.SavePasswordCommand, SavePasswordCommand, CanSavePassword));
      BindCommand(new CommandBinding(Commands.UndoPasswordCommand, UndoPasswordCommand, CanUndoPassword));
      BindCommand(new CommandBinding(Commands.CancelPasswordCommand, CancelPasswordCommand));
      BindCommand(new CommandBinding(Commands.FieldUpCommand, FieldUpCommand, IsFieldUpEnabled));
      BindCommand(new CommandBinding(Commands.FieldDownCommand, FieldDownCommand, IsFieldDownEnabled));
      BindCommand(new CommandBinding(Commands.SaveCategoryCommand, SaveCategoryCommand, CanSaveCategory));
      BindCommand(new CommandBinding(Commands.UndoCategoryCommand, UndoCategoryCommand, CanUndoCategory));
      // Shares the undo handler but has no can-execute check, so it stays enabled without pending
      // changes. In that case the handler just returns to Passwords mode.
      BindCommand(new CommandBinding(Commands.UndoEditCategoryCommand, UndoCategoryCommand));
      BindCommand(new CommandBinding(Commands.DeleteCategoryCommand, DeleteCategoryCommand, CanDeleteCategory));
      BindCommand(new CommandBinding(Commands.NewCategoryCommand, NewCategoryCommand, CanAddCategory));
      BindCommand(new CommandBinding(Commands.NewFieldCommand, NewFieldCommand, CanAddTemplateField));
      BindCommand(new CommandBinding(Commands.DeleteFieldCommand, DeleteFieldCommand));
      BindCommand(new CommandBinding(Commands.ViewPasswordCommand, ViewPasswordCommand, CanModifyPassword));
      BindCommand(new CommandBinding(Commands.PasswordsCommand, PasswordsCommand));
      BindCommand(new CommandBinding(Commands.CategoriesCommand, CategoriesCommand));
      BindCommand(new CommandBinding(Commands.RemoveFieldCommand, RemoveFieldCommand));
      BindCommand(new CommandBinding(Commands.AddFieldCommand, AddFieldCommand));
      BindCommand(new CommandBinding(Commands.DeleteCategoryItemCommand, DeleteCategoryItemCommand));
      BindCommand(new CommandBinding(Commands.SyncLoginCommand, SyncLoginCommand));
      BindCommand(new CommandBinding(Commands.ClearSyncPasswordErrorCommand, ClearSyncPasswordErrorCommand));
    }

    /// <summary>
    /// Copies the value of the field passed as the command parameter to the clipboard. Other
    /// parameters are ignored, but the event is still marked handled.
    /// </summary>
    private void CopyValue(object sender, ExecutedRoutedEventArgs e)
    {
      e.Handled = true;
      var field = e.Parameter as FieldContract;
      if(field != null)
        Clipboard.SetText(field.Value);
    }

    private void BeginSearch(object sender, ExecutedRoutedEventArgs e)
    {
      e.Handled = true;
      // Passing through Passwords makes the next assignment a real change, so OnDisplayModeChanged
      // runs again. The intermediate Passwords step also clears SearchText, so the restarted
      // search begins with an empty filter that matches every password.
      if(DisplayMode == Models.DisplayMode.Search)
        DisplayMode = Models.DisplayMode.Passwords;
      DisplayMode = Models.DisplayMode.Search;
    }

    private void CancelSearch(object sender, ExecutedRoutedEventArgs e)
    {
      e.Handled = true;
      DisplayMode = Models.DisplayMode.Passwords;
    }

    /// <summary>
    /// An open generator is disposed first. The field comes from the DataContext of the element
    /// that raised the command; if it is not a FieldContract, the generator stays closed.
    /// </summary>
    private void OpenPasswordGenCommand(object sender, ExecutedRoutedEventArgs e)
    {
      e.Handled = true;
      if(PasswordGen != null) {
        PasswordGen.Dispose();
        PasswordGen = null;
      }
      var field = (e.OriginalSource as FrameworkElement).DataContext as FieldContract;
      if(field != null) {
        PasswordGen = new PasswordGenViewModel {
          Password = field.Value,
          Field = field
        };
        IsPasswordGenVisible = true;
      }
    }

    private void ClosePasswordGenCommand(object sender, ExecutedRoutedEventArgs e)
    {
      var gen = PasswordGen;

      // The generated password is written back only when the parameter equals the string "true".
      // Any other parameter closes and disposes the generator without touching the field.
      if(Object.Equals("true", e.Parameter) && gen != null) {
        gen.Field.Value = gen.Password;
      }

      e.Handled = true;
      IsPasswordGenVisible = false;
      if(gen != null)
        gen.Dispose();
      PasswordGen = null;
    }

    private void IsFieldUpEnabled(object sender, CanExecuteRoutedEventArgs e)
    {
      e.Handled = true;
      // Disable up-button if first item is selected or no item selected
      var selectedField = selectedEditField;
      var fieldCollection = CategoryEditFields;
      // IndexOf returns -1 for a field not in the collection, which also fails the
      // greater-than-zero test.
      e.CanExecute = selectedField != null && fieldCollection != null &&
        fieldCollection.IndexOf(selectedField) > 0;
    }

    private void IsFieldDownEnabled(object sender, CanExecuteRoutedEventArgs e)
    {
      e.Handled = true;
      // Disable down-button if last item is selected or no item selected
      var selectedField = selectedEditField;
      var fieldCollection = CategoryEditFields;
      // For a field missing from a non-empty list, IndexOf gives -1, which passes this test.
      // FieldDownCommand checks the index again before moving anything.
      e.CanExecute = selectedField != null && fieldCollection != null &&
        fieldCollection.IndexOf(selectedField) < fieldCollection.Count - 1;
    }

    /// <summary>
    /// After confirmation, builds a backup through the current SyncContext. It is stamped with the
    /// machine name, device id, local time and the context's password hash, and saved in Saved
    /// state. Without a current sync context nothing happens.
    /// </summary>
    private void BackupCommand(object sender, ExecutedRoutedEventArgs e)
    {
      e.Handled = true;
      var caption = AppResources.MsgBackupPasswords;
      var label = AppResources.BackupBtn;
      if(MessageBox.Show(caption, label, MessageBoxButton.OKCancel) == MessageBoxResult.OK) {
        var currentContext = SyncContext.Current;
        if(currentContext != null) {
          var backup = currentContext.CreateNewBackup(Guid.NewGuid(), currentContext.DeviceId);
          backup.Name = Environment.MachineName;
          backup.DeviceId = currentContext.DeviceId;
          backup.DateCreated = DateTime.Now;
          backup.State = BackupState.Saved;
          backup.PasswordHash = Context.PasswordHash;
          // CreateBackupCategory fills TransferFields from Fields, and CreateBackupPassword runs
          // ServiceUtil.EncryptFields with the context's Aes key. Both return the same instance
          // they received, so the backup lists reference the loaded objects.
          backup.Categories = new ObservableCollection<CategoryContract>(Categories.Select(c=>CreateBackupCategory(c)));
          backup.Passwords = new ObservableCollection<PasswordContract>(Passwords.Select(p=>CreateBackupPassword(p)));
          currentContext.SaveBackup(backup, BackupState.Saved);
        }
      }
    }

    private PasswordContract CreateBackupPassword(PasswordContract password)
    {
      ServiceUtil.EncryptFields(password, Context.Aes);
      return password;
    }

    private CategoryContract CreateBackupCategory(CategoryContract c)
    {
      c.TransferFields = c.Fields.ToArray();
      return c;
    }

    /// <summary>
    /// Example: a selected field at index 2 gives newIndex 1 and Move(2, 1). A field at index 0
    /// gives -1, and a field missing from the list gives -2, so nothing moves in either case.
    /// </summary>
    private void FieldUpCommand(object sender, ExecutedRoutedEventArgs e)
    {
      var selectedField = selectedEditField;
      var fieldCollection = categoryEditFields;
      if(selectedField != null && fieldCollection != null) {
        var newIndex = fieldCollection.IndexOf(selectedField) - 1;
        if(newIndex >= 0)
          fieldCollection.Move(newIndex + 1, newIndex);
      }
    }

    /// <summary>
    /// Moves down only when the field is present and not last. In a list of three fields, index 1
    /// moves to 2, while index 2 stays.
    /// </summary>
    private void FieldDownCommand(object sender, ExecutedRoutedEventArgs e)
    {
      var selectedField = selectedEditField;
      var fieldCollection = categoryEditFields;
      if(selectedField != null && fieldCollection != null) {
        var oldIndex = fieldCollection.IndexOf(selectedField);
        if(oldIndex >= 0 && oldIndex < fieldCollection.Count - 1)
          fieldCollection.Move(oldIndex, oldIndex + 1);
      }
    }

    /// <summary>
    /// Removes the field bound to the originating element from the category edit list, but only
    /// while an edit category exists. GetFieldContract marks the event handled even when no field
    /// is found.
    /// </summary>
    private void DeleteFieldCommand(object sender, ExecutedRoutedEventArgs e)
    {
      var field = GetFieldContract(e);
      if(field != null && categoryEditFields != null && editCategory != null) {
        categoryEditFields.Remove(field);
      }
    }

    /// <summary>
    /// New fields are numbered from the current count, so with three fields the next one is named
    /// "Field 4". Because only the count is used, deleting "Field 1" from three and adding again
    /// produces a second "Field 3". The new field is selected so the up and down commands act on
    /// it.
    /// </summary>
    private void NewFieldCommand(object sender, ExecutedRoutedEventArgs e)
    {
      var editFields = categoryEditFields;
      var newCategory = editCategory;
      if(editFields != null && newCategory != null) {
        var name = "Field " + (categoryEditFields.Count + 1);
        var field = new FieldContract {
          Id = Guid.NewGuid().ToString(),
          InputScope = PhoneInputScopeNameValue.Default,
          Name = name,
          ViewModel = this
        };
        editFields.Add(field);
        SelectedEditField = field;
      }
    }

    /// <summary>
    /// Marks the event handled and returns the DataContext of the originating element when it is a
    /// FieldContract; otherwise it returns null.
    /// </summary>
    private static FieldContract GetFieldContract(RoutedEventArgs e)
    {
      e.Handled = true;
      var source = e.OriginalSource as FrameworkElement;
      return (source != null ? source.DataContext : null) as FieldContract;
    }

    /// <summary>
    /// Discards edits by copying the stored values back over the selected object. A password
    /// flagged IsNew is deleted instead, and the final assignment of null clears whatever neighbour
    /// DeletePassword selected.
    /// </summary>
    private void CancelPasswordCommand(object sender, ExecutedRoutedEventArgs e)
    {
      e.Handled = true;
      var oldPassword = selectedPassword;
      if(oldPassword != null) {
        var storedPassword = context.ReadPassword(oldPassword.Guid.ToString());
        if(storedPassword != null)
          DataUtil.CopyFrom(oldPassword, storedPassword);
        if(oldPassword.IsNew) {
          DeletePassword(oldPassword);
          oldPassword = null;
        }
        // The mode is left before the selection is restored, so the EditPassword teardown in
        // OnAppDisplayModeChanged clears EditFields first.
        AppDisplayMode = Models.AppDisplayMode.Passwords;
        SelectedPassword = oldPassword;
      }
    }

    /// <summary>
    /// A saved password gets its stored values and fields back. Otherwise the object takes the
    /// values of a blank PasswordContract and its fields are cleared. EditFields is rebuilt
    /// afterwards in both cases.
    /// </summary>
    private void UndoPasswordCommand(object sender, ExecutedRoutedEventArgs e)
    {
      e.Handled = true;
      var password = selectedPassword;
      if(password != null && password.IsNew == false) {
        var storedPassword = context.ReadPassword(password.Guid.ToString());
        if(storedPassword != null)
          DataUtil.CopyFrom(password, storedPassword);
        password.LoadFields();
        // Reassigning the same object only refreshes originalPasswordName; the setter's equality
        // check stops any notification.
        SelectedPassword = password;
      } else {
        var blankPassword = new PasswordContract();
        DataUtil.CopyFrom(password, blankPassword);
        password.Fields.Clear();
        SelectedPassword = password;
      }
      EditFields = selectedPassword != null ? DataUtil.GetEditFields(selectedPassword, this) : null;
    }

    private void SaveCategoryCommand(object sender, ExecutedRoutedEventArgs e)
    {
      e.Handled = true;
      // Passes the name captured when the category became the edit or selected category. Clearing
      // previousCategory afterwards stops UndoCategoryCommand from later restoring the category
      // that was edited before NewCategoryCommand.
      SaveCategory(editCategory, originalCategoryName);
      previousCategory = null;
    }

    /// <summary>
    /// Copies the edited field list into TransferFields, then hands the category to
    /// DataUtil.SaveCategory together with the name it had before editing.
    /// </summary>
    public void SaveCategory(CategoryContract category, string originalName)
    {
      IsCategoryFocused = false;
      if(category != null && categoryEditFields != null) {
        category.TransferFields = categoryEditFields.ToArray();
      }

      category.ViewModel = this;
      DataUtil.SaveCategory(category, this, originalName);
      // Through the setter, clearing the flag also writes false into EditCategory.IsModified.
      IsCategoryModified = false;
    }

    private void DeleteCategoryCommand(object sender, ExecutedRoutedEventArgs e)
    {
      e.Handled = true;
      // CanDeleteCategory already requires a stored Id and no passwords; the user must also
      // confirm.
      var category = editCategory;
      if(category != null &&
        MessageBox.Show(AppResources.MsgDeleteCategory, AppResources.DeleteBtn, MessageBoxButton.OKCancel) == MessageBoxResult.OK) {
        DeleteCategory(category);
      }
    }

    private void NewCategoryCommand(object sender, ExecutedRoutedEventArgs e)
    {
      e.Handled = true;
      // The current edit category is remembered so that undoing the new category can return to it.
      previousCategory = editCategory;
      AddCategory();
      // Set after AddCategory because assigning EditCategory resets the flag to false. Setting it
      // enables undo and save (save also needs a name) and disables another New until the edit
      // ends.
      IsCategoryModified = true;
      IsCategoryFocused = true;
    }

    private void UndoCategoryCommand(object sender, ExecutedRoutedEventArgs e)
    {
      e.Handled = true;
      IsCategoryFocused = false;
      if(IsCategoryModified) {
        var category = editCategory;
        if(category != null) {
          // IsNew is read before DataUtil.UndoCategory, so the choice to return to
          // previousCategory uses the state before undo.
          var isNew = category.IsNew;
          DataUtil.UndoCategory(category, this);
          // CategoryEditFields is pointed again at the category's Fields after the undo.
          CreateIndexedFields();
          IsCategoryModified = false;
          if(isNew) {
            // Restore previous edit category
            EditCategory = previousCategory;
          }
          previousCategory = null;
        }
      } else {
        // no changes, simply cancel edit mode
        AppDisplayMode = Models.AppDisplayMode.Passwords;
      }
    }

    /// <summary>
    /// Writes the edit fields into the password, saves it under the name it had before editing, and
    /// returns to Passwords mode with the same object selected. IsNew is read before saving; for a
    /// new password with a template, that template becomes the selected category, so the list shown
    /// afterwards is that category's.
    /// </summary>
    private void SavePasswordCommand(object sender, ExecutedRoutedEventArgs e)
    {
      e.Handled = true;
      var password = selectedPassword;
      if(password != null) {
        var isNewPassword = password.IsNew;
        password.ViewModel = this;
        var template = password.Template;
        DataUtil.UpdateFields(password, editFields);
        SavePassword(password, originalPasswordName);
        if(template != null) {
          if(isNewPassword) {
            // when we save a new password, make sure we proceed to the list of passwords for this template
            SelectedCategory = template;
          }
        }
        AppDisplayMode = Models.AppDisplayMode.Passwords;
        SelectedPassword = password;
        IsCategoryModified = false;
      }
    }

    /// <summary>
    /// Chooses the category ids to apply. When the edit-time selection list exists, the template's
    /// entry is forced on and the ticked entries are used; otherwise the password's current
    /// CategoryIds are reused. The password is then written and repositioned.
    /// </summary>
    public void SavePassword(PasswordContract password, string originalName)
    {
      var template = password.Template;
      if(selectedCategories != null) {
        if(template != null) {
          var selectedCategory = selectedCategories.FirstOrDefault(c => c.Category == template);
          if(selectedCategory != null)
            selectedCategory.IsSelected = true;
        }
        DataUtil.UpdateCategories(password, this, selectedCategories
          .Where(c => c.IsSelected)
          .Select(c => c.Category.Id)
          .ToArray());
      } else {
        DataUtil.UpdateCategories(password, this, password.CategoryIds);
      }

      // CategoryIds is overwritten with the ids of all categories after UpdateCategories has used
      // the chosen ones; SavePassword then rebuilds them from the password's Categories and writes
      // the fields as well.
      password.CategoryIds = Categories.Select(c => c.Id).ToArray();
      context.SavePassword(password, false, true);
      ReorderPassword(password, originalName);
    }

    private void SavePasswordInternal(PasswordContract password, string originalName)
    {
      var template = password.Template;
      if(template != null) {
        var selectedCategory = selectedCategories.FirstOrDefault(c => c.Category == template);
        if(selectedCategory != null)
          selectedCategory.IsSelected = true;
      }

      if(selectedCategories != null)
        DataUtil.UpdateCategories(password, this, selectedCategories.Where(c => c.IsSelected).Select(c => c.Category.Id).ToArray());

      password.CategoryIds = Categories.Select(c => c.Id).ToArray();
      context.SavePassword(password, false, true);
      ReorderPassword(password, originalName);
    }

    /// <summary>
    /// First inserts the password into the displayed list when its source list holds it but the
    /// display does not. If the name changed, it is reordered in Passwords, in each of its
    /// categories and in the displayed list, with the old name passed along.
    /// </summary>
    private void ReorderPassword(PasswordContract password, string originalName)
    {
      if(selectedPasswordsSource != null && selectedPasswordsSource.Contains(password) && !selectedPasswords.Contains(password))
        selectedPasswords.SortInto(password);

      if(password.Name != originalName) {
        this.Passwords.Reorder(password, originalName);
        foreach(var c in password.Categories) {
          c.Passwords.Reorder(password, originalName);
        }
        if(selectedPasswords.Contains(password))
          selectedPasswords.Reorder(password, originalName);
      }
    }

    private void CanAddTemplateField(object sender, CanExecuteRoutedEventArgs e)
    {
      e.Handled = true;
      e.CanExecute = editCategory != null;
    }

    /// <summary>
    /// Saving needs pending changes and a non-empty name on the edit category.
    /// </summary>
    private void CanSaveCategory(object sender, CanExecuteRoutedEventArgs e)
    {
      e.Handled = true;
      e.CanExecute = isCategoryModified && editCategory != null && !String.IsNullOrEmpty(editCategory.Name);
    }

    private void CanUndoCategory(object sender, CanExecuteRoutedEventArgs e)
    {
      e.Handled = true;
      e.CanExecute = isCategoryModified;
    }

    private void CanAddCategory(object sender, CanExecuteRoutedEventArgs e)
    {
      e.Handled = true;
      // Blocked while an edit is pending, since NewCategoryCommand would overwrite
      // previousCategory.
      e.CanExecute = !IsCategoryModified;
    }

    private void CanDeleteCategory(object sender, CanExecuteRoutedEventArgs e)
    {
      e.Handled = true;
      // A category can be deleted only when it has a non-empty Id and no password belongs to it.
      e.CanExecute = editCategory != null && editCategory.Passwords.Count == 0 && !String.IsNullOrEmpty(editCategory.Id);
    }

    private void CanModifyPassword(object sender, CanExecuteRoutedEventArgs e)
    {
      e.Handled = true;
      e.CanExecute = selectedPassword != null;
    }

    private void CanUndoPassword(object sender, CanExecuteRoutedEventArgs e)
    {
      e.Handled = true;
      // Undo is offered only for passwords that are not new.
      e.CanExecute = selectedPassword != null && !selectedPassword.IsNew;
    }

    private void CanSavePassword(object sender, CanExecuteRoutedEventArgs e)
    {
      e.Handled = true;
      // Saving requires a selected password with a non-empty name and a template.
      e.CanExecute = selectedPassword != null && !String.IsNullOrEmpty(selectedPassword.Name) && selectedPassword.HasTemplate;
    }

    private void NewPasswordCommand(object sender, ExecutedRoutedEventArgs e)
    {
      e.Handled = true;
      originalPasswordName = string.Empty;
      // The template comes from the selected category, or is empty when none is selected.
      var password = new PasswordContract {
        TemplateId = selectedCategory != null ? selectedCategory.Id : String.Empty,
        ViewModel = this,
        Name = AppResources.NewPasswordName
      };
      // Added with Add rather than SortInto, so the entry sits at the end of Passwords until a
      // save with a changed name reorders it.
      this.Passwords.Add(password);
      SelectedPassword = password;
      // Selecting the new password drops the checkboxes; when already editing, the unchanged mode
      // would not rebuild them, so the mode is entered again.
      if(AppDisplayMode == Models.AppDisplayMode.EditPassword)
        OnAppDisplayModeChanged(AppDisplayMode);
      AppDisplayMode = Models.AppDisplayMode.EditPassword;
      // After the mode switch has built SelectedCategories for the new password, the entry for the
      // current category is ticked so the password joins it.
      if(selectedCategory != null) {
        var selected =
          selectedCategories.FirstOrDefault(c => c.Category == selectedCategory);
        if(selected != null)
          selected.IsSelected = true;
      }
    }

    private void DeleteCategoryItemCommand(object sender, ExecutedRoutedEventArgs e)
    {
      e.Handled = true;
      // Deletes the category bound to the originating element without a confirmation prompt.
      var item = e.OriginalSource as FrameworkElement;
      var category = (item != null) ? item.DataContext as CategoryContract : null;
      if(category != null) {
        DeleteCategory(category);
      }
    }

    private void ClearSyncPasswordErrorCommand(object sender, ExecutedRoutedEventArgs e)
    {
      // Returns from the wrong-password display to the login prompt so the user can try again.
      SyncDisplayMode = SyncDisplayMode.Login;
    }

    private void SyncLoginCommand(object sender, ExecutedRoutedEventArgs e)
    {
      e.Handled = true;
      var passwordBox = e.Parameter as PasswordBox;
      // Compares a hash of the entered password with the Checksum set by GetSyncPassword. On a
      // mismatch only the display changes, and the waiting caller keeps waiting.
      if(passwordBox != null && !DALUtil.IsEqual(Checksum, DALUtil.ComputeHash(passwordBox.SecurePassword))) {
        SyncDisplayMode = Models.SyncDisplayMode.WrongPassword;
      } else {
        // On a match, or when the parameter is not a PasswordBox, the prompt is closed and
        // SyncLoginCompleted passes the password, or null, to the waiter.
        if(SyncDisplayMode == SyncDisplayMode.Login)
          SyncDisplayMode = SyncDisplayMode.None;
        OnSyncLoginCompleted(passwordBox != null ? passwordBox.SecurePassword : null);
      }
      // The box is cleared on both paths, after its SecurePassword has been read.
      if(passwordBox != null)
        passwordBox.Clear();
    }

    private void AddFieldCommand(object sender, ExecutedRoutedEventArgs e)
    {
      e.Handled = true;
      var field = new FieldContract {
        ViewModel = this,
        Name = AppResources.CustomFieldName,
        IsCustom = true,
        Id = Guid.NewGuid().ToString()
      };
      // EditFields must exist, which it does in EditPassword mode.
      EditFields.Add(field);
    }

    private void RemoveFieldCommand(object sender, ExecutedRoutedEventArgs e)
    {
      e.Handled = true;
      var field = (e.OriginalSource as FrameworkElement).DataContext as FieldContract;
      if(field != null) {
        // Custom fields are removed from the edit list; other fields stay and only have their
        // value cleared.
        if(field.IsCustom)
          EditFields.Remove(field);
        else
          field.Value = String.Empty;
      }
    }

    private void CategoriesCommand(object sender, ExecutedRoutedEventArgs e)
    {
      e.Handled = true;
      AppDisplayMode = Models.AppDisplayMode.Categories;
    }

    private void PasswordsCommand(object sender, ExecutedRoutedEventArgs e)
    {
      e.Handled = true;
      AppDisplayMode = Models.AppDisplayMode.Passwords;
    }

    private void ViewPasswordCommand(object sender, ExecutedRoutedEventArgs e)
    {
      e.Handled = true;
      if(SelectedPassword != null)
        AppDisplayMode = Models.AppDisplayMode.Password;
    }

    private void EditPasswordCommand(object sender, ExecutedRoutedEventArgs e)
    {
      e.Handled = true;
      AppDisplayMode = Models.AppDisplayMode.EditPassword;
    }
      
    private void ToggleFaveCommand(object sender, ExecutedRoutedEventArgs e)
    {
      e.Handled = true;
      // ToggleFavorite ignores a null selection.
      ToggleFavorite(SelectedPassword);
    }

    private void DeletePasswordCommand(object sender, ExecutedRoutedEventArgs e)
    {
      e.Handled = true;
      if(MessageBox.Show(AppResources.MsgDeletePassword, AppResources.DeleteBtn, MessageBoxButton.OKCancel) == MessageBoxResult.OK) {
        // After a successful delete, DeletePassword moves the selection to a neighbouring entry.
        DeletePassword(SelectedPassword);
      }
    }

    /// <summary>
    /// Empty text leaves Search mode. Non-empty text enters it, where OnDisplayModeChanged filters,
    /// or refilters directly when already searching, and then the first match, or none, becomes the
    /// selection.
    /// </summary>
    private void OnSearchTextChanged()
    {
      if(String.IsNullOrEmpty(searchText)) {
        if(DisplayMode == Models.DisplayMode.Search) {
          DisplayMode = Models.DisplayMode.Passwords;
        }
      } else {
        if(DisplayMode != Models.DisplayMode.Search) {
          DisplayMode = Models.DisplayMode.Search;
        } else {
          searchResults = new ObservableCollection<PasswordContract>(GetFilteredPasswords());
          SelectedPasswords = searchResults;
        }
        SelectedPassword = SelectedPasswords.FirstOrDefault();
      }
    }

    private void OnPasswordGenVisibleChanged()
    {
    }

    public SyncTable GetSyncTable(Guid deviceId)
    {
      return Context.GetSyncTable(deviceId);
    }

    public void SaveSyncTable(SyncTable syncTable)
    {
      Context.SaveSyncTable(syncTable);
    }

    /// <summary>
    /// Explicit interface implementation, reachable only through IDataContext.
    /// </summary>
    byte[] IDataContext.GetPasswordHash()
    {
      return context.PasswordHash;
    }

    /// <summary>
    /// Flips the flag, keeps Favorites in step through a sorted insert or a removal, and saves the
    /// password with true as the first flag, where SavePassword passes false.
    /// </summary>
    public void ToggleFavorite(PasswordContract password)
    {
      if(password != null) {
        var fav = !password.IsFavorite;
        password.IsFavorite = fav;
        if(fav) {
          Favorites.SortInto(password);
        } else {
          Favorites.Remove(password);
        }
        context.SavePassword(password, true, true);
      }
    }

    public void DeletePassword(PasswordContract password)
    {
      if(password != null) {
        var guid = password.Guid;
        // non-saved passwords have an empty guid
        if(guid == Guid.Empty || context.DeletePassword(guid.ToString())) {
          // The next entry takes the selection, or the previous one when the last was removed.
          // Deleting index 4 of 5 leaves 4 entries and selects index 3; deleting the only entry
          // gives index -1 and leaves the selection unchanged.
          var index = Passwords.IndexOf(password);
          if(index >= 0) {
            Passwords.RemoveAt(index);
            index = Math.Min(index, Passwords.Count - 1);
            if(index >= 0) {
              SelectedPassword = Passwords[index];
            }
          }
          SelectedPasswords.Remove(password);
          Favorites.Remove(password);
          // The password is removed from every category's list and its CategoryIds are cleared. If
          // the context reports a failed delete, none of this happens.
          foreach(var category in Categories) {
            category.Passwords.Remove(password);
          }
          password.CategoryIds = null;
        }
      }
    }

    /// <summary>
    /// Builds Passwords and Favorites in sorted order and links each password and its categories in
    /// both directions. QuietMode is turned on around the inserts and off again afterwards.
    /// </summary>
    private void LoadPasswords()
    {
      passwords = new ObservableCollection<PasswordContract>();
      favorites = new ObservableCollection<PasswordContract>();
      var passwordIds = context.ReadPasswordIds();
      // Categories is read first so that category objects exist to link against; category ids with
      // no match are skipped.
      var cats = Categories;
      if(passwordIds != null) {
        foreach(var pwId in passwordIds) {
          var password = context.ReadPassword(pwId);
          if(password != null) {
            password.ViewModel = this;
            password.Categories.QuietMode = true;
            passwords.SortInto(password);
            if(password.IsFavorite) {
              favorites.SortInto(password);
            }
            if(password.CategoryIds != null) {
              foreach(var categoryId in password.CategoryIds) {
                var category = DataUtil.FindCategory(cats, categoryId);
                if(category != null) {
                  category.Passwords.QuietMode = true;
                  category.Passwords.SortInto(password);
                  password.Categories.SortInto(category);
                  category.Passwords.QuietMode = false;
                }
              }
            }
            password.Categories.QuietMode = false;
          }
        }
      }
    }

    /// <summary>
    /// Moves the ChildChanged subscription to the new password and drops the selection list built
    /// for the previous one. Template is notified because it derives from the selection.
    /// </summary>
    private void OnSelectedPasswordChanged(PasswordContract oldPassword)
    {
      if(oldPassword != null)
        oldPassword.ChildChanged -= OnPasswordChildChanged;
      OnPropertyChanged("Template");
      var password = selectedPassword;
      SelectedCategories = null;
      if(password != null) {
        originalPasswordName = password.Name;
        password.ChildChanged += OnPasswordChildChanged;
      }
    }

    private void OnPasswordChildChanged(object sender, EventArgs e)
    {
      // Recomputed on child changes, so typing a value into a field locks the template.
      IsTemplateUnlocked = DetermineUnlockedTemplate();
    }
    /// <summary>
    /// Returns true when there is no template or no edit field holds a value; any non-empty value
    /// returns false.
    /// </summary>
    private bool DetermineUnlockedTemplate()
    {
      if(Template == null)
        return true;
      if(editFields != null) {
        foreach(var f in editFields) {
          if(!String.IsNullOrEmpty(f.Value)) {
            return false;
          }
        }
      }
      return true;
    }

    private void OnEditCategoryChanged(CategoryContract oldCategory)
    {
      if(oldCategory != null)
        oldCategory.PropertyChanged -= OnEditCategoryPropertyChanged;
      // CategoryEditFields follows the new category, the modified flag is reset, and later
      // property changes on the new category set it again.
      CreateIndexedFields();
      var category = editCategory;
      IsCategoryModified = false;
      if(category != null) {
        originalCategoryName = category.Name;
        category.PropertyChanged += OnEditCategoryPropertyChanged;
      }
    }

    /// <summary>
    /// Choosing a category while in the Passwords or EditPassword app mode switches the list to
    /// Categories mode. In that mode the displayed passwords follow the category, and New Password
    /// is enabled only while a category is selected.
    /// </summary>
    private void OnSelectedCategoryChanged(CategoryContract oldCategory)
    {
      var category = selectedCategory;
      if(category != null) {
        if(appDisplayMode == Models.AppDisplayMode.Passwords || appDisplayMode == Models.AppDisplayMode.EditPassword)
          DisplayMode = Models.DisplayMode.Categories;
      }

      if(displayMode == Models.DisplayMode.Categories) {
        SelectedPasswords = category != null ? category.Passwords : null;
      }
      IsNewPasswordEnabled = selectedCategory != null;
    }

    private void OnEditCategoryPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      IsCategoryModified = true;
    }

    private void OnAppDisplayModeChanged(AppDisplayMode oldMode)
    {
      // The first switch tears down the mode being left. Leaving Categories undoes unsaved
      // category edits through DataUtil.UndoCategory; leaving EditPassword clears EditFields.
      switch(oldMode) {
      case Models.AppDisplayMode.EditPassword:
        EditFields = null;
        break;
      case Models.AppDisplayMode.Categories:
        var category = editCategory;
        if(category != null)
          DataUtil.UndoCategory(category, this);
        EditCategory = null;
        break;
      }

      switch(appDisplayMode) {
      case Models.AppDisplayMode.Passwords:
        // With no selection, the list is rebuilt for the current DisplayMode; otherwise the
        // display is refilled from the source list.
        if(SelectedPassword == null)
          OnDisplayModeChanged(displayMode);
        else
          selectedPasswords.Fill(selectedPasswordsSource);
        EditCategory = null;
        break;
      case Models.AppDisplayMode.Categories:
        // Entering Categories picks the first category when nothing is being edited. It reads the
        // categories field directly rather than the lazy Categories property.
        if(editCategory == null)
          EditCategory = categories.FirstOrDefault();
        CreateIndexedFields();
        break;
      case Models.AppDisplayMode.EditPassword:
        SelectedCategories = selectedPassword != null ? Models.SelectedCategory.GetCollection(this, selectedPassword) : null;
        EditFields = selectedPassword != null ? DataUtil.GetEditFields(selectedPassword, this) : null;
        IsTemplateUnlocked = DetermineUnlockedTemplate();
        EditCategory = null;
        break;
      default:
        EditCategory = null;
        SelectedCategories = null;
        EditFields = null;
        break;
      }
      // MinWidth and the AppDisplayModeChanged event come last, after all state for the new mode
      // is in place.
      MinWidth = GetMinWidthFromAppDisplayMode(appDisplayMode);
      var changed = AppDisplayModeChanged;
      if(changed != null)
        changed(this, EventArgs.Empty);
    }

    /// <summary>
    /// Example: Categories gives 650; Login, Passwords and Password give 320; any other mode, such
    /// as EditPassword, gives 450.
    /// </summary>
    private static double GetMinWidthFromAppDisplayMode(AppDisplayMode appDisplayMode)
    {
      switch(appDisplayMode) {
      case Models.AppDisplayMode.Login:
      case Models.AppDisplayMode.Passwords:
      case Models.AppDisplayMode.Password:
        return 320;
      case Models.AppDisplayMode.Categories:
        return 650;
      }
      return 450;
    }

    private void CreateIndexedFields()
    {
      CategoryEditFields = editCategory != null ? editCategory.Fields : null;
    }

    private void OnDisplayModeChanged(DisplayMode oldMode)
    {
      if(displayMode != Models.DisplayMode.Search) {
        // search field is hidden, clear seach text
        SearchText = String.Empty;
        searchResults = null;
      }

      // Lists are switched only in Passwords app mode; in other modes only the search reset above
      // applies.
      if(appDisplayMode == Models.AppDisplayMode.Passwords) {
        switch(displayMode) {
        case Models.DisplayMode.Search:
          searchResults = new ObservableCollection<PasswordContract>(GetFilteredPasswords());
          SelectedPasswords = searchResults;
          break;
        case Models.DisplayMode.Passwords:
          // Leaving Categories records the index of the selected category so that returning to
          // Categories can select it again.
          if(oldMode == Models.DisplayMode.Categories)
            hiddenCategoryIndex = Categories.IndexOf(selectedCategory);
          SelectedPasswords = Passwords;
          SelectedCategory = null;
          break;
        case Models.DisplayMode.Favorites:
          if(oldMode == Models.DisplayMode.Categories)
            hiddenCategoryIndex = Categories.IndexOf(selectedCategory);
          SelectedPasswords = Favorites;
          SelectedCategory = null;
          break;
        case Models.DisplayMode.Categories:
          if(selectedCategory == null) {
            // Restore last selected category
            var index = hiddenCategoryIndex;
            // Clamp example: a remembered index of 5 with 3 categories becomes 2. With no
            // categories it becomes -1, then 0, and the count check yields null.
            if(index >= Categories.Count)
              index = Categories.Count - 1;
            if(index < 0)
              index = 0;
            SelectedCategory = (Categories.Count > index) ? Categories[index] : null;
          }
          SelectedPasswords = selectedCategory != null ? selectedCategory.Passwords : null;
          break;
        }
      }
    }

    private IEnumerable<PasswordContract> GetFilteredPasswords()
    {
      // Case-insensitive substring match on the name. An empty SearchText matches every password,
      // because IndexOf of an empty string returns 0.
      return this.Passwords.Where(p => p.Name.IndexOf(SearchText, StringComparison.InvariantCultureIgnoreCase) >= 0);
    }

    /// <summary>
    /// Unticks the old template's category, rebuilds EditFields for the new template and ticks that
    /// template's category. It needs SelectedCategories, which EditPassword mode builds.
    /// </summary>
    private void OnTemplateChanged(CategoryContract oldTemplate)
    {
      if(selectedPassword != null) {
        if(oldTemplate != null) {
          var oldCategory = selectedCategories.FirstOrDefault(c => c.Category == oldTemplate);
          if(oldCategory != null)
            oldCategory.IsSelected = false;
        }
        var newTemplate = Template;
        EditFields = DataUtil.GetEditFields(selectedPassword, this);
        if(newTemplate != null) {
          var newCategory = selectedCategories.FirstOrDefault(c => c.Category == newTemplate);
          if(newCategory != null)
            newCategory.IsSelected = true;
        }
      }
    }

    /// <summary>
    /// True in the Categories list mode or in any app mode other than Passwords; only then does
    /// SelectedCategory also update CurrentCategory.
    /// </summary>
    private bool AutoChangeCurrentCategory()
    {
      return displayMode == Models.DisplayMode.Categories ||
        appDisplayMode != Models.AppDisplayMode.Passwords;
    }

    public void DeleteCategory(CategoryContract category)
    {
      if(category == null)
        throw new ArgumentNullException("category");

      DataUtil.DeleteCategory(category, this);
    }

    /// <summary>
    /// Creates a category with an empty name and makes it the edit category; it is not added to
    /// Categories here.
    /// </summary>
    public CategoryContract AddCategory()
    {
      IsCategoryFocused = false;
      var newCategory = new CategoryContract();
      newCategory.Name = string.Empty;
      EditCategory = newCategory;
      return newCategory;
    }

    public CategoryContract FindCategory(string id)
    {
      // NOTE: might use a dictionary to quicken lookup
      return Categories.FirstOrDefault(c => c.Id == id);
    }

    public PasswordContract FindPassword(Guid guid)
    {
      // NOTE: might use a dictionary to quicken lookup
      return Passwords.FirstOrDefault(p => p.Guid == guid);
    }

    /// <summary>
    /// Inserts in sorted order, then saves with the current name as the original, so
    /// ReorderPassword sees no rename.
    /// </summary>
    public void AddPassword(PasswordContract password)
    {
      password.ViewModel = this;
      this.Passwords.SortInto(password);
      SavePassword(password, password.Name);
    }

    public void AddCategory(CategoryContract category)
    {
      // The category's own name is passed as the original name.
      DataUtil.SaveCategory(category, this, category.Name);
    }

    /// <summary>
    /// Blocks for up to one minute while the login prompt is shown on the dispatcher, so it must
    /// not be called on the UI thread: the prompt and SyncLoginCommand would then never run.
    /// </summary>
    public SecureString GetSyncPassword(Guid deviceId, byte[] checksum)
    {
      // Use remembered password
      if(Context.Password != null && DALUtil.IsEqual(checksum, DALUtil.ComputeHash(Context.Password))) {
        // A remembered password whose hash matches the requested checksum is returned without
        // prompting.
        return Context.Password;
      }
      using(var resultEvent = new ManualResetEvent(false)) {
        // SyncLoginCommand compares the entered password against Checksum, so it is set before the
        // prompt is shown.
        Checksum = checksum;
        EventHandler<SyncPasswordEventArgs> eventHandler = null;
        SecureString password = null;
        // The handler unsubscribes itself and stores the password before signalling, so the value
        // is in place when WaitOne returns.
        eventHandler = (sender, e) => {
          SyncLoginCompleted -= eventHandler;
          password = e.Password;
          resultEvent.Set();
        };
        SyncLoginCompleted += eventHandler;
        Application.Current.Dispatcher.BeginInvoke((Action)(() => {
          SyncDisplayMode = Models.SyncDisplayMode.Login;
        }));
        // On timeout, password is still null and that is returned. The handler is removed again
        // below for the case where it never fired.
        resultEvent.WaitOne(TimeSpan.FromMinutes(1));

        // unregister event handler
        SyncLoginCompleted -= eventHandler;
        // The prompt is hidden only if it still shows Login, which leaves WrongPassword or
        // Synchronize displays alone.
        Application.Current.Dispatcher.BeginInvoke((Action)(() => {
          if(SyncDisplayMode == Models.SyncDisplayMode.Login)
            SyncDisplayMode = Models.SyncDisplayMode.None;
        }));
        Checksum = null;
        return password;
      }
    }

    private void RestartSyncElapsedTimer()
    {
      // Invoke runs synchronously on the dispatcher, so the timer is created and started on the UI
      // thread even when the caller is a worker.
      Application.Current.Dispatcher.Invoke((Action)(() => {
        // The timer is created once and reused. Its tick stops it and sets SyncDisplayMode to None
        // ten seconds after it was started.
        if(syncTimer == null) {
          var timer = new DispatcherTimer();
          timer.Tick += (a, b) => {
            timer.Stop();
            timer.IsEnabled = false;
            SyncDisplayMode = Models.SyncDisplayMode.None;
          };
          timer.Interval = TimeSpan.FromSeconds(10);
          syncTimer = timer;
        }
        syncTimer.Start();
        syncTimer.IsEnabled = true;
      }));
    }

    /// <summary>
    /// Restarts the timer even when the mode is already Synchronize, a case in which the setter
    /// alone would do nothing.
    /// </summary>
    public void UpdateProgress()
    {
      SyncDisplayMode = Models.SyncDisplayMode.Synchronize;
      RestartSyncElapsedTimer();
    }

    protected void OnSyncLoginCompleted(SecureString password)
    {
      // The handler is copied to a local before the null check so that an unsubscribe in between
      // cannot make the call fail.
      var handler = SyncLoginCompleted;
      if(handler != null)
        handler(this, new SyncPasswordEventArgs(password));
    }

    private ObservableCollection<PasswordContract> searchResults;
    private bool isPasswordGenVisible;
    private PasswordGenViewModel passwordGen;
    private string searchText;
    private DispatcherTimer syncTimer;
    private SyncDisplayMode syncDisplayMode;
    private SyncContext syncContext;
    /// <summary>
    /// Source list mirrored by selectedPasswords: Passwords, Favorites, a category's Passwords,
    /// searchResults or null.
    /// </summary>
    private IList<PasswordContract> selectedPasswordsSource;
    private bool isCategoryFocused;
    /// <summary>
    /// Names from before editing, passed as originalName to the save paths so renames can be
    /// detected.
    /// </summary>
    private string originalCategoryName;
    private string originalPasswordName;
    private bool isCategoryModified;
    /// <summary>
    /// Index of the selected category when the list last left Categories mode; OnDisplayModeChanged
    /// clamps it before use.
    /// </summary>
    private int hiddenCategoryIndex;
    private DisplayMode displayMode;
    private AppDisplayMode appDisplayMode;
    private ObservableCollection<PasswordContract> passwords;
    private ObservableCollection<PasswordContract> favorites;
    private ObservableCollection<CategoryContract> categories;
    private ObservableCollection<CategoryContract> templates;
    private DataContext context;
    private PasswordContract selectedPassword;
    private CategoryContract currentCategory;
    private CategoryContract selectedCategory;
    private CategoryContract editCategory;
    private ObservableCollection<PasswordContract> selectedPasswords;
    private ObservableCollection<SelectedCategory> selectedCategories;
    private ObservableChildCollection<FieldContract> editFields;
    private ObservableChildCollection<FieldContract> categoryEditFields;
    private bool isNewPasswordEnabled;
    private FieldContract selectedEditField;
    /// <summary>
    /// GetSyncPassword sets it for the duration of its wait; SyncLoginCommand checks the entered
    /// password's hash against it.
    /// </summary>
    protected byte[] Checksum;
    /// <summary>
    /// Edit category that was active before NewCategoryCommand, restored when undoing a new
    /// category.
    /// </summary>
    private CategoryContract previousCategory;
    private List<CommandBinding> bindings = new List<CommandBinding>();
    /// <summary>
    /// Starts true, which matches DetermineUnlockedTemplate's result when no template is set.
    /// </summary>
    private bool isTemplateUnlocked = true;
    private double minWidth = 320;
    private bool isCategoryListVisible = true;
    private bool isSearchEmpty = true;
  }
}
