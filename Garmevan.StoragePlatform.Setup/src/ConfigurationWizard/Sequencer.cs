/*
 * Drives a wizard through an ordered list of pages, with three more lists kept in parallel by
 * index: skip tests, OnNext handlers and OnInit handlers. Setting Active checks that the four
 * lists have equal length, and navigation does nothing until it is active. Forward moves are
 * deferred through a short dispatcher timer, and the wait cursor and disabled buttons are set
 * before the timer fires. Then the page's OnNext handler decides whether to advance past any
 * skipped pages. Button text, enablement and cursor are exposed as properties that raise
 * PropertyChanged for binding. Show displays one page outside the sequence and freezes forward
 * navigation.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using sp = Garmevan.StoragePlatform.Setup.ConfigurationWizard.Properties;

namespace Garmevan.StoragePlatform.Setup.ConfigurationWizard
{
    public class Sequencer : INotifyPropertyChanged
    {
        #region private variables

        /// <summary>
        /// Entry i of each of these lists belongs to page i of pageSequence.
        /// </summary>
        private readonly List<DelegateOnInit> onInitEventHandlers;
        private readonly List<DelegateOnNext> onNextEventHandlers;
        private readonly List<UserControl> pageSequence;
        private readonly List<DelegateToSkipOrNotToSkip> skipDeterminators;
        private bool active;
        protected bool canGoBack;
        protected bool canGoForward;
        protected int currentPageIndex;
        protected string nextButtonText;
        private bool showingSinglePage;
        private Cursor windowCursor;
        private bool forwardEnabled = true;
        #endregion

        #region constructor

        public Sequencer()
        {
            pageSequence = new List<UserControl>();
            skipDeterminators = new List<DelegateToSkipOrNotToSkip>();
            onNextEventHandlers = new List<DelegateOnNext>();
            onInitEventHandlers = new List<DelegateOnInit>();

            // With the list still empty this assignment is ignored by the setter, so the index
            // stays at its default of 0.
            CurrentPageIndex = 0;
        }

        #endregion

        #region Properties

        public bool Active
        {
            get { return active; }
            set
            {
                // The lengths are checked only when Active is assigned (true or false), so lists
                // changed later through the getters are not rechecked.
                if (pageSequence.Count != skipDeterminators.Count)
                    throw new ApplicationException(
                        "Number of Pages and number of SkipDeterminators should be the same.");
                if (pageSequence.Count != onNextEventHandlers.Count)
                    throw new ApplicationException(
                        "Number of Pages and number of OnNextEventHandlers should be the same.");
                if (pageSequence.Count != onInitEventHandlers.Count)
                    throw new ApplicationException(
                        "Number of Pages and number of OnInitEventHandlers should be the same.");
                active = value;
            }
        }

        public List<UserControl> PageSequence
        {
            get { return pageSequence; }
        }

        public List<DelegateToSkipOrNotToSkip> SkipDeterminators
        {
            get { return skipDeterminators; }
        }

        public List<DelegateOnNext> OnNextEventHandlers
        {
            get { return onNextEventHandlers; }
        }

        public List<DelegateOnInit> OnInitEventHandlers
        {
            get { return onInitEventHandlers; }
        }

        public int CurrentPageIndex
        {
            get { return currentPageIndex; }
            private set
            {
                // Out-of-range values are silently dropped, so stepping past either end leaves the
                // index where it was.
                if (value < pageSequence.Count && value >= 0)
                    currentPageIndex = value;
            }
        }

        public bool CanGoBack
        {
            get { return canGoBack; }
            set
            {
                canGoBack = value;
                OnPropertyChanged("CanGoBack");
            }
        }

        public bool CanGoForward
        {
            get { return canGoForward; }
            set
            {
                canGoForward = value;
                OnPropertyChanged("CanGoForward");
                // CancelText is derived from canGoForward, so listeners must also be told it
                // changed.
                OnPropertyChanged("CancelText");
            }
        }
        public bool ForwardEnabled
        {
            get { return forwardEnabled; }
            set
            {
                forwardEnabled = value;
                OnPropertyChanged("ForwardEnabled");
            }
        }
        public Cursor WindowCursor
        {
            get { return windowCursor; }
            set
            {
                windowCursor = value;
                OnPropertyChanged("WindowCursor");
            }
        }

        public String CancelText
        {
            // The cancel button reads Cancel while forward moves are possible and Close otherwise.
            get { return canGoForward ? sp.Resources.Cancel : sp.Resources.Close; }
        }

        public String NextButtonText
        {
            get { return nextButtonText; }
            set
            {
                nextButtonText = value;
                OnPropertyChanged("NextButtonText");
            }
        }

        #endregion

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Methods

        public bool ShowFirstPage()
        {
            if (!active) return false;

            CurrentPageIndex = 0;
            return ShowCurrentPage(true);
        }

        private bool ShowCurrentPage(bool forwardDirection)
        {
            // With no pages, index 0 is not below Count 0, so nothing is shown and false is
            // returned.
            if (currentPageIndex >= pageSequence.Count) return false;

            foreach (UserControl page in pageSequence)
                page.Visibility = Visibility.Hidden;

            // The page's OnInit runs before it becomes visible and learns whether the user arrived
            // by Next or Back.
            OnInitEventHandlers[currentPageIndex].Invoke(forwardDirection);
            pageSequence[currentPageIndex].Visibility = Visibility.Visible;

            // Back is disabled on the first and last pages. With five pages, only indexes 1 to 3
            // allow it.
            CanGoBack = currentPageIndex != 0 && currentPageIndex != pageSequence.Count - 1;
            CanGoForward = true;

            // With five pages, index 3 shows Install, index 4 shows Finish and the rest show Next.
            // With two pages, the first page already shows Install.
            if (currentPageIndex == pageSequence.Count - 2) //If we're on the NEXT LAST page
                NextButtonText = sp.Resources.Install;
            else
                NextButtonText = currentPageIndex == pageSequence.Count - 1 ? sp.Resources.Finish : sp.Resources.Next;
            WindowCursor = Cursors.Arrow;

            return true;
        }

        public bool OnLastPage()
        {
            return currentPageIndex == pageSequence.Count - 1;
        }

        public bool LastPageIsNext()
        {
            return currentPageIndex == pageSequence.Count - 2;
        }

        protected bool CurrentShouldBeSkipped()
        {
            // Indexes with no skip test are treated as not skipped.
            if (CurrentPageIndex >= skipDeterminators.Count)
                return false;
            return skipDeterminators[currentPageIndex].Invoke();
        }


        public bool ShowNextPage()
        {
            if (!active) return false;
            // In single-page mode the call reports success without moving.
            if (showingSinglePage) return true;

            WindowCursor = Cursors.Wait;
            ForwardEnabled = false;
            CancelEnabled=false;
            // Running the handler on a later dispatcher tick lets the wait cursor and disabled
            // buttons be processed before possibly long OnNext work.
            var timer = new DispatcherTimer(DispatcherPriority.Normal);
            timer.Tick += new EventHandler(timer_Tick);
            timer.Interval = TimeSpan.FromMilliseconds(50);
            timer.Start();
            return true;

        }

        void timer_Tick(object sender, EventArgs e)
        {
            try
            {
                ((DispatcherTimer)sender).Stop();
                // The current page's OnNext result decides the move: false keeps the user on the
                // page and only re-enables Next.
                if (OnNextEventHandlers[currentPageIndex].Invoke())
                {
                    // The loop moves at least one page and then past every page whose skip test is
                    // true. For example, from page 1 with page 2 skipped, it lands on page 3.
                    do
                    {
                        CurrentPageIndex++;
                    } while (CurrentShouldBeSkipped());
                    ForwardEnabled = true;
                    ShowCurrentPage(true);
                }
                else

                {
                    ForwardEnabled = true;
                }
            }
            finally
            {
                WindowCursor = Cursors.Arrow;
                CancelEnabled = true;
            }

        }

        public bool ShowPrevPage()
        {
            if (!active) return false;

            // Back uses the same skip loop in reverse and passes false so OnInit sees a backward
            // arrival.
            do
            {
                CurrentPageIndex--;
            } while (CurrentShouldBeSkipped());
            ForwardEnabled = true;
            return ShowCurrentPage(false);
        }

        public bool CancelEnabled
        {
            get { return cancelEnabled; }
            set
            {
                cancelEnabled = value;
                OnPropertyChanged("CancelEnabled");
            }
        }

        /// <summary>
        /// Cancel starts enabled, and ShowNextPage disables it only while a forward move is
        /// pending.
        /// </summary>
        private bool cancelEnabled=true;

        #endregion

        protected void OnPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The page need not belong to the sequence. The flag set here is never cleared in this
        /// class, so later ShowNextPage calls do nothing but return true.
        /// </summary>
        internal void Show(UserControl page, DelegateOnInit onInit)
        {
            foreach (UserControl currentPage in pageSequence)
                currentPage.Visibility = Visibility.Hidden;
            onInit(true);
            page.Visibility = Visibility.Visible;

            showingSinglePage = true;
        }

        public bool ShowingSinglePage {
            get
            {
                return showingSinglePage;
            }
        }
    }
}
