/*
 * Runs the main installer window. It builds a three-page Sequencer (welcome, folders, last),
 * registers each page's skip, next and init callbacks, and binds the window and its buttons to it.
 * On load it shows the first page and starts a thread that checks existing installations and sets
 * the install location. A version conflict shuts down with its own exit code; otherwise Busy is
 * cleared and the wizard advances. Busy changes are turned into ForwardEnabled updates on the UI
 * thread, and the last page's CanGoNextChanged also sets ForwardEnabled. Cancel and close paths
 * record telemetry and flush it before shutdown.
 */
#region

using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Setup.SharedCode;
using Garmevan.StoragePlatform.Setup.InstallationWizard.Properties;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Extensibility;
using MessageBox = System.Windows.MessageBox;
using SystemInformation = System.Windows.Forms.SystemInformation;

#endregion

namespace Garmevan.StoragePlatform.Setup.InstallationWizard {
    /// <summary>
    ///     Interaction logic for WindowMain.xaml
    /// </summary>
    public partial class WindowMain : Window, INotifyPropertyChanged {
        /// <summary>
        /// Drives page order and is the DataContext for the window and for both buttons.
        /// </summary>
        protected Sequencer pageSequencer;
        protected readonly TelemetryClient TelemetryClient;
        private string busyText;
        private bool busy;

        public WindowMain() {
            InitializeComponent();

            // A Remote Desktop session gets the low-resolution window shape instead of the normal
            // one.
            if (SystemInformation.TerminalServerSession) {
                imageFormShapeLowRes.Visibility = Visibility.Visible;
            } else {
                imageFormShape.Visibility = Visibility.Visible;
            }

            pageSequencer = new Sequencer();

            // The three pages are added to every sequencer list in the same order: welcome,
            // folders, last.
            pageSequencer.PageSequence.Add(pageWelcome);
            pageSequencer.PageSequence.Add(pageFolders);
            pageSequencer.PageSequence.Add(pageLast);

            pageSequencer.SkipDeterminators.Add(pageWelcome.Skip);
            pageSequencer.SkipDeterminators.Add(pageFolders.Skip);
            pageSequencer.SkipDeterminators.Add(pageLast.Skip);

            pageSequencer.OnNextEventHandlers.Add(pageWelcome.OnNext);
            pageSequencer.OnNextEventHandlers.Add(pageFolders.OnNext);
            pageSequencer.OnNextEventHandlers.Add(pageLast.OnNext);

            pageSequencer.OnInitEventHandlers.Add(pageWelcome.OnInit);
            pageSequencer.OnInitEventHandlers.Add(pageFolders.OnInit);
            pageSequencer.OnInitEventHandlers.Add(pageLast.OnInit);

            pageSequencer.Active = true;

            DataContext = pageSequencer;
            buttonCancel.DataContext = pageSequencer;
            buttonNext.DataContext = pageSequencer;

            // Must be attached before Busy is set below. Otherwise that setter's event would not
            // reach PropertyHasChanged, and Next would not be disabled while the background check
            // runs.
            PropertyChanged += PropertyHasChanged;

            pageWelcome.MainWindow = this;

            Busy = true;

            pageLast.CanGoNextChanged += PageLastCanGoNextChanged;

            TelemetryClient = new TelemetryClient(TelemetryConfiguration.CreateDefault());


        }

        private void PageLastCanGoNextChanged(bool mayContinue) {
            // Sets ForwardEnabled directly. Busy changes in PropertyHasChanged also write this
            // flag, so whichever runs last wins.
            pageSequencer.ForwardEnabled = mayContinue;
        }

        private void PropertyHasChanged(object sender, PropertyChangedEventArgs e) {
            if (e.PropertyName == "Busy") {
                // Busy is set from the background thread in DoStuffThatTakesLong, so the update is
                // marshalled to the UI thread. Invoke is synchronous, so the setter waits until it
                // is applied.
                Dispatcher.Invoke(DispatcherPriority.Normal, new ThreadStart(() => pageSequencer.ForwardEnabled = !Busy));
            }
        }

