/*
 * Lets the user choose the IP address and port on which the account server and the storage server
 * listen, and keeps that choice in the shared install options. The constructor fills both IP
 * combos with an All IPs entry followed by each address of the local host. OnInit loads the stored
 * options into the controls, and OnNext checks them and writes them back, saving All IPs as
 * 0.0.0.0. ValidateBindings is the shared check, used by Skip, by OnNext and by every edit through
 * BindingsChanged. Skip and DoSilentActions both run CorrectInitialInstallDefaults first, so a 443
 * clash is moved before anything reads the ports.
 */
using System;
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Resources;
using System.Windows;
using System.Windows.Controls;
using Garmevan.StoragePlatform.Setup.ConfigurationWizard.Properties;
using Garmevan.StoragePlatform.Setup.InstallationWizard;
using Garmevan.StoragePlatform.Setup.SharedCode;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.Setup.ConfigurationWizard
{
    /// <summary>
    ///     Interaction logic for PageBindings.xaml
    /// </summary>

    public partial class ControlBindings : IWizardPage
    {

        /// <summary>
        /// Handler signature for BindingsChanged; the argument is the result of ValidateBindings
        /// after an IP or port edit.
        /// </summary>
        public delegate void DelegateBindingsChanged(bool correct);

        public event DelegateBindingsChanged BindingsChanged;
        /// <summary>
        /// Rewrites the port boxes' text on every change before validation sees it.
        /// </summary>
        private readonly NumberTextMask mask = new NumberTextMask();

        public ControlBindings()
        {
            InitializeComponent();

            // Clearing first keeps All IPs at index 0, which OnInit falls back to when a stored IP
            // cannot be selected.
            ASPublicIPCombo.Items.Clear();
            SSPublicIPCombo.Items.Clear();

            ASPublicIPCombo.Items.Add(Properties.Resources.AllIPs);
            SSPublicIPCombo.Items.Add(Properties.Resources.AllIPs);

            ASPublicIPCombo.SelectedIndex = 0;
            SSPublicIPCombo.SelectedIndex = 0;
            // Adds every address the host reports, IPv6 included; only ValidateBindings limits the
            // check to IPv4.
            var hostEntry = Dns.GetHostEntry(Dns.GetHostName());
            foreach (var ip in hostEntry.AddressList)
            {
                ASPublicIPCombo.Items.Add(ip.ToString());
                SSPublicIPCombo.Items.Add(ip.ToString());
            }
        }

        /// <summary>
        /// Returning true skips the page. In recovery it is always skipped; otherwise the stored
        /// values are loaded, the page is shown if they fail validation, and skipped when valid
        /// unless ADVANCEDSCENARIOS is "1".
        /// </summary>
        public bool Skip()
        {
            if (Global.AsRecovery) return true;
            CorrectInitialInstallDefaults();
            OnInit(true);
            if (!ValidateBindings()) return false;
            if (Global.GetInstallOption("ADVANCEDSCENARIOS") != "1") return true;
            return false;
        }

        private bool ValidateBindings()
        {
            // Keys are port texts and each key can hold several IPs, so two roles on the same port
            // end up under one key.
            var bindings = new NameValueCollection();
            if (Global.GetInstallOption("INSTALLACCOUNTSERVER") == "1" || Global.GetInstallOption("INSTALLSLAVEACCOUNTSERVER") == "1")
            {
                var asPublicIP = ASPublicIPCombo.SelectedValue.ToString();
                // All IPs expands to every IPv4 address of the host. For example, AS on All IPs
                // and SS on host address A, both on port 443, put A under "443" twice, and the
                // pair check below fails.
                if (asPublicIP == Properties.Resources.AllIPs)
                {
                    var asHostEntry = Dns.GetHostEntry(Dns.GetHostName());
                    foreach (var ip in asHostEntry.AddressList)
                        if (ip.AddressFamily == AddressFamily.InterNetwork)
                            bindings.Add(ASPublicPort.Text, ip.ToString());
                }
                else
                {
                    bindings.Add(ASPublicPort.Text, asPublicIP);
                }
            }
            if (Global.GetInstallOption("INSTALLSTORAGESERVER") == "1")
            {
                var sSPublicIP = SSPublicIPCombo.SelectedValue.ToString();
                if (sSPublicIP == Properties.Resources.AllIPs)
                {
                    var ssHostEntry = Dns.GetHostEntry(Dns.GetHostName());
                    foreach (var ip in ssHostEntry.AddressList)
                        if (ip.AddressFamily == AddressFamily.InterNetwork) bindings.Add(SSPublicPort.Text, ip.ToString());
                }
                else
                {
                    bindings.Add(SSPublicPort.Text, sSPublicIP);
                }
            }

            foreach (var port in bindings.AllKeys)
            {
                // An empty port fails at once, which also covers a cleared box for an enabled
                // role.
                if (port == "") return false;
                // Port 0 is left out of the conflict check, but the role checks below still reject
                // 0 for any enabled role.
                if (int.Parse(port) != 0)
                {
                    var ips = bindings.GetValues(port);
                    if (ips != null)
                    {
                        foreach (var ip in ips)
                        {
                            // One repeated IP for the port is enough to fail the whole validation.
                            if (Global.PairCount(bindings, port, ip) > 1)
                            {
                                return false;
                            }
                        }
                    }
                }
            }
            // Disabled roles are not checked here, so their port boxes may stay empty or zero.
            if (Global.GetInstallOption("INSTALLACCOUNTSERVER") == "1" || Global.GetInstallOption("INSTALLSLAVEACCOUNTSERVER") == "1")
                if (ASPublicPort.Text == "" || int.Parse(ASPublicPort.Text) == 0)
                    return false;
            if (Global.GetInstallOption("INSTALLSTORAGESERVER") == "1")
                if (SSPublicPort.Text == "" || int.Parse(SSPublicPort.Text) == 0)
                    return false;
            return true;
        }

        public bool OnNext()
        {
            bool correct = ValidateBindings();
            if (!correct)
            {
                Global.LogOrShowMessage("Some bindings are using the same ipaddress:port combination.", "Conflicting Bindings", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.OK, null);
                return false;
            }

            if (ASPublicIPCombo.SelectedValue.ToString() == Properties.Resources.AllIPs)
                Global.SetInstallOption("ASPUBLICIP", "0.0.0.0");
            else
                Global.SetInstallOption("ASPUBLICIP", (string)ASPublicIPCombo.SelectedValue);
            if (SSPublicIPCombo.SelectedValue.ToString() == Properties.Resources.AllIPs)
                Global.SetInstallOption("SSPUBLICIP", "0.0.0.0");
            else
                Global.SetInstallOption("SSPUBLICIP", (string)SSPublicIPCombo.SelectedValue);
            Global.SetInstallOption("ASPUBLICPORT", ASPublicPort.Text);
            Global.SetInstallOption("SSPUBLICPORT", SSPublicPort.Text);

            return true;
        }

        public void OnInit(bool forwardDirection)
        {
            // The stored value becomes either a trimmed address or the All IPs text. If that
            // address is not among the combo items, nothing is selected and the next line falls
            // back to All IPs.
            ASPublicIPCombo.SelectedValue = ParseIpAddress(Conversion.GetLines(Global.GetInstallOption("ASPUBLICIP"))[0]);
            if (ASPublicIPCombo.SelectedValue == null) ASPublicIPCombo.SelectedIndex = 0;
            SSPublicIPCombo.SelectedValue = ParseIpAddress(Conversion.GetLines(Global.GetInstallOption("SSPUBLICIP"))[0]);
            if (SSPublicIPCombo.SelectedValue == null) SSPublicIPCombo.SelectedIndex = 0;
            ASPublicPort.Text = Global.GetInstallOption("ASPUBLICPORT");
            SSPublicPort.Text = Global.GetInstallOption("SSPUBLICPORT");

            // Each group is disabled when its role is not installed, but its values are still
            // saved by OnNext.
            groupAS.IsEnabled = Global.GetInstallOption("INSTALLACCOUNTSERVER") == "1" || Global.GetInstallOption("INSTALLSLAVEACCOUNTSERVER") == "1";
            groupSS.IsEnabled = Global.GetInstallOption("INSTALLSTORAGESERVER") == "1";
        }

        /// <summary>
        /// Only a full clash is changed: when both IPs are equal and both ports are "443", SS moves
        /// to 8443 and AS keeps 443. A different IP or port for either role leaves everything
        /// untouched.
        /// </summary>
        private void CorrectInitialInstallDefaults()
        {
            // we need to set 8443 for properly ssportal to work.
            if (Global.GetInstallOption("ASPUBLICIP") == Global.GetInstallOption("SSPUBLICIP") &&
                Global.GetInstallOption("ASPUBLICPORT") == Global.GetInstallOption("SSPUBLICPORT") &&
                Global.GetInstallOption("SSPUBLICPORT") == "443")
                Global.SetInstallOption("SSPUBLICPORT", "8443");
        }

        private object ParseIpAddress(string address)
        {
            var match = "^([01]?\\d\\d?|2[0-4]\\d|25[0-5])\\.([01]?\\d\\d?|2[0-4]\\d|25[0-5])\\.([01]?\\d\\d?|2[0-4]\\d|25[0-5])\\.([01]?\\d\\d?|2[0-4]\\d|25[0-5])$";
            var regex = new System.Text.RegularExpressions.Regex(match);
            return regex.Match(address).Success && address.Trim() != "0.0.0.0" ? address.Trim() : Properties.Resources.AllIPs;
        }

        private void SSIPCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            BindingHaveChanged();
        }

        private void ASIPCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            BindingHaveChanged();
        }

        private void SSPublicPort_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The masked text is written back before validation, so ValidateBindings reads the
            // filtered value.
            SSPublicPort.Text = mask.Parse(SSPublicPort.Text);
            BindingHaveChanged();
        }

        private void ASPublicPort_TextChanged(object sender, TextChangedEventArgs e)
        {
            ASPublicPort.Text = mask.Parse(ASPublicPort.Text);
            BindingHaveChanged();
        }

        private void BindingHaveChanged()
        {
            // Without a subscriber nothing is validated, which spares a DNS lookup on every
            // keystroke.
            if (BindingsChanged == null) return;

            var correct = ValidateBindings();
            BindingsChanged(correct);
        }

        internal void DoSilentActions()
        {
            // The 443 correction runs before the command-line values are transferred, so it only
            // compares the options present beforehand.
            CorrectInitialInstallDefaults();
            Global.TransferCommandLineParamToInstallOptions("ASPUBLICIP");
            Global.TransferCommandLineParamToInstallOptions("ASPUBLICPORT");
            Global.TransferCommandLineParamToInstallOptions("SSPUBLICIP");
            Global.TransferCommandLineParamToInstallOptions("SSPUBLICPORT");
        }
    }
}
