/*
 * Holds three PasswordBox references as dependency properties, so markup can hand the login,
 * new-password and confirmation boxes to one object that travels as a command parameter. The
 * change-password handler in AppViewModel checks IsValid first and only then reads each box's
 * SecurePassword.
 */
using System.Windows;
using System.Windows.Controls;

namespace Passwords.Controls
{
    public class PasswordBinder : FrameworkElement
    {
        public static readonly DependencyProperty LoginBoxProperty =
            DependencyProperty.Register(
                "LoginBox",
                typeof(PasswordBox),
                typeof(PasswordBinder), new UIPropertyMetadata(null));

        public static readonly DependencyProperty NewPasswordBoxProperty =
            DependencyProperty.Register(
                "NewPasswordBox",
                typeof(PasswordBox),
                typeof(PasswordBinder), new UIPropertyMetadata(null));

        public static readonly DependencyProperty ConfirmPasswordBoxProperty =
            DependencyProperty.Register(
                "ConfirmPasswordBox",
                typeof(PasswordBox),
                typeof(PasswordBinder), new UIPropertyMetadata(null));

        /// <summary>
        /// True only when all three boxes are set. A missing box makes the change-password command
        /// skip the change instead of dereferencing a null box.
        /// </summary>
        public bool IsValid
        {
            get { return LoginBox != null && NewPasswordBox != null && ConfirmPasswordBox != null; }
        }

        public PasswordBox LoginBox
        {
            get { return (PasswordBox)GetValue(LoginBoxProperty); }
            set { SetValue(LoginBoxProperty, value); }
        }


        public PasswordBox NewPasswordBox
        {
            get { return (PasswordBox)GetValue(NewPasswordBoxProperty); }
            set { SetValue(NewPasswordBoxProperty, value); }
        }


        public PasswordBox ConfirmPasswordBox
        {
            get { return (PasswordBox)GetValue(ConfirmPasswordBoxProperty); }
            set { SetValue(ConfirmPasswordBoxProperty, value); }
        }
    }
}
