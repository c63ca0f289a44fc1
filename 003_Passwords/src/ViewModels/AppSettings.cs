/*
 * Mirrors Settings.Default in plain properties, so edits stay pending until SaveSettings copies
 * them back, saves them and reapplies the theme brushes. The constructor calls Undo, so a new
 * instance starts from the stored values, and a colour name that matches nothing falls back to the
 * first colour of its list. LoadSettings restores window placement only when a positive size was
 * saved. SaveSettings records the restore bounds of a maximized or minimized window and lets each
 * IConfigSetter in the window's visual tree save before the store is written.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Passwords.Models;
using Passwords.Properties;
using Passwords.Views;

namespace Passwords.ViewModels
{
    /// <summary>
    /// Holds an editable copy of the stored settings; SaveSettings writes it to disk together with
    /// the window's bounds, and Undo reloads it.
    /// </summary>
    public class AppSettings : ViewModelBase
    {
        /// <summary>
        /// Settings.Default is one shared object, so writes here reach the same store that
        /// ServiceUtil reads the port and address from.
        /// </summary>
        private readonly Settings settings = Settings.Default;

        public AppSettings()
        {
            // Fills every property from the stored values before any binding reads them.
            Undo();
        }

        public Window Window { get; set; }

        public AccentColor AccentColor { get; set; }

        public AccentColor BackgroundColor { get; set; }

        public bool SyncDeletePassword { get; set; }

        public bool SyncDeleteCategory { get; set; }

        public bool SyncUpdatePassword { get; set; }

        public bool SyncUpdateCategory { get; set; }

        public int Port { get; set; }

        public string ServiceAddress { get; set; }

        public bool IsServiceEnabled { get; set; }

        public double PasswordsLeft { get; set; }

        public double PasswordsRight { get; set; }

        /// <summary>
        /// Applies the chosen colours to the brushes that the views take as dynamic resources; the
        /// text takes the other background colour.
        /// </summary>
        public void SetTheme()
        {
            var resources = Application.Current.Resources;
            resources["AccentBrush"] = new SolidColorBrush(AccentColor.Color);
            resources["BackgroundBrush"] = new SolidColorBrush(BackgroundColor.Color);
            // First throws if SysBackgroundColors holds no colour other than BackgroundColor, so
            // that list needs at least two entries.
            resources["ForegroundBrush"] = new SolidColorBrush(AccentColor.SysBackgroundColors.First(c => c != BackgroundColor).Color);
        }

        public void LoadSettings(Window window)
        {
            // A size that isn't positive is taken as never saved, and the window keeps its own
            // startup placement.
            if (settings.WindowWidth > 0 && settings.WindowHeight > 0)
            {
                // Manual is set first because other startup locations position the window
                // themselves and ignore Left and Top.
                window.WindowStartupLocation = WindowStartupLocation.Manual;
                window.Left = settings.WindowLeft;
                window.Top = settings.WindowTop;
                window.Width = settings.WindowWidth;
                window.Height = settings.WindowHeight;
            }
        }

        public void SaveSettings(Window window)
        {
            if (window != null)
            {
                // A maximized or minimized window reports its normal-state bounds through
                // RestoreBounds, so a window maximized at 1920x1080 but restored at 800x600 saves
                // 800x600; in Normal state the rendered ActualWidth and ActualHeight are used.
                var bounds = window.WindowState == WindowState.Normal ? new Rect(window.Left, window.Top, window.ActualWidth, window.ActualHeight) : window.RestoreBounds;
                settings.WindowLeft = bounds.Left;
                settings.WindowTop = bounds.Top;
                settings.WindowWidth = bounds.Width;
                settings.WindowHeight = bounds.Height;
                // The setters run before settings.Save below, so anything they write to the store
                // is persisted by the same call.
                foreach (var setter in FindConfigSetters(window))
                {
                    setter.SaveSettings();
                }
            }
            // A null window skips only the bounds and the setters; the other values are saved in
            // every case.
            settings.AccentColor = AccentColor.Name;
            settings.BackgroundColor = BackgroundColor.Name;
            settings.SyncDeletePassword = SyncDeletePassword;
            settings.SyncDeleteCategory = SyncDeleteCategory;
            settings.SyncUpdatePassword = SyncUpdatePassword;
            settings.SyncUpdateCategory = SyncUpdateCategory;
            settings.Port = Port;
            settings.ServiceAddress = ServiceAddress;
            settings.IsServiceEnabled = IsServiceEnabled;
            settings.PasswordsLeft = PasswordsLeft;
            settings.PasswordsRight = PasswordsRight;
            settings.Save();
            // The brushes are rebuilt after saving so the new colours show at once.
            SetTheme();
        }

        public void Undo()
        {
            // A stored name that matches no colour falls back to index 0 of the list.
            AccentColor = AccentColor.SysForegroundColors.FirstOrDefault(c => c.Name == settings.AccentColor) ?? AccentColor.SysForegroundColors[0];
            BackgroundColor = AccentColor.SysBackgroundColors.FirstOrDefault(c => c.Name == settings.BackgroundColor) ?? AccentColor.SysBackgroundColors[0];
            SyncDeletePassword = settings.SyncDeletePassword;
            SyncDeleteCategory = settings.SyncDeleteCategory;
            SyncUpdatePassword = settings.SyncUpdatePassword;
            SyncUpdateCategory = settings.SyncUpdateCategory;
            Port = settings.Port;
            ServiceAddress = settings.ServiceAddress;
            IsServiceEnabled = settings.IsServiceEnabled;
            PasswordsLeft = settings.PasswordsLeft;
            PasswordsRight = settings.PasswordsRight;
            // An empty name refreshes every binding to these values.
            OnPropertyChanged(string.Empty);
        }

        /// <summary>
        /// Walks the visual tree depth first and yields a parent before its descendants: for
        /// window, grid, setter A, setter B inside A, it yields A then B. It is lazy, so the tree
        /// is read while SaveSettings iterates.
        /// </summary>
        private static IEnumerable<IConfigSetter> FindConfigSetters(DependencyObject parent)
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                var setter = child as IConfigSetter;
                if (setter != null)
                {
                    yield return setter;
                }
                foreach (var inner in FindConfigSetters(child))
                {
                    yield return inner;
                }
            }
        }
    }
}
