/*
 * Shows the login sign-in steps and swaps the account/password step for a second-factor step. The
 * constructor hands both flags to the account/password step. forwardTo2fView builds the
 * second-factor control from the entered email and password box and adds it to the same grid.
 * AnimateTransition then slides and fades the old control out and slides the new one in. Once the
 * animation finishes, the old control is removed, so both controls live in the grid only during
 * the transition.
 */
using System.Windows.Input;
using log4net;
using ErrorReportV2.UserControls.ConversationSteps.LoginViews;
using QuaneVex.WPFStyles;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace ErrorReportV2.UserControls {
	/// <summary>
	/// Interaktionslogik für Login.xaml
	/// </summary>
	public partial class Login : UserControl {
		public static RoutedCommand InsertCommand = new RoutedCommand();
		private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		private bool defaultLogin;

		public Login(bool _defaultLogin, bool forced = false) {
			InitializeComponent();
			defaultLogin = _defaultLogin;
			// The account/password step gets a reference to this control so it can later call
			// forwardTo2fView.
			accountPasswordInput.initialize(this, defaultLogin, forced);
		}

		public void forwardTo2fView(string email, PasswordBoxUC passwordBox) {
			var secondFactorInput = new SecondFactorInput(email, passwordBox);
			// Row 6 puts the new step in the same grid row used by the animation, so the two
			// controls overlap while they move.
			Grid.SetRow(secondFactorInput, 6);
			this.grid.Children.Add(secondFactorInput);

			AnimateTransition(accountPasswordInput, secondFactorInput);
		}

		private void AnimateTransition(UserControl oldControl, UserControl newControl) {
			// Ensure the new control is properly rendered before animating
			newControl.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
			newControl.Arrange(new Rect(newControl.DesiredSize));

			// The storyboard completes after its longest child, 0.5 s. For example, a 400-wide old
			// control ends at X = -200, fully transparent after 0.3 s.
			var storyboard = new Storyboard();

			// Fade out the old control and move it to the left
			DoubleAnimation oldExit = new DoubleAnimation {
				From = 0,
				To = -oldControl.ActualWidth / 2,
				Duration = TimeSpan.FromSeconds(0.3)
			};

			DoubleAnimation oldFadeOut = new DoubleAnimation {
				From = 1,
				To = 0,
				Duration = TimeSpan.FromSeconds(0.3)
			};

			// New control slides in from the right
			DoubleAnimation newEntry = new DoubleAnimation {
				From = newControl.ActualWidth,
				To = 0,
				Duration = TimeSpan.FromSeconds(0.5),
				EasingFunction = new ExponentialEase { EasingMode = EasingMode.EaseOut }
			};

			// Set transformations
			oldControl.RenderTransform = new TranslateTransform();
			// A fresh TranslateTransform on each control is needed because the property paths
			// below target TranslateTransform.X.
			newControl.RenderTransform = new TranslateTransform();

			// Apply animations
			storyboard.Children.Add(oldExit);
			storyboard.Children.Add(oldFadeOut);
			storyboard.Children.Add(newEntry);

			// Assign targets
			Storyboard.SetTarget(oldExit, oldControl);
			Storyboard.SetTargetProperty(oldExit, new PropertyPath("(UIElement.RenderTransform).(TranslateTransform.X)"));

			Storyboard.SetTarget(oldFadeOut, oldControl);
			Storyboard.SetTargetProperty(oldFadeOut, new PropertyPath("Opacity"));

			Storyboard.SetTarget(newEntry, newControl);
			Storyboard.SetTargetProperty(newEntry, new PropertyPath("(UIElement.RenderTransform).(TranslateTransform.X)"));

			storyboard.Begin();

			// Cleanup after animation
			storyboard.Completed += (s, e) => {
				// The old control is removed from the grid only when the storyboard completes.
				this.grid.Children.Remove(oldControl);
			};
		}
	}
}
