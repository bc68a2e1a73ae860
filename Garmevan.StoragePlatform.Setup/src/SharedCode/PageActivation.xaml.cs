/*
 * A wizard page that collects an activation key, proxy choices and a statistics opt-in, saves them
 * as install options, and checks the key against a licence server over XML-RPC before the wizard
 * moves on. The constructor and OnInit fill the key box from the install options. Each edit runs
 * the key through a mask and raises KeyEntered with a local length check only. OnNext writes the
 * options and then runs ValidatePage with server verification, which calls ValidateActivationKey
 * and maps fault codes to titles through GetErrorTitle. DoSilentActions fills the same options
 * from command-line switches for unattended runs.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Garmevan.StoragePlatform.Setup.InstallationWizard;
using System.Threading;
using CookComputing.XmlRpc;
using Garmevan.StoragePlatform.Setup.ConfigurationWizard;
using System.Net;
using Garmevan.StoragePlatform.AccountServer;
using System.Windows.Threading;
using Global = Garmevan.StoragePlatform.Setup.InstallationWizard.Global;

namespace Garmevan.StoragePlatform.Setup.SharedCode
{
	/// <summary>
	/// The activation page.
	/// </summary>
	public partial class ControlActivation : System.Windows.Controls.UserControl, IWizardPage
	{
		#region updator

        /// <summary>
        /// Raised with the result of ValidatePage(false) when the key text changes, when the manual
        /// checkbox is toggled, or when the page is entered going forward; it carries true once the
        /// key reaches the mask's length.
        /// </summary>
        public event DelegateKeyEntered KeyEntered;
        
        #endregion

		#region members

		private WindowToolTip tooltip = new WindowToolTip();
		/// <summary>
		/// Underscores mark where key characters go. Its length of 36 is what ValidatePage compares
		/// against, so a key counts as complete only at exactly that length.
		/// </summary>
		private const string keyMask = "________-____-____-____-____________";

        /// <summary>
        /// Fault codes the licence server can return. GetErrorTitle casts a code only if it is
        /// defined here; any other code gets a generic title.
        /// </summary>
        private enum ErrorCode
        {
            InvalidKey = 1,
            InvalidSequence = 2,
            MultipleInstances = 3,
            CertificateRequestInvalid = 4,
            CertificateAlreadyIssued = 5,
            ActivationRequested = 6,
            ActivationExpired = 7,
            ActivationRevoked = 8,
            InvalidSlave = 9,
            InvalidVersion = 10,
        }

        #endregion

        #region constructors

        public ControlActivation()
        {
            // Subscribed before InitializeComponent so the Initialized event raised while the XAML
            // loads is not missed.
            this.Initialized += new EventHandler(ControlActivation_Initialized);

            InitializeComponent();

            // insert text from the install options
            textboxPAK.Text = Global.GetInstallOption("KEY");

            // The manual-activation checkbox shows only when the command line carries a
            // ManualActivation switch, with or without a leading dash; a null parameter table
            // hides it.
            bool showManualOption = Global.CommandLineParams != null && (Global.CommandLineParams.ContainsKey("ManualActivation") || Global.CommandLineParams.ContainsKey("-ManualActivation"));

            checkboxManual.Visibility = showManualOption ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        #endregion
        #region event handling

        private void ControlActivation_Initialized(object sender, EventArgs e)
        {
	        this.initilized = true;
        }

        #endregion

        #region IWizardPage Members

        /// <summary>
        /// Do we skip this page?
        /// Yes, if we are not installing the account server
        /// </summary>
        /// <returns></returns>
        public bool Skip()
        {
            // The page is shown when either the main or the slave account server is being
            // installed. It is skipped only when neither option is "1".
            if (Global.GetInstallOption("INSTALLACCOUNTSERVER") != "1" && Global.GetInstallOption("INSTALLSLAVEACCOUNTSERVER") != "1")
            {
                /* We are not going to install the account server, so we're not interested in this prompt */
                return true;
            }

            return false;
        }

        /// <summary>
        /// All options are saved before validation, so they stay written even when ValidatePage
        /// returns false.
        /// </summary>
        public bool OnNext()
        {
	        if(this.checkboxStats.IsChecked.Value)
	        {
				Garmevan.StoragePlatform.Setup.InstallationWizard.Global.SetInstallOption("ALLOWSTATS","1");
	        }
	        else
	        {
				Garmevan.StoragePlatform.Setup.InstallationWizard.Global.SetInstallOption("ALLOWSTATS","0");
	        }

            if (checkboxUseProxy.IsChecked.Value)
            {
                
                // Automatic detection clears the explicit address and port, so no manual values
                // linger.
                if (radioAutoProxy.IsChecked.Value)
                {
                    Global.SetInstallOption("LSAUTOPROXY", "1");
                    Global.SetInstallOption("LSPROXY", "");
                    Global.SetInstallOption("LSPROXYPORT", "");
                }
                else
                {
                    string proxy = textboxProxy.Text;

                    if (!string.IsNullOrEmpty(textboxProxyUsername.Text))
                    {
	                    var user = textboxProxyUsername.Text;
						var pass = textboxProxyPassword.Password;

						proxy = string.Format("{0}:{1}@{2}",user,pass,proxy);
                    }

                    Global.SetInstallOption("LSAUTOPROXY", "0");
                    Global.SetInstallOption("LSPROXY", proxy);
                    Global.SetInstallOption("LSPROXYPORT", this.textboxProxyPort.Text);
                }

            }
            else
            {
                // With no proxy, all three proxy options are reset.
                Global.SetInstallOption("LSAUTOPROXY", "0");
                Global.SetInstallOption("LSPROXY", "");
                Global.SetInstallOption("LSPROXYPORT", "");
            }

            // save the key to the install options
            Global.SetInstallOption("KEY", this.textboxPAK.Text);

	        Garmevan.StoragePlatform.Setup.InstallationWizard.Global.SetInstallOption("LSUSEPROXY", this.checkboxUseProxy.IsChecked.Value ? "1" : "0");

	        // Passing true asks ValidatePage to contact the licence server unless manual
	        // activation is ticked.
	        return ValidatePage(true);
        }

        private bool ValidatePage(bool verifyOnLs)
        {
            // Both indicator images are hidden first, so an incomplete key shows neither a tick
            // nor an error.
            imageAccess.Visibility = Visibility.Hidden;
            imageError.Visibility = Visibility.Hidden;

            // ignore call if text isn't yet entered
            if (textboxPAK.Text.Length != keyMask.Length)
            {
                return false;
            }

            // The server check runs only when requested and the manual checkbox is explicitly
            // unticked. A ticked box skips it, and so does a null (indeterminate) state.
            if (verifyOnLs && this.checkboxManual.IsChecked != null && !this.checkboxManual.IsChecked.Value)
            {
	            string msg, title;
	            bool localFault;
	            // The server is told 1 for a slave account server install and 0 otherwise.
	            int serverID = (Global.GetInstallOption("INSTALLSLAVEACCOUNTSERVER") == "1") ? 1 : 0;
                if (!ValidateActivationKey(textboxPAK.Text, serverID, out msg, out localFault, out title))
                {
	                imageError.Visibility = Visibility.Visible;
	                imageError.ToolTip = msg;
					Global.LogOrShowMessage(msg, title, MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, null);

            		return false;
                }
            }
            // Reached both after a successful server check and when the check was skipped. In the
            // skipped case the tick only means the key is complete.
            imageAccess.Visibility = Visibility.Visible;
            imageError.Visibility = Visibility.Hidden;

            return true;
        }
        
        /// <summary>
        /// Returns true when the server accepts the key and no full-activation warning is due. Any
        /// failure fills message and title for the caller; localFault marks exceptions other than
        /// XML-RPC faults.
        /// </summary>
        private bool ValidateActivationKey(string activationKey, int serverId, out string message, out bool localFault, out string title)
        {
            message = string.Empty;
            title = string.Empty;
            localFault = false;
            try
            {
                // The licence server is the one the account server is set to use (its LicenceServerUrl setting).
                Renvinex.Utilities.Settings.SettingsManager.SettingsFolder = Renvinex.Utilities.Strings.Formatting.CombinePath(ConfigurationWizard.Global.SettingsRoot, Global.GetInstallOption("AS_SERVICE_NAME"));
                // SettingsFolder must point at the account server's service folder before Load,
                // because the licence server URL comes from that service's saved ASSettings.
                ASXmlRpcClient asXmlRpcClient = new ASXmlRpcClient(Renvinex.Utilities.Settings.SettingsManager.Load<ASSettings>().LicenceServerUrl, "<SERVICE_USERNAME>", "<SERVICE_PASSWORD>");

                if (checkboxUseProxy.IsChecked.Value)
                {
                    if (radioManualProxy.IsChecked.Value)
                    {
                        // The manual proxy is built as host:port, so "proxy.local" and "8080" give
                        // "proxy.local:8080".
                        asXmlRpcClient.Proxy = new WebProxy(textboxProxy.Text + ":" + textboxProxyPort.Text);

                        string userName = textboxProxyUsername.Text;

                        if (userName != "")
                        {
                            int pos = userName.LastIndexOf('\\');
                            string domain = string.Empty;
                            
                            if (pos >= 0)
                            {
                                domain = userName.Substring(0,pos);
                                userName = userName.Substring(pos + 1);
                            }
                            
                            asXmlRpcClient.Proxy.Credentials = new NetworkCredential(userName, textboxProxyPassword.Password, domain);
                        }
                    }
                }

                // The reply is handed on as certificate data; any fault the server raises lands in
                // the catch blocks below.
                string certData = asXmlRpcClient.CheckActivation(activationKey, serverId, Garmevan.StoragePlatform.Common.Globals.Version.ToString());

                // prior warning about signed production certificate
                // and no old CSR - we need to tell the user and offer
                // Back / Continue, but don't warn again if they continue

                // as Recovery has checked this information already, we can skip this code

                if (!ConfigurationWizard.Global.AsRecovery && !hasWarned)
                {
                    // This check runs only outside recovery, and only until the warning has fired
                    // once.
                    ActivationHelper helper = new ActivationHelper(new BrandsHelper());
                        
                    // ProcessActivationData is evaluated first, so LsWillAcceptNewCsr is read only
                    // after the certificate data has been processed.
                    if (helper.ProcessActivationData(certData) && // and the cert was actually processed...
                        !ASGlobals.LsWillAcceptNewCsr )           // and the new key was signed and there's no new CSR...
                    {
                        // Only a full activation on a main server (serverId 0) warns. Because
                        // hasWarned is now set, a second Next skips this block and returns true.
                        if (Renvinex.Utilities.Strings.Comparison.SameText(LicenceManager.ActivationType, "Full") && serverId == 0) // we only do this for non-slave...
                        {
                            message = "This activation key uses a previously signed production certificate\r\nand the AccountServer will not start unless the original certificate \r\nfiles are restored.  Rather go back, choose Advanced\r\nConfiguration and do an AccountServer Recovery from\r\nthe Licence Server, or contact Renvinex after finishing\r\nthis installation.";
                            title = "Full Activation";
                            hasWarned = true;
                            return (false);
                        }
                    }
                }


                return (true);

            }
            catch (XmlRpcFaultException fe)
            {
                // Server faults leave localFault false; the fault text becomes the message and the
                // fault code picks the title.
                message = fe.FaultString;
                title = GetErrorTitle(fe.FaultCode);

            }
            catch (Exception e)
            {
                // Any other exception is reported with its own message and flagged as local.
                message = e.Message;
                title = "Error:";
                localFault = true;
            }


            return (false);
        }
        /// <summary>
        /// For example, code 7 gives "Activation Key Expired". Code 3 is defined but has no case,
        /// so it gets the generic title. Code 42 is undefined and falls through to the same generic
        /// text.
        /// </summary>
        private string GetErrorTitle(int p)
        {
            if (Enum.IsDefined(typeof(ErrorCode), p))
                switch ((ErrorCode)p)
                {
                    case ErrorCode.ActivationExpired:
                        return "Activation Key Expired";
                    case ErrorCode.ActivationRevoked:
                        return "Activation Key Revoked";
                    case ErrorCode.InvalidKey:
                        return "Invalid Activation Key";
                    case ErrorCode.InvalidVersion:
                        return "Invalid Activation Key Version";
                    default:
                        return "Activation Key Problem";
                }

            return ("Activation Key Problem");
        }

        public void OnInit(bool forwardDirection)
        {
			// Only forward entry refills an empty key box from the install options; going back
			// keeps whatever was typed.
			if (forwardDirection)
            {
                // insert text from the install options 
                if (textboxPAK.Text == string.Empty)
                    textboxPAK.Text = Global.GetInstallOption("KEY");

                // focus the first text box
                this.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, 
                    new ThreadStart(
                    delegate
                     {
	                   // Queued at ApplicationIdle so focus and selection apply once the page is
	                   // idle. KeyEntered then tells listeners whether the prefilled key is
	                   // complete.
	                   this.textboxPAK.Focus();
						this.textboxPAK.SelectAll();

                    if (KeyEntered != null)
                        KeyEntered(ValidatePage(false));
                    }));
            }
        }

        #endregion

        /// <summary>
        /// Set once the full-activation warning has been shown and never reset here, so the warning
        /// appears once per page instance.
        /// </summary>
        bool hasWarned;

        /// <summary>
        /// Stays false until the Initialized event, so the proxy radio handler ignores events fired
        /// while the XAML sets initial states.
        /// </summary>
        bool initilized = false;

        #region event handling
        private void checkboxAutoProxy_Checked(object sender, RoutedEventArgs e)
        {
	        if (!initilized)
		        return;

	        // With the automatic proxy, the server, port and credential fields are disabled;
	        // otherwise all of them are enabled.
	        if (radioAutoProxy.IsChecked.Value)
            {
                textboxProxyPort.IsEnabled = false;
                textboxProxy.IsEnabled = false;
                LabelProxyServer.IsEnabled = false;
                LabelProxyPort.IsEnabled = false;
                textboxProxyPassword.IsEnabled = false;
                textboxProxyUsername.IsEnabled = false;
            }
            else
            {
                textboxProxyPort.IsEnabled = true;
                textboxProxy.IsEnabled = true;
                LabelProxyServer.IsEnabled = true;
                LabelProxyPort.IsEnabled = true;
		        textboxProxyPassword.IsEnabled = true;
                textboxProxyUsername.IsEnabled = true;
            }
        }
        private void textboxProxy_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Typing a proxy host switches to the manual proxy option.
            radioManualProxy.IsChecked = true;
        }

        private void textboxProxyPort_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Editing the port also clears the automatic option. The number mask then filters the
            // text, and the caret is moved to the end because the text was replaced.
            radioAutoProxy.IsChecked = false;
            NumberTextMask mask = new NumberTextMask();
            textboxProxyPort.Text = mask.Parse(textboxProxyPort.Text);
            textboxProxyPort.SelectionStart = textboxProxyPort.Text.Length;
        }

        private void textboxPAK_TextChanged(object sender, TextChangedEventArgs e)
        {
            // apply key mask
            KeyTextMask mask = new KeyTextMask(keyMask, true);
            // The key mask reformats the text and the caret goes back to the end. KeyEntered then
            // reports the local length check only.
            textboxPAK.Text = mask.Parse(textboxPAK.Text);
            textboxPAK.SelectionStart = textboxPAK.Text.Length;

            if (KeyEntered != null)
                KeyEntered(ValidatePage(false));
        }
        #endregion

		private void checkboxUseProxy_Checked(object sender, RoutedEventArgs e)
		{
			SetProxyGroupVisibility();
		}

		private void SetProxyGroupVisibility()
		{
	        // The proxy settings show only when a proxy is wanted and manual activation is
	        // unticked. Otherwise they are hidden but keep their layout space.
	        ProxyGroup.Visibility = this.checkboxUseProxy.IsChecked.Value && !this.checkboxManual.IsChecked.Value ? Visibility.Visible : Visibility.Hidden;
		}

		/// <summary>
		/// For unattended runs the options come from command-line switches. Statistics default to
		/// allowed ("1") when ALLOWSTATS is still absent after the transfer.
		/// </summary>
		internal void DoSilentActions()
        {
            // transfer cmd line switches to the install options
            Global.TransferCommandLineParamToInstallOptions("ALLOWSTATS");
            Global.TransferCommandLineParamToInstallOptions("LSUSEPROXY");
            Global.TransferCommandLineParamToInstallOptions("LSAUTOPROXY");
            Global.TransferCommandLineParamToInstallOptions("LSPROXY");
            Global.TransferCommandLineParamToInstallOptions("LSPROXYPORT");
            Global.TransferCommandLineParamToInstallOptions("KEY");

            if(!Global.InstallOptions.ContainsKey("ALLOWSTATS"))
                Global.SetInstallOption("ALLOWSTATS", "1");
        }

        private void checkboxManual_Checked(object sender, RoutedEventArgs e)
        {
	        SetProxyGroupVisibility();
	        // Ticking manual activation also hides the use-proxy checkbox, since ValidatePage then
	        // makes no server contact. The key state is re-reported afterwards.
	        checkboxUseProxy.Visibility = this.checkboxManual.IsChecked.Value ? Visibility.Hidden : Visibility.Visible;

	        if (KeyEntered != null) 
				KeyEntered(ValidatePage(false));
        }

        private void textboxProxyPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
	        // Entering a proxy password selects the manual proxy option, as the host text box
	        // does.
	        radioManualProxy.IsChecked = true;

        }
	}
}