        public string BusyText {
            get => busyText;
            set {
                busyText = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("BusyText"));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public bool Busy {
            get => busy;
            set {
                busy = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Busy"));
            }
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e) {
            base.OnMouseLeftButtonDown(e);

            DragMove();
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e) {
            if (!pageSequencer.CancelEnabled) {
                return;
            }

            // Asks for confirmation only when the button currently reads the localized Cancel
            // text. Any other text exits at once with code 0. Answering No marks the click
            // handled.
            if (pageSequencer.CancelText == Properties.Resources.Cancel) {
                MessageBoxResult msgResult =
                    MessageBox.Show("Do you want to cancel and exit?", "Confirm",
                                    MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (msgResult == MessageBoxResult.Yes) {
                    TelemetryClient.TrackEvent("Installation Cancelled");
                    // Installed MSIs are removed only once the user is beyond index 1, that is,
                    // past the folders page. Shutdown then exits with 6547.
                    if (pageSequencer.CurrentPageIndex > 1) {
                        Global.UninstallMsis();
                    }
                    App.TelemetryConfiguration.TelemetryChannel.Flush();
                    Application.Current.Shutdown(6547);
                } else {
                    e.Handled = true;
                }
            } else {
                TelemetryClient.TrackEvent("Installer Closed");
                App.TelemetryConfiguration.TelemetryChannel.Flush();
                Application.Current.Shutdown(0);
            }
        }

        private void buttonNext_Click(object sender, RoutedEventArgs e) {
            if (!pageSequencer.ForwardEnabled) {
                return;
            }

            // When no further page exists, the window is hidden and pageLast.OnNext runs on this
            // UI thread. The window closes if it reports finished and is shown again if not.
            if (!pageSequencer.CanGoForward) {
                //now starting cycle
                buttonNext.IsEnabled = false;
                Hide();
                bool finished = pageLast.OnNext();
                //don't work with UI after this, because then we're bound to cross thread exceptions again
                if (finished) {
                    // close application
                    Close();
                } else {
                    Show();
                }
            } else {
                pageSequencer.ShowNextPage();
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e) {
            pageSequencer.ShowFirstPage();

            // The long-running check runs off the UI thread so the first page can draw. Each
            // result is handed back through Dispatcher.Invoke.
            var bg = new Thread(DoStuffThatTakesLong);

            bg.Start();
        }

        private void DoStuffThatTakesLong() {
            Busy = true;

            // UpdateBusyText is the progress callback, so BusyText and its PropertyChanged event
            // fire on this background thread.
            UpgradeStatus AppStatus = Global.DetermineUpgradesAndSetInstallLocation(UpdateBusyText);

            // A matching installed version exits with -7727 and a newer one with -1822. The return
            // ensures Busy is never cleared and no page navigation happens after a conflict.
            if (AppStatus.SameVersionFound) {
                Dispatcher.Invoke(DispatcherPriority.Normal, new ThreadStart(() => {
                    string error = $"This version has already been installed ({AppStatus.HighestVersionInstalled}). Please uninstall this version first before running the installer.";
                    Global.LogOrShowMessage(error, "Version Conflict", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
                    App.TelemetryConfiguration.TelemetryChannel.Flush();
                    Application.Current.Shutdown(-7727);
                }));
                return;
            }

            if (AppStatus.NewerVersionFound) {
                Dispatcher.Invoke(DispatcherPriority.Normal, new ThreadStart(() => {
                    string error = $"A later version has already been installed ({AppStatus.HighestVersionInstalled}). Please uninstall this version first before running the installer.";
                    Global.LogOrShowMessage(error, "Version Conflict", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
                    App.TelemetryConfiguration.TelemetryChannel.Flush();
                    Application.Current.Shutdown(-1822);
                }));
                return;
            }

            try {
                // Count enumerates LocalSqlIntances here on the background thread. Any exception
                // from that is discarded.
                Global.LocalSqlIntances.Count();
            } catch (Exception) {
            }

            Busy = false; //this is necessary, because the setter fires the event

            // Only save screens in after installation or upgrade
            if (AppStatus.UpgradeFromRelated || AppStatus.InstallSameAgain) {
                Dispatcher.Invoke(DispatcherPriority.Normal, new ThreadStart(() => pageSequencer.ShowFirstPage()));
            } else {
                Dispatcher.Invoke(DispatcherPriority.Normal, new ThreadStart(() => pageSequencer.ShowNextPage()));
            }
        }

        private void UpdateBusyText(string message) {
            BusyText = message;
        }

        private void buttonBack_Click(object sender, RoutedEventArgs e) {
            // Back is gated by CancelEnabled, not by a separate back flag.
            if (!pageSequencer.CancelEnabled) {
                return;
            }

            pageSequencer.ShowPrevPage();
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e) {
        }

        private void Window_MouseMove(object sender, MouseEventArgs e) {
        }

        internal void DoSilentInstall() {
            // Runs on the caller's thread without Busy updates. The same-version and newer-version
            // flags are not examined here.
            UpgradeStatus AppStatus = Global.DetermineUpgradesAndSetInstallLocation(UpdateBusyText);

            pageFolders.DoSilentActions(); // This really just takes the default values that
            //are already in memory

            // These actions actually get executed after the msi is launched
            // Only save screens in after installation or upgrade
            if (!AppStatus.UpgradeFromRelated && !AppStatus.InstallSameAgain) {
                pageLast.DoSilentActions();
            }
        }

        private void Window_Closed(object sender, EventArgs e) {
            // Close calls from buttonNext_Click also reach this handler, so every window close
            // flushes telemetry and exits with code 0.
            App.TelemetryConfiguration.TelemetryChannel.Flush();
            Application.Current.Shutdown(0);
        }
    }
}
