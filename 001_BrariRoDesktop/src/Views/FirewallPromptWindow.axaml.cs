/*
 * Shows a firewall prompt window that binds to its view model and closes itself when the model
 * raises RequestClose. Once opened, it moves to the bottom-right of its screen and plays an alert
 * through the shared sound service. A header button toggles that service's mute state and
 * refreshes the icon and tooltip to match. Pressing the header with the left button drags the
 * window.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using BrariRo.Desktop.Services;
using BrariRo.Desktop.ViewModels;

namespace BrariRo.Desktop.Views
{
    public partial class FirewallPromptWindow : Window
    {
        public FirewallPromptWindow()
        {
            InitializeComponent(true);
        }

        /// <summary>
        /// Chaining to the parameterless constructor loads the controls first, so UpdateSoundIcon
        /// can reach SoundIconText and SoundToggleButton.
        /// </summary>
        public FirewallPromptWindow(FirewallPromptViewModel vm) : this()
        {
            DataContext = vm;
            vm.RequestClose += () => Close();
            UpdateSoundIcon();
            // Positioning and the sound wait for Opened, so the screen lookup happens once the
            // window is shown.
            Opened += (s, e) =>
            {
                PositionAtBottomRight();
                FirewallAlertSoundService.Instance.PlayAlertSound();
            };
        }

        private void OnSoundToggleClicked(object sender, RoutedEventArgs e)
        {
            FirewallAlertSoundService.Instance.ToggleMute();
            UpdateSoundIcon();
            // Unmuting plays the sound once, while muting plays nothing.
            if (!FirewallAlertSoundService.Instance.IsMuted)
            {
                FirewallAlertSoundService.Instance.PlayAlertSound();
            }
        }

        private void UpdateSoundIcon()
        {
            if (SoundIconText != null)
            {
                var sound = FirewallAlertSoundService.Instance;
                SoundIconText.Text = sound.IsMuted ? "🔕" : "🔔";
                ToolTip.SetTip(SoundToggleButton, sound.IsMuted
                    ? "Notification Sound: Muted (Click to unmute)"
                    : "Notification Sound: " + sound.ActiveSoundId + " (Click to mute)");
            }
        }

        public void OnHeaderPointerPressed(object sender, PointerPressedEventArgs e)
        {
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                BeginMoveDrag(e);
            }
        }

        private void PositionAtBottomRight()
        {
            try
            {
                // Tries the window's own screen, then the primary screen, then any screen; if none
                // is found, the window keeps its current position.
                Screen screen = Screens.ScreenFromWindow(this) ?? Screens.Primary ?? Screens.All.FirstOrDefault();
                if (screen == null)
                {
                    return;
                }

                PixelRect workingArea = screen.WorkingArea;
                double scaling = screen.Scaling;
                // Non-positive scaling is treated as 1 so that pixel sizes are not zeroed or
                // negated.
                if (scaling <= 0)
                {
                    scaling = 1;
                }

                // An unset or zero size falls back to 440 by 360; at scaling 1.5 that gives 660 by
                // 540 pixels with a 36-pixel margin.
                double width = Width > 0 ? Width : 440;
                double height = Height > 0 ? Height : 360;
                int pixelWidth = (int)Math.Round(width * scaling);
                int pixelHeight = (int)Math.Round(height * scaling);
                int margin = (int)Math.Round(24 * scaling);

                int x = workingArea.Right - pixelWidth - margin;
                int y = workingArea.Bottom - pixelHeight - margin;
                // Clamping keeps the top-left corner inside the working area, even when the window
                // is larger than that area.
                x = Math.Max(workingArea.X, Math.Min(x, workingArea.Right - pixelWidth));
                y = Math.Max(workingArea.Y, Math.Min(y, workingArea.Bottom - pixelHeight));

                Position = new PixelPoint(x, y);
            }
            catch
            {
            }
        }
    }
}
