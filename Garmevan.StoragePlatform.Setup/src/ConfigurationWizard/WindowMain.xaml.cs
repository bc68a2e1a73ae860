/*
 * Runs the configuration wizard window. The constructor registers eleven pages with a Sequencer
 * and adds each page's skip, next and init callbacks in the same page order. It then makes the
 * sequencer the data context of the window and its Cancel, Back and Next buttons. It seeds shared
 * install options with defaults and overwrites them from the saved account and storage service
 * settings and from the installed executable's config file. Page events for password, key and
 * bindings switch Next on or off, the button handlers move through pages via the sequencer, and
 * DoSilentInstall runs the pages' silent actions instead.
 */
using System;
using System.Windows;
using System.Configuration;
using System.Windows.Input;
using Garmevan.StoragePlatform.AccountServer;
using Renvinex.Utilities.Settings;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Setup.InstallationWizard;
using Garmevan.StoragePlatform.Setup.SharedCode;
using Renvinex.Utilities.Strings;
using Garmevan.StoragePlatform.Setup.ConfigurationWizard.Properties;

namespace Garmevan.StoragePlatform.Setup.ConfigurationWizard
{
    /// <summary>
    /// Interaction logic for WindowMain.xaml
    /// </summary>
    public partial class WindowMain: Window
    {
        #region Fields and properties

            /// <summary>
            /// Holds the page order and the Next, Back and Cancel flags; the button handlers below
            /// read and set these flags to gate each click.
            /// </summary>
            protected Sequencer pageSequencer;
            /// <summary>
            /// Window that opened this one; Window_Loaded calls Hide on it, so it must be set
            /// before the window loads or that call throws a NullReferenceException.
            /// </summary>
            public Window CallingWindow { get; set; }

        #endregion

