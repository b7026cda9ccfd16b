/*
 * A user control that takes its color theme from the stored options and follows later theme
 * changes, opens the options dialog when its image is clicked, and fades in once the mouse has
 * rested over it for a delay, fading out as soon as the mouse leaves. The timer links the enter,
 * tick and leave handlers.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace SyvoRix.VS10X.SuperCopyPaste
{
    public partial class SuperCopyPasteUI : UserControl
    {
		#region Private Fields

        private SuperCopyPasteOptions _options;
        private DispatcherTimer _timerFadeIn;

		#endregion

        #region Constructors

		private SuperCopyPasteUI()
		{
		}

        public SuperCopyPasteUI(SuperCopyPasteOptions options)
		{
			InitializeComponent();

			// The theme is read from the options parameter before the field is set, so the control
			// starts in the stored theme before any change event arrives.
			ChangeTheme((SuperCopyPasteColorThemes)options.LoadOption(SuperCopyPasteOptions.OptionKind.Theme));

			_options = options;
			_options.ThemeChanged += _options_ThemeChanged;
			_timerFadeIn = new DispatcherTimer();
			_timerFadeIn.Interval = new TimeSpan(0, 0, 0, 0, 100);
			_timerFadeIn.Tick += _timerFadeIn_Tick;
			_timerFadeIn.Stop();
		}

		private void _options_ThemeChanged(object sender, SuperCopyPasteOptions.ThemeChangedEventArgs e)
		{
			ChangeTheme(e.Theme);
		}

		/// <summary>
		/// Copies one theme-specific resource into the shared colorThemeBase key; a value outside
		/// the four cases leaves the name empty and the current colors unchanged.
		/// </summary>
		private void ChangeTheme(SuperCopyPasteColorThemes theme)
		{
			String itemName = String.Empty;

			switch (theme)
			{
				case SuperCopyPasteColorThemes.Grayscale:
					itemName = "colorThemeBaseGrayscale";
					break;
				case SuperCopyPasteColorThemes.Red:
					itemName = "colorThemeBaseRed";
					break;
				case SuperCopyPasteColorThemes.Green:
					itemName = "colorThemeBaseGreen";
					break;
				case SuperCopyPasteColorThemes.Blue:
					itemName = "colorThemeBaseBlue";
					break;
			}

			if (itemName.Length > 0)
			{
				Resources["colorThemeBase"] = Resources[itemName];
			}
		}

        #endregion

        private void Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            FOptions fOptions = new FOptions(_options);
            fOptions.ShowDialog();
            // Marks the click handled so the event does not route further.
            e.Handled = true;
        }

        private void _FadeIn()
        {
            System.Windows.Media.Animation.Storyboard storyboard = null;
            try
            {
                storyboard = Resources["storyboardFadeIn"] as System.Windows.Media.Animation.Storyboard;
                storyboard.Begin();
            }
            catch
            {
            }
        }

        private void _FadeOut()
        {
            System.Windows.Media.Animation.Storyboard storyboard = null;
            try
            {
                storyboard = Resources["storyboardFadeOut"] as System.Windows.Media.Animation.Storyboard;
                storyboard.Begin();
            }
            catch
            {
            }
        }

        private void _timerFadeIn_Tick(object sender, EventArgs e)
        {
            _timerFadeIn.Stop();

            // Fades in only if the pointer is still over the control when the 100 ms delay ends,
            // so a quick pass leaves it faded.
            if (this.IsMouseOver)
            {
                _FadeIn();
            }
        }

        private void img_MouseEnter(object sender, MouseEventArgs e)
        {
			Common.Support.RestartTimer(_timerFadeIn);
		}

        private void img_MouseLeave(object sender, MouseEventArgs e)
        {
            _timerFadeIn.Stop();
            _FadeOut();
        }
    }
}
