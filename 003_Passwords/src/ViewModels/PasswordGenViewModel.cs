/*
 * Holds the password-generation options and the generated password for binding, and builds a
 * password from the enabled character classes when the GeneratePassword command runs. Every
 * property change first recomputes Strength from the stored password, and Strength then updates
 * StrengthText. The command is bound in the constructor and unbound by Dispose, which the
 * finalizer queues on the UI dispatcher.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Passwords.Models;
using Passwords.Utils;

namespace Passwords.ViewModels
{
	public class PasswordGenViewModel : ViewModelBase, IDisposable
	{
		string password;
		bool useSpecial;
		/// <summary>
		/// Digits and both letter cases start enabled, and special characters start off.
		/// </summary>
		bool useLowerCase = true;
		bool useUpperCase = true;
		bool useDigits = true;
		int numChars = 10;
		string strengthText = "weak";
		double strength;
		FieldContract field;

		public PasswordGenViewModel()
		{
			BindCommands();
		}

		/// <summary>
		/// Unbinds the generate command; the finalizer also queues it on the UI thread, so it must
		/// tolerate running without a prior explicit call.
		/// </summary>
		public void Dispose()
		{
			UnbindCommands();
			// After an explicit Dispose the finalizer has nothing left to do.
			GC.SuppressFinalize(this);
		}

		~PasswordGenViewModel()
		{
			// The main window belongs to the UI thread, so Dispose runs on its dispatcher.
			Application.Current?.Dispatcher.BeginInvoke(new Action(Dispose));
		}

		public string StrengthText
		{
			get { return strengthText; }
			set
			{
				if (strengthText != value)
				{
					strengthText = value;
					OnPropertyChanged("StrengthText");
				}
			}
		}
		
		public FieldContract Field
		{
			get { return field; }
			set
			{
				if (field != value)
				{
					field = value;
					OnPropertyChanged("Field");
				}
			}
		}

		public int NumChars
		{
			get { return numChars; }
			set
			{
				if (numChars != value)
				{
					numChars = value;
					OnPropertyChanged("NumChars");
				}
			}
		}

		public double Strength
		{
			get { return strength; }
			set
			{
				if (strength != value)
				{
					strength = value;
					OnPropertyChanged("Strength");
					// The strength is truncated to an int before the level lookup, so 57.9 becomes
					// 57.
					StrengthText = PasswordUtility.GetLevelFromValue((int)value).ToString();
				}
			}
		}

		public bool UseSpecial
		{
			get { return useSpecial; }
			set
			{
				if (useSpecial != value)
				{
					useSpecial = value;
					OnPropertyChanged("UseSpecial");
				}
			}
		}

		public bool UseDigits
		{
			get { return useDigits; }
			set
			{
				if (useDigits != value)
				{
					useDigits = value;
					OnPropertyChanged("UseDigits");
				}
			}
		}

		public bool UseUpperCase
		{
			get { return useUpperCase; }
			set
			{
				if (useUpperCase != value)
				{
					useUpperCase = value;
					OnPropertyChanged("UseUpperCase");
				}
			}
		}

		public bool UseLowerCase
		{
			get { return useLowerCase; }
			set
			{
				if (useLowerCase != value)
				{
					useLowerCase = value;
					OnPropertyChanged("UseLowerCase");
				}
			}
		}

		public string Password
		{
			get { return password; }
			set
			{
				if (password != value)
				{
					password = value;
					OnPropertyChanged("Password");
				}
			}
		}

		protected override void OnPropertyChanged(string propertyName)
		{
			// Strength is skipped because its own setter raises that change. Every other property,
			// even an unrelated option, recomputes the strength from the stored password before
			// its notification goes out.
			if (propertyName != "Strength")
			{
				Strength = PasswordUtility.GetStrength(password);
			}

			base.OnPropertyChanged(propertyName);
		}

		public void GeneratePassword()
		{
			Complexity complexity = Complexity.None;

			if (useDigits) complexity |= Complexity.Digits;
			if (useLowerCase) complexity |= Complexity.Lowercase;
			if (UseUpperCase) complexity |= Complexity.Uppercase;
			// The flags combine, so digits plus lowercase gives Digits | Lowercase. With all four
			// options off, complexity stays None.
			if (useSpecial) complexity |= Complexity.Complex;

			// Assigning through the property raises the change notification and refreshes
			// Strength.
			Password = PasswordUtility.GeneratePassword(complexity, numChars);
		}

		private void BindCommands()
		{
			BindCommand(Commands.GeneratePassword, GeneratePasswordCommand, null);
		}

		private void GeneratePasswordCommand(object sender, ExecutedRoutedEventArgs e)
		{
			// Marks the routed command as handled so it is not routed further.
			e.Handled = true;
			GeneratePassword();
		}

	}
}
