/*
 * A wizard page where the administrator password is typed twice and checked. It rates strength
 * with three regular expressions and shows errors for input that is too short or does not match.
 * The value is stored as ADMINPASSWORD only when valid, and PasswordEntered subscribers are told
 * the result on init, on every change and on Next.
 */
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Garmevan.StoragePlatform.Setup.InstallationWizard;

namespace Garmevan.StoragePlatform.Setup.SharedCode
{
	#region ControlPassword
	public partial class ControlPassword : UserControl, IWizardPage
	{
		public ControlPassword()
		{
			InitializeComponent();
		}

		public bool Skip()
		{
			return false;
		}

		public bool OnNext()
		{
			bool isValid = ValidatePassword();
			if (PasswordEntered != null)
				PasswordEntered(isValid);

			if (isValid)
				Global.SetInstallOption("ADMINPASSWORD", Password.Password);

			return isValid;
		}

		private bool ValidatePassword()
		{
			bool ok = true;
			// Only length is required to pass; the stronger patterns affect the strength bar but
			// never block the page.
			if (!enoughRegex.Match(Password.Password).Success)
			{
				Error1.Visibility = Visibility.Visible;
				ok = false;
			}
			else Error1.Visibility = Visibility.Hidden;

			if (Password.Password != Verify.Password)
			{
				Error2.Visibility = Visibility.Visible;
				ok = false;
			}
			else Error2.Visibility = Visibility.Hidden;

			return ok;
		}

		public event DelegatePasswordEntered PasswordEntered;

		public void OnInit(bool forwardDirection)
		{
			// The stored value reloads only into an empty box, and it is copied into Verify so the
			// confirmation matches.
			if ( Password.Password == "" )
			{
				Password.Password = Global.GetInstallOption("ADMINPASSWORD");
				Verify.Password = Password.Password;
			}
			UpdateDisplay();
			// Focus and selection are queued at Input priority so they run after the dispatcher's
			// pending layout work.
			this.Dispatcher.BeginInvoke(DispatcherPriority.Input, new ThreadStart(delegate()
				{
					Password.Focus();
					Password.SelectAll();
				}
			));

			if (PasswordEntered != null)
				PasswordEntered(ValidatePassword());
		}

		private void Password_PasswordChanged(object sender, RoutedEventArgs e)
		{
			UpdateDisplay();
			if (PasswordEntered != null)
				PasswordEntered(ValidatePassword());
		}

		private void UpdateDisplay()
		{
			if (strongRegex.Match(Password.Password).Success)
				PasswordStrength.Value = 100;
			else if (mediumRegex.Match(Password.Password).Success)
				PasswordStrength.Value = 50;
			else if (enoughRegex.Match(Password.Password).Success)
				PasswordStrength.Value = 5;
			else PasswordStrength.Value = 0;
		}

		/// <summary>
		/// Six or more characters count as enough. Medium needs seven or more with two of upper,
		/// lower and digit; strong needs eight or more with all three plus a non-word character. So
		/// "abc123x" scores 50 and "Abc123!x" scores 100.
		/// </summary>
		private readonly Regex enoughRegex = new Regex("(?=.{6,}).*", RegexOptions.Singleline);
		private readonly Regex mediumRegex = new Regex("^(?=.{7,})(((?=.*[A-Z])(?=.*[a-z]))|((?=.*[A-Z])(?=.*[0-9]))|((?=.*[a-z])(?=.*[0-9]))).*$", RegexOptions.Singleline);
		private readonly Regex strongRegex = new Regex(@"^(?=.{8,})(?=.*[A-Z])(?=.*[a-z])(?=.*[0-9])(?=.*\W).*$", RegexOptions.Singleline);

		internal void DoSilentActions()
		{
			Global.TransferCommandLineParamToInstallOptions("ADMINPASSWORD");
		}
	}
	#endregion
}