        /// <summary>
        /// Order matters here: InitializeComponent creates the page controls used below, the
        /// service-name options must exist before GetDefaultsFromSettingsFiles builds folders from
        /// them, and INSTALLFOLDER must be settled before it opens the executable config.
        /// </summary>
        public WindowMain()
        {
            InitializeComponent();

            // If we're running over RDP, use the little image
            if (System.Windows.Forms.SystemInformation.TerminalServerSession)
                imageFormShapeLowRes.Visibility = Visibility.Visible;
            else
                imageFormShape.Visibility       = Visibility.Visible;

            // Build the page sequence
            pageSequencer = new Sequencer();

            //Configuration Install Wizard Page sequence
            pageSequencer.PageSequence.Add(PageWelcome);                     //01 - Welcome
            pageSequencer.PageSequence.Add(PageAdvancedScenarios);           //02 - Advanced Scenarios
            pageSequencer.PageSequence.Add(PageActivation);                  //03 - Activation
            pageSequencer.PageSequence.Add(PageFolders);                     //04 - Page Folders
            pageSequencer.PageSequence.Add(PageDbmsInstall);                 //05 - DBMS Install
            pageSequencer.PageSequence.Add(PageDbInstance);                  //06 - DB Instance
            pageSequencer.PageSequence.Add(PageConnectionString);            //07 - Connection String
            pageSequencer.PageSequence.Add(PagePassword);                    //08 - Password
            pageSequencer.PageSequence.Add(PageBindings);                    //09 - Bindings
            pageSequencer.PageSequence.Add(PageInstall);                     //10 - Install
            pageSequencer.PageSequence.Add(PageLast);                        //11 -Last

            // Skip conditions
            pageSequencer.SkipDeterminators.Add(PageWelcome.Skip);              
            pageSequencer.SkipDeterminators.Add(PageAdvancedScenarios.Skip);    
            pageSequencer.SkipDeterminators.Add(PageActivation.Skip);           
            pageSequencer.SkipDeterminators.Add(PageFolders.Skip);              
            pageSequencer.SkipDeterminators.Add(PageDbmsInstall.Skip);          
            pageSequencer.SkipDeterminators.Add(PageDbInstance.Skip);           
            pageSequencer.SkipDeterminators.Add(PageConnectionString.Skip);     
            pageSequencer.SkipDeterminators.Add(PagePassword.Skip);             
            pageSequencer.SkipDeterminators.Add(PageBindings.Skip);             
            pageSequencer.SkipDeterminators.Add(PageInstall.Skip);              
            pageSequencer.SkipDeterminators.Add(PageLast.Skip);                 

            // Next methods
            pageSequencer.OnNextEventHandlers.Add(PageWelcome.OnNext);
            pageSequencer.OnNextEventHandlers.Add(PageAdvancedScenarios.OnNext);
            pageSequencer.OnNextEventHandlers.Add(PageActivation.OnNext);
            pageSequencer.OnNextEventHandlers.Add(PageFolders.OnNext);
            pageSequencer.OnNextEventHandlers.Add(PageDbmsInstall.OnNext);
            pageSequencer.OnNextEventHandlers.Add(PageDbInstance.OnNext);
            pageSequencer.OnNextEventHandlers.Add(PageConnectionString.OnNext);
            pageSequencer.OnNextEventHandlers.Add(PagePassword.OnNext);
            pageSequencer.OnNextEventHandlers.Add(PageBindings.OnNext);
            pageSequencer.OnNextEventHandlers.Add(PageInstall.OnNext);
            pageSequencer.OnNextEventHandlers.Add(PageLast.OnNext);
         
            // OnInit methods
            pageSequencer.OnInitEventHandlers.Add(PageWelcome.OnInit);
            pageSequencer.OnInitEventHandlers.Add(PageAdvancedScenarios.OnInit);
            pageSequencer.OnInitEventHandlers.Add(PageActivation.OnInit);
            pageSequencer.OnInitEventHandlers.Add(PageFolders.OnInit);
            pageSequencer.OnInitEventHandlers.Add(PageDbmsInstall.OnInit);
            pageSequencer.OnInitEventHandlers.Add(PageDbInstance.OnInit);
            pageSequencer.OnInitEventHandlers.Add(PageConnectionString.OnInit);
            pageSequencer.OnInitEventHandlers.Add(PagePassword.OnInit);
            pageSequencer.OnInitEventHandlers.Add(PageBindings.OnInit);
            pageSequencer.OnInitEventHandlers.Add(PageInstall.OnInit);
            pageSequencer.OnInitEventHandlers.Add(PageLast.OnInit);
            
            // Active is set only after all four lists are filled; each list follows the same page
            // order, so a page added to one list belongs at the same position in the others.
            pageSequencer.Active = true;

            // The window and each button take the sequencer as data context, so bindings in the
            // markup resolve against its properties.
            this.DataContext     = pageSequencer;
            buttonCancel.DataContext = pageSequencer;
            buttonBack.DataContext = pageSequencer;
            buttonNext.DataContext = pageSequencer;

            // Create global variables
            InstallationWizard.Global.SetInstallOption("AS_SERVICE_NAME","AS_Service");
            InstallationWizard.Global.SetInstallOption("SS_SERVICE_NAME","SS_Service");
            // Public addresses and ports get defaults here; GetDefaultsFromSettingsFiles replaces
            // them with saved values where the settings load.
            InstallationWizard.Global.SetInstallOption("ASPUBLICIP", "0.0.0.0");
            InstallationWizard.Global.SetInstallOption("SSPUBLICIP", "0.0.0.0");
            InstallationWizard.Global.SetInstallOption("ASPUBLICPORT", "443");
            InstallationWizard.Global.SetInstallOption("SSPUBLICPORT", "8443");

            // If the set the install folder in the command line, use it
            if (!InstallationWizard.Global.InstallOptions.ContainsKey("INSTALLFOLDER"))
                Global.SetDefaultInstallFolder();

            GetDefaultsFromSettingsFiles();

            // Set page handler
            PageLast.MainWindow               = this;
            // Each event passes whether the page's input is correct, and its handler copies that
            // to ForwardEnabled, which buttonNext_Click checks before doing anything.
            PagePassword.PasswordEntered     += new DelegatePasswordEntered(PagePassword_PasswordEntered);
            PageActivation.KeyEntered        += new DelegateKeyEntered(PageActivation_KeyEntered);
            PageBindings.BindingsChanged     += new ControlBindings.DelegateBindingsChanged(PageBindings_BindingsChanged);
        }

        #region Event handlers
            void PageBindings_BindingsChanged(bool correct)
              {
                pageSequencer.ForwardEnabled = correct;
              }

            void PageActivation_KeyEntered(bool correct)
              {
                pageSequencer.ForwardEnabled = correct;
              }

            void PagePassword_PasswordEntered(bool correct)
              {
                pageSequencer.ForwardEnabled = correct;
              }

        #endregion

