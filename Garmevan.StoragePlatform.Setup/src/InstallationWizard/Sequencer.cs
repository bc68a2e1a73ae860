/*
 * Steps through an ordered list of wizard pages using four parallel lists indexed by page: the
 * controls, the skip checks, the Next handlers and the init handlers. The caller fills the lists
 * and then sets Active, which checks that their lengths match and shows the first page. Moving
 * forward runs the current page's Next handler, which can veto the move, then advances past pages
 * whose skip check returns true and runs the target page's init handler. Button state, button text
 * and the cursor are properties that raise PropertyChanged so the window can bind to them.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.ComponentModel;
using Garmevan.StoragePlatform.Setup.InstallationWizard.Properties;
using System.Windows.Input;

namespace Garmevan.StoragePlatform.Setup.InstallationWizard {
    /// <summary>
    /// Provides functionality for navigating a set of IWizardPages
    /// NOTE
    ///  - not thread safe but that is ok for this application
    /// </summary>
    public class Sequencer : INotifyPropertyChanged {
        #region Member Variables

        private readonly List<DelegateOnInit> onInitEventHandlers;
        private readonly List<DelegateOnNext> onNextEventHandlers;
        private readonly List<UserControl> pageSequence;
        private readonly List<DelegateToSkipOrNotToSkip> skipDeterminators;
        private bool active;
        protected bool canGoBack;
        protected bool canGoForward;
        /// <summary>
        /// Changed only through CurrentPageIndex, which keeps it within the page list.
        /// </summary>
        protected int currentPageIndex;
        protected string nextButtonText;

        #endregion

        #region Instantiation

        /// <summary>Initializes a new instance of the <see cref="Sequencer"/> class.</summary>
        public Sequencer() {
            this.pageSequence = new List<UserControl>();
            this.skipDeterminators = new List<DelegateToSkipOrNotToSkip>();
            this.onNextEventHandlers = new List<DelegateOnNext>();
            this.onInitEventHandlers = new List<DelegateOnInit>();
            this.CurrentPageIndex = 0;
        }

        private Cursor windowCursor;
        #endregion

        #region Public Properties
        public bool Active {
            get { return this.active; }

            set {
                // If the lengths differed, an index valid for one list could run past the end of
                // another.
                if (this.pageSequence.Count != this.skipDeterminators.Count) {
                    throw new ApplicationException("Number of Pages and number of SkipDeterminators should be the same.");
                }
                if (this.pageSequence.Count != this.onNextEventHandlers.Count) {
                    throw new ApplicationException("Number of Pages and number of OnNextEventHandlers should be the same.");
                }
                if (this.pageSequence.Count != this.onInitEventHandlers.Count) {
                    throw new ApplicationException("Number of Pages and number of OnInitEventHandlers should be the same.");
                }


                foreach (UserControl ctrl in this.pageSequence)
                    ctrl.Visibility = System.Windows.Visibility.Collapsed;
                // At least one page is required, because with empty lists index 0 throws here.
                this.pageSequence[0].Visibility = System.Windows.Visibility.Visible;
             
                // The pages are reset to show only the first one whatever value is assigned.
                this.active = value;
            }
        }

        /// <summary>Gets the sequence of pages.</summary>
        public List<UserControl> PageSequence {
            get { return this.pageSequence; }
        }

        /// <summary>Gets a list of skip determinators.</summary>
        public List<DelegateToSkipOrNotToSkip> SkipDeterminators {
            get { return this.skipDeterminators; }
        }

        /// <summary>Gets a list of 'on Next' event handlers.</summary>
        public List<DelegateOnNext> OnNextEventHandlers {
            get { return this.onNextEventHandlers; }
        }

        /// <summary>Gets a list of 'on Init' event handlers.</summary>
        public List<DelegateOnInit> OnInitEventHandlers {
            get { return this.onInitEventHandlers; }
        }

        /// <summary>Gets or sets the index of the current page.</summary>
        public int CurrentPageIndex {
            get { return this.currentPageIndex; }
            private set {
                // Out-of-range values are ignored rather than rejected, so stepping past either
                // end leaves the index unchanged. For example, with 4 pages, setting 4 while at 3
                // keeps 3.
                if ((value < this.pageSequence.Count) && (value >= 0)) {
                    this.currentPageIndex = value;
                }
            }
        }

        /// <summary>Gets or sets a value indicating whether we can go back.</summary>
        public bool CanGoBack {
            get { return this.canGoBack; }
            set {
                this.canGoBack = value;
                this.OnPropertyChanged("CanGoBack");
            }
        }

        /// <summary>Gets or sets a value indicating whether we can go forward.</summary>
        public bool CanGoForward {
            get { return this.canGoForward; }
            set {
                this.canGoForward = value;
                this.OnPropertyChanged("CanGoForward");
                // CancelText is derived from canGoForward, so it is announced too: Cancel while
                // forward is possible, Close otherwise.
                this.OnPropertyChanged("CancelText");
            }
        }

        public Cursor WindowCursor {
            get { return this.windowCursor; } 
            set {
                this.windowCursor = value; this.OnPropertyChanged("WindowCursor");
            }
        }
        /// <summary>Gets Cancel / Close Text.</summary>
        public string CancelText {
            get { return this.canGoForward ? Resources.Cancel : Resources.Close; }
        }

        /// <summary>Gets or sets Next Buttun Text.</summary>
        public string NextButtonText {
            get { return this.nextButtonText; }
            set {
                this.nextButtonText = value;
                this.OnPropertyChanged("NextButtonText");
            }
        }
        #endregion

        /// <summary>Occurs when [property changed].</summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #region Public Methods

        /// <summary>Shows the first page.</summary>
        /// <returns>True is successful.</returns>
        public bool ShowFirstPage() {
            if (!this.active) {
                return false;
            }

            this.CurrentPageIndex = 0;
            return this.ShowCurrentPage(true);
        }

        private bool ShowCurrentPage(bool forwardDirection) {
            UpgradeStatus upgradeStatus = Global.DetermineUpgrades();

            if (this.currentPageIndex >= this.pageSequence.Count) {
                return false;
            }

            foreach (UserControl ctrl in this.pageSequence)
                ctrl.Visibility = System.Windows.Visibility.Collapsed;

            // The init handler runs while every page is still hidden, so it can set up its content
            // before the page appears.
            this.OnInitEventHandlers[this.currentPageIndex](forwardDirection);
            this.pageSequence[this.currentPageIndex].Visibility = System.Windows.Visibility.Visible;

            // Back is off on the first and last pages; with 4 pages, only indexes 1 and 2 allow
            // it.
            this.CanGoBack = !(this.currentPageIndex == 0) && !(this.currentPageIndex == this.pageSequence.Count - 1);
            this.CanGoForward = true;

            if (this.currentPageIndex == this.pageSequence.Count - 1 && upgradeStatus.UpgradeFromRelated) {
                this.CanGoForward = false;
            }
            // The page before the last labels the button Install (index 2 of 4 pages). Elsewhere
            // the button reads Next, or Finish on the last page of an upgrade, where forward is
            // off.
            if (this.currentPageIndex == this.pageSequence.Count - 2) {
                this.NextButtonText = Resources.Install;
            }
            else {
                this.NextButtonText = this.CanGoForward ? "Next" : Resources.Finish;
            }
            // This is set after the text is chosen, so on a reinstall the first page keeps the
            // Next text but cannot move forward.
            if (this.currentPageIndex == 0 && upgradeStatus.InstallSameAgain && !upgradeStatus.UpgradeFromRelated) {
                this.CanGoForward = false;
            }
            return true;
        }

        /// <summary>Currents the should be skipped.</summary>
        /// <returns>True if the current should be skipped.</returns>
        protected bool CurrentShouldBeSkipped() {
            // A page with no skip check is never skipped.
            if (CurrentPageIndex >= this.skipDeterminators.Count) {
                return false;
            }
            return this.skipDeterminators[this.currentPageIndex]();
        }

        /// <summary>
        /// This is a temporary lock held while a Next handler runs, separate from CanGoForward,
        /// which ShowCurrentPage sets from the page position.
        /// </summary>
        bool forwardEnabled = false;
        public bool ForwardEnabled {
            get { return this.forwardEnabled; }
            set { 
                this.forwardEnabled = value;
                this.OnPropertyChanged("ForwardEnabled");
            }
        }
        /// <summary>Shows the next page.</summary>
        /// <returns>True if we were able to move forwards; false otherwise.</returns>
        public bool ShowNextPage() {
            if (!this.active) {
                return false;
            }


            try {
                // The wait cursor and the disabled buttons are painted with DoEvents before the
                // Next handler runs, because that handler can block the UI thread while
                // installing.
                WindowCursor = Cursors.Wait;
                ForwardEnabled = false;
                CancelEnabled = false;
                System.Windows.Forms.Application.DoEvents();
                if (this.OnNextEventHandlers[this.currentPageIndex]()) {
                        // Steps forward until it reaches a page that is not skipped. For example,
                        // at index 1 with page 2 skipped, the index ends on 3.
                        do {
                            this.CurrentPageIndex++;
                        }
                        while (this.CurrentShouldBeSkipped());
                    ForwardEnabled = true;
                        return this.ShowCurrentPage(true);
                }

                ForwardEnabled = true;
                return false;
            } finally {
                // Runs on every exit, including exceptions, so the cursor and buttons are
                // restored. On the first page of an upgrade whose check page has been shown, it
                // replaces the text that ShowCurrentPage chose.
                var upgradeStatus = Global.DetermineUpgrades();
                if (this.currentPageIndex == 0 && 
                    upgradeStatus.UpgradeFromRelated &&
                    Global.UpgradeCheckPage) {
                    NextButtonText = "Upgrade Now";
                }
                ForwardEnabled = true;
                CancelEnabled = true;
                WindowCursor = Cursors.Arrow;
            }
        }

        bool cancelEnabled = true;
        public bool CancelEnabled {
            get { return this.cancelEnabled; }
            set {
                this.cancelEnabled = value;
                this.OnPropertyChanged("CancelEnabled");
            }
        }

        /// <summary>Shows the previous page.</summary>
        /// <returns>True if we were able to move to the previous page.</returns>
        public bool ShowPrevPage() {
            if (!this.active) {
                return false;
            }
            
            // Steps back past skipped pages in the same way; at index 0 the setter ignores the
            // decrement.
            do {
                this.CurrentPageIndex--;
            } 
            while (this.CurrentShouldBeSkipped());
            return this.ShowCurrentPage(false);
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// Nothing is raised when no listener is attached.
        /// </summary>
        protected void OnPropertyChanged(string propertyName) {
            if (this.PropertyChanged != null) {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion
    }
}
