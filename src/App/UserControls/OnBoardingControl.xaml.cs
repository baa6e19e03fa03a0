/*
 * Runs an onboarding carousel in which radio buttons pick a page, left and right arrows step
 * between pages, and a timer moves to the next page every five seconds. currentPage is one-based,
 * while the radio buttons and storyboards sit in parallel zero-based lists, so page n uses index n
 * - 1. The handlers keep the arrows in step with currentPage, hiding Left on page 1 and Right on
 * the last page. With onboardingScreens at 1, the constructor hides the navigation and never
 * starts the timer.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace TalveTro.App.UserControls
{
    /// <summary>
    /// Interaction logic for OnBoardingControl.xaml
    /// </summary>
    public partial class OnBoardingControl : UserControl
    {
        /// <summary>
        /// Parallel to OnboardingStories: index i holds the radio button for page i + 1, and both
        /// lists are filled in InitializeRadioButtonAndStories.
        /// </summary>
        private List<RadioButton> OnboardingRadioButtons;
        private List<BeginStoryboard> OnboardingStories;
        private Dispatcher dispatcher;

        /// <summary>
        /// One-based number of the page currently shown; the click handlers and RunCarousel keep it
        /// in 1..onboardingScreens.
        /// </summary>
        private int currentPage = 1;

        /// <summary>
        /// If you need to add more onboarding pages, just increase the <code>onboardingScreens</code>
        /// value and add the required storyboards and images.
        /// </summary>
        private int onboardingScreens = 1;

        public OnBoardingControl()
        {
            InitializeComponent();
            InitializeRadioButtonAndStories();
            dispatcher = System.Windows.Application.Current.Dispatcher;
            #region conditional_onboard_preview
            if (onboardingScreens > 1)
            {
                // RunCarousel is async void, so this call returns once it reaches its first delay;
                // the first automatic page change comes five seconds later.
                dispatcher.Invoke(() => RunCarousel());
            }
            else
            {
                // A single page needs no navigation, so both arrows and the lone page indicator
                // are hidden.
                LeftButton.Visibility = Visibility.Hidden;
                RightButton.Visibility = Visibility.Hidden;
                BeginButton.Visibility = Visibility.Hidden;
            }
            #endregion
        }

        #region helpers
        private void InitializeRadioButtonAndStories()
        {
            #region radioButtonList
            OnboardingRadioButtons = new List<RadioButton>()
            {
                BeginButton,
                SecondButton,
                ThirdButton,
                ForthButton,
                FifthButton
            };
            OnboardingStories = new List<BeginStoryboard>()
            {
                MyBeginStoryboard1,
                MyBeginStoryboard2,
                MyBeginStoryboard3,
                MyBeginStoryboard4,
                MyBeginStoryboard5
            };
            #endregion
            #region radioButtonVisbilityInit
            // Only the first onboardingScreens radio buttons are shown. onboardingScreens must
            // stay at or below 5, the length of both lists, or this loop and the navigation index
            // past the end.
            for (int i = 0; i < onboardingScreens; i++)
            {
                OnboardingRadioButtons[i].Visibility = Visibility.Visible;
            }
            #endregion
        }

        public async void RunCarousel()
        {
            await Task.Delay(5000);
            // Reaching or passing the last page wraps to page 1 (index 0). For example, with 3
            // screens and a start on page 1, the ticks show page 2, then page 3, and the third
            // tick returns to page 1.
            if (currentPage >= onboardingScreens)
            {
                LeftButton.Visibility = Visibility.Hidden;
                RightButton.Visibility = Visibility.Visible;
                OnboardingStories[0].Storyboard.Begin();
                OnboardingRadioButtons[0].IsChecked = true;

                currentPage = 1;
            }
            else
            {
                // currentPage is one-based, so indexing with it selects the next page, e.g. on page
                // 2 it begins story index 2, page 3.
                OnboardingStories[currentPage].Storyboard.Begin();
                OnboardingRadioButtons[currentPage].IsChecked = true;
                currentPage++;

                LeftButton.Visibility = Visibility.Visible;

                if (currentPage == onboardingScreens)
                {
                    RightButton.Visibility = Visibility.Hidden;
                }
                else
                {
                    RightButton.Visibility = Visibility.Visible;
                }
            }
            // Calls itself without awaiting, so a fresh five-second wait starts after every step
            // and the cycle has no stop condition in this class.
            RunCarousel();
        }
        #endregion

        #region buttonsHandler
        /// <summary>
        /// The radio-button handlers only record the chosen page and set the arrows; they begin no
        /// storyboard here. Right stays visible only when a later page exists: with 3 screens, page
        /// 2 shows it and page 3 hides it.
        /// </summary>
        public void BeginButtonClicked(object sender, RoutedEventArgs args)
        {
            LeftButton.Visibility = Visibility.Hidden;
            RightButton.Visibility = Visibility.Visible;
            currentPage = 1;
        }
        public void SecondButtonClicked(object sender, RoutedEventArgs args)
        {
            LeftButton.Visibility = Visibility.Visible;
            currentPage = 2;
            if (onboardingScreens > 2)
            {
                RightButton.Visibility = Visibility.Visible;
            }
            else
            {
                RightButton.Visibility = Visibility.Hidden;
            }
        }
        public void ThirdButtonClicked(object sender, RoutedEventArgs args)
        {
            LeftButton.Visibility = Visibility.Visible;
            currentPage = 3;
            if (onboardingScreens > 3)
            {
                RightButton.Visibility = Visibility.Visible;
            }
            else
            {
                RightButton.Visibility = Visibility.Hidden;
            }
        }
        public void ForthButtonClicked(object sender, RoutedEventArgs args)
        {
            LeftButton.Visibility = Visibility.Visible;
            currentPage = 4;
            if (onboardingScreens > 4)
            {
                RightButton.Visibility = Visibility.Visible;
            }
            else
            {
                RightButton.Visibility = Visibility.Hidden;
            }
        }
        public void FifthButtonClicked(object sender, RoutedEventArgs args)
        {
            LeftButton.Visibility = Visibility.Visible;
            RightButton.Visibility = Visibility.Hidden;
            currentPage = 5;
        }

        public void LeftButtonClicked(object sender, RoutedEventArgs args)
        {
            // The code decrements first and then indexes with currentPage - 1, so from page 3 it
            // lands on page 2 and begins story index 1. Left is hidden on page 1, which keeps this
            // button from taking currentPage below 1.
            currentPage--;
            RightButton.Visibility = Visibility.Visible;
            OnboardingStories[currentPage - 1].Storyboard.Begin();
            OnboardingRadioButtons[currentPage - 1].IsChecked = true;

            if (currentPage == 1)
            {
                LeftButton.Visibility = Visibility.Hidden;
            }
            else
            {
                LeftButton.Visibility = Visibility.Visible;
            }
        }
        public void RightButtonClicked(object sender, RoutedEventArgs args)
        {
            // Mirrors LeftButtonClicked: from page 2 of 3 it moves to page 3, begins story index 2
            // and hides Right, so this button cannot take currentPage past onboardingScreens.
            currentPage++;
            LeftButton.Visibility = Visibility.Visible;
            OnboardingStories[currentPage - 1].Storyboard.Begin();
            OnboardingRadioButtons[currentPage - 1].IsChecked = true;

            if (currentPage == onboardingScreens)
            {
                RightButton.Visibility = Visibility.Hidden;
            }
            else
            {
                RightButton.Visibility = Visibility.Visible;
            }
        }


        #endregion
    }
}