        /// <summary>
        /// Reads three sources in turn, each inside its own try block whose catch ignores any
        /// exception: account service settings, storage service settings, then the install's
        /// executable config. A failure stops only its own block, and options set in that block
        /// before the failing line stay set, so a source can be partly applied.
        /// </summary>
        private void GetDefaultsFromSettingsFiles()
        {
            try
            {
                // SettingsFolder is reassigned in each block, and the Load and Save that follow
                // use this folder under the settings root, named after the account service.
                SettingsManager.SettingsFolder = Formatting.CombinePath(Global.SettingsRoot, InstallationWizard.Global.GetInstallOption("AS_SERVICE_NAME"));
                var settings = SettingsManager.Load<ASSettings>();


                // A settings file without a server GUID gets a new one and is saved at once, so
                // reading defaults can also write to the settings file.
                if (string.IsNullOrEmpty(settings.ServerGuid))
                {
                    settings.ServerGuid = Guid.NewGuid().ToString();
                    SettingsManager.Save(settings);
                }

                // The activation key and admin password are copied as stored, with no empty check,
                // unlike the storage block's password below.
                InstallationWizard.Global.SetInstallOption("KEY", settings.ActivationKey);
                InstallationWizard.Global.SetInstallOption("ADMINPASSWORD", settings.AdminPass);
                InstallationWizard.Global.SetInstallOption("ASPUBLICIP", settings.PublicIp.ToSingleLine().Trim());
                InstallationWizard.Global.SetInstallOption("ASPUBLICPORT", settings.PublicPort.ToString());

                // A stored port of 0 counts as unset: PublicPort 0 becomes "0" and is replaced by
                // "443".
                if (InstallationWizard.Global.GetInstallOption("ASPUBLICPORT") == "0")
                    InstallationWizard.Global.SetInstallOption("ASPUBLICPORT", "443");
            }

            catch (Exception)
            {
            }

            try
            {
                SettingsManager.SettingsFolder = Formatting.CombinePath(Global.SettingsRoot, InstallationWizard.Global.GetInstallOption("SS_SERVICE_NAME"));
                var settings = SettingsManager.Load<SSSettings>();


                if (string.IsNullOrEmpty(settings.ServerGuid))
                {
                    settings.ServerGuid = Guid.NewGuid().ToString();
                    SettingsManager.Save(settings);
                }

                // The storage service password is used only when ADMINPASSWORD is still null or
                // empty after the account block; otherwise the account value is kept.
                if (string.IsNullOrEmpty(InstallationWizard.Global.GetInstallOption("ADMINPASSWORD")))
                    InstallationWizard.Global.SetInstallOption("ADMINPASSWORD", settings.AdminPass);

                InstallationWizard.Global.SetInstallOption("SSPUBLICIP", settings.PublicIp.ToSingleLine().Trim());
                InstallationWizard.Global.SetInstallOption("SSPUBLICPORT", settings.PublicPort.ToString());

                // Same rule as the account port: "0" is put back to "8443".
                if (InstallationWizard.Global.GetInstallOption("SSPUBLICPORT") == "0")
                    InstallationWizard.Global.SetInstallOption("SSPUBLICPORT", "8443");

                // Only the first storage volume becomes DATAFOLDER; with an empty or null list
                // this line throws and only this step is lost, since the options above are already
                // set.
                InstallationWizard.Global.SetInstallOption("DATAFOLDER", settings.StorageVolumes[0]);
            }

            catch (Exception)
            {
            }


            // ------------------------- Connection strings --------------------------

            try
            {
                // Opens the configuration of the executable named by AsExecutableName inside
                // INSTALLFOLDER. ConnectionStrings[name] returns null for a missing entry, so a
                // missing BackupServer entry leaves both options unset, while a missing
                // ReportServer entry leaves only CONNECTIONSTRING set.
                var serverConfiguration = ConfigurationManager.OpenExeConfiguration(Formatting.CombinePath(InstallationWizard.Global.GetInstallOption("INSTALLFOLDER"), InstallationWizard.Global.AsExecutableName));
                InstallationWizard.Global.SetInstallOption("CONNECTIONSTRING", serverConfiguration.ConnectionStrings.ConnectionStrings["BackupServer"].ConnectionString);
                InstallationWizard.Global.SetInstallOption("CONNECTIONSTRINGREPORTS", serverConfiguration.ConnectionStrings.ConnectionStrings["ReportServer"].ConnectionString);
            }

            catch (Exception)
            {
            }
        }

        #region Event handlers
            /// <summary>
            /// Left-button presses that reach the window start DragMove, letting the user drag the
            /// window by its body.
            /// </summary>
            protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
            {
                base.OnMouseLeftButtonDown(e);
                this.DragMove();
            }

            private void imageFormShape_ImageFailed(object sender, ExceptionRoutedEventArgs e)
            {

            }
        
            /// <summary>
            /// Before the last page, unless a single page is showing, Cancel asks for confirmation
            /// and Yes sets DialogResult to false, while No keeps the wizard open. On the last page
            /// or a single page it instead sets PageLast.TryingToExit, runs the console installer
            /// through PageCongratulations and sets DialogResult to true.
            /// </summary>
            private void buttonCancel_Click(object sender, RoutedEventArgs e)
            {
                // CancelEnabled is cleared while buttonNext_Click runs the install, so Cancel does
                // nothing then.
                if (!pageSequencer.CancelEnabled) return;

                if (!pageSequencer.OnLastPage() && !pageSequencer.ShowingSinglePage)
                {
                    var result = MessageBox.Show("Do you want to cancel and exit?", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Question);

                    if (result == MessageBoxResult.Yes)
                        DialogResult = false;
                }

                else
                {
                    PageLast.TryingToExit = true;
                    PageCongratulations.RunConsoleInstaller();
                    DialogResult          = true;
                }
            }

            /// <summary>
            /// Three paths: when LastPageIsNext() and PageLast.Skip() are both true, the install
            /// runs at once and the congratulations page follows; on the last page PageLast.OnNext
            /// decides whether congratulations is shown; otherwise the sequencer moves to the next
            /// page.
            /// </summary>
            private void buttonNext_Click(object sender, RoutedEventArgs e)
            {
                if (!pageSequencer.ForwardEnabled) return;

                if (pageSequencer.LastPageIsNext() && PageLast.Skip())
                {
                    // Next and Cancel are switched off for the install; the finally block turns
                    // both back on whether PageInstall.OnNext returns true, returns false or
                    // throws.
                    pageSequencer.CancelEnabled  = false;
                    pageSequencer.ForwardEnabled = false;

                    // Invoke runs the work on the window's own dispatcher at Input priority and
                    // waits for it, so this handler returns only after the install and page switch
                    // finish; an exception from PageInstall.OnNext leaves through Invoke after the
                    // finally runs.
                    Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Input,
                                 new System.Threading.ThreadStart(() =>
                                                                  {
                                                                      try
                                                                      {
                                                                          if (PageInstall.OnNext())
                                                                          {
                                                                              try
                                                                              {
                                                                                  // PageLast is skipped, so its silent actions run
                                                                                  // here in place of its page; then both directions
                                                                                  // are locked before PageCongratulations, which is
                                                                                  // not in the page sequence, is shown with its own
                                                                                  // init callback.
                                                                                  PageLast.DoSilentActions();
                                                                                  pageSequencer.CanGoForward = false;
                                                                                  pageSequencer.CanGoBack    = false;
                                                                                  pageSequencer.Show(PageCongratulations, PageCongratulations.OnInit);
                                                                              }

                                                                              catch (Exception ex)
                                                                              {
                                                                                  // Only failures of these final steps are caught
                                                                                  // here, and they are reported in a warning box with
                                                                                  // the full exception text.
                                                                                  MessageBox.Show("Exception occurred: " + ex, "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                                                              }
                                                                          }
                                                                      }

                                                                      finally
                                                                      {
                                                                          pageSequencer.ForwardEnabled = true;
                                                                          pageSequencer.CancelEnabled  = true;
                                                                      }
                                                                  }));
                }

                else if (pageSequencer.OnLastPage())
                {
                    // Forward is locked before PageLast.OnNext runs and stays locked even if it
                    // returns false and congratulations is not shown.
                    pageSequencer.CanGoForward = false;
                    if (PageLast.OnNext())
                        pageSequencer.Show(PageCongratulations, PageCongratulations.OnInit);
                }

                else
                    pageSequencer.ShowNextPage();
            }

            /// <summary>
            /// Hides the calling window, shows the first page and enables Next; page events can
            /// turn Next off again afterwards.
            /// </summary>
            private void Window_Loaded(object sender, RoutedEventArgs e)
            {
                CallingWindow.Hide();

                pageSequencer.ShowFirstPage();
                pageSequencer.ForwardEnabled = true;
            }
        
            private void buttonBack_Click(object sender, RoutedEventArgs e)
            {
                // Back is gated by CancelEnabled too, so it is blocked while the install in
                // buttonNext_Click runs.
                if (!pageSequencer.CancelEnabled) return;

                pageSequencer.ShowPrevPage();
            }

            private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
            {
            }

            private void Window_MouseMove(object sender, MouseEventArgs e)
            {
            }
        #endregion

        /// <summary>
        /// Calls the pages' silent actions in wizard page order, PageInstall before PageLast, using
        /// the install options the constructor already set from defaults and settings files.
        /// </summary>
        public void DoSilentInstall()
        {
            PageWelcome.DoSilentActions();
            PageAdvancedScenarios.DoSilentActions();
            PageActivation.DoSilentActions();
            PageFolders.DoSilentActions();
            PageConnectionString.DoSilentActions();
            PagePassword.DoSilentActions();
            PageBindings.DoSilentActions();
            PageInstall.DoSilentActions();
            PageLast.DoSilentActions();
        }

        private void Window_Closed(object sender, EventArgs e)
        {

        }
    }
}
