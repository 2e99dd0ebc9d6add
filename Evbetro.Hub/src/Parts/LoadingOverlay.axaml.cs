/*
 * Shows a loading message, an optional progress bar with percentage, an optional status line and a
 * rotating spinner. Five styled properties hold the state. A change to any of them calls
 * UpdateDisplay, which pushes the values into named child controls that the constructor looked up
 * once after the XAML loaded. UpdateDisplay also starts the spinner timer while the overlay is
 * visible and stops it otherwise.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using System;

namespace Evbetro.Hub.Parts
{
    /// <summary>
    /// Professional loading overlay for async data loading operations
    /// </summary>
    public partial class LoadingOverlay : UserControl
    {
        /// <summary>
        /// Registered on this class under the name IsVisible with a default of true, separately
        /// from the inherited visibility property; UpdateDisplay copies its value into
        /// base.IsVisible.
        /// </summary>
        public static readonly StyledProperty<bool> IsVisibleProperty =
            AvaloniaProperty.Register<LoadingOverlay, bool>(nameof(IsVisible), true);

        public static readonly StyledProperty<string> MessageProperty =
            AvaloniaProperty.Register<LoadingOverlay, string>(nameof(Message), "Loading...");

        public static readonly StyledProperty<string> StatusMessageProperty =
            AvaloniaProperty.Register<LoadingOverlay, string>(nameof(StatusMessage), "");

        public static readonly StyledProperty<double> ProgressProperty =
            AvaloniaProperty.Register<LoadingOverlay, double>(nameof(Progress), 0);

        public static readonly StyledProperty<bool> ShowProgressProperty =
            AvaloniaProperty.Register<LoadingOverlay, bool>(nameof(ShowProgress), true);

        private TextBlock? _messageText;
        private Border? _progressContainer;
        private Border? _progressFill;
        private TextBlock? _progressText;
        private TextBlock? _statusText;
        private Border? _spinnerContainer;
        private DispatcherTimer? _spinnerTimer;

        public bool IsVisible
        {
            get => GetValue(IsVisibleProperty);
            set => SetValue(IsVisibleProperty, value);
        }

        public string Message
        {
            get => GetValue(MessageProperty);
            set => SetValue(MessageProperty, value);
        }

        public string StatusMessage
        {
            get => GetValue(StatusMessageProperty);
            set => SetValue(StatusMessageProperty, value);
        }

        public double Progress
        {
            get => GetValue(ProgressProperty);
            set => SetValue(ProgressProperty, value);
        }

        public bool ShowProgress
        {
            get => GetValue(ShowProgressProperty);
            set => SetValue(ShowProgressProperty, value);
        }

        public LoadingOverlay()
        {
            InitializeComponent();
            // These lookups only work after InitializeComponent has loaded the XAML; a missing
            // name leaves the field null, and UpdateDisplay then skips that part.
            _messageText = this.FindControl<TextBlock>("MessageText");
            _progressContainer = this.FindControl<Border>("ProgressContainer");
            _progressFill = this.FindControl<Border>("ProgressFill");
            _progressText = this.FindControl<TextBlock>("ProgressText");
            _statusText = this.FindControl<TextBlock>("StatusText");
            _spinnerContainer = this.FindControl<Border>("SpinnerContainer");
            
            // Subscribed before the first UpdateDisplay, so later changes redraw; the first call
            // applies the default values.
            this.PropertyChanged += LoadingOverlay_PropertyChanged;
            UpdateDisplay();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        private void LoadingOverlay_PropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            // Only these five properties count; base.IsVisible is a different property, so setting
            // it inside UpdateDisplay does not call UpdateDisplay again.
            if (e.Property == IsVisibleProperty || 
                e.Property == MessageProperty || 
                e.Property == StatusMessageProperty ||
                e.Property == ProgressProperty ||
                e.Property == ShowProgressProperty)
            {
                UpdateDisplay();
            }
        }

        private void UpdateDisplay()
        {
            base.IsVisible = IsVisible;
            
            // StartSpinner replaces the timer, so any property change while visible restarts the
            // rotation from angle 0.
            if (IsVisible)
            {
                StartSpinner();
            }
            else
            {
                StopSpinner();
            }
            
            if (_messageText != null)
            {
                _messageText.Text = Message ?? "Loading...";
            }
            
            // Looked up on every call rather than cached in a field.
            var progressSection = this.FindControl<StackPanel>("ProgressSection");
            if (progressSection != null)
            {
                progressSection.IsVisible = ShowProgress;
            }
            
            if (_progressContainer != null)
            {
                _progressContainer.IsVisible = ShowProgress;
            }
            
            if (_progressFill != null)
            {
                // Progress 45 gives 45/100*300 = 135; Progress 150 clamps to 100, giving 300;
                // Progress 2 gives 6, which the next step raises to the 12 minimum.
                var clampedProgress = Math.Max(0, Math.Min(100, Progress));
                var maxWidth = 300.0;
                var width = (clampedProgress / 100.0) * maxWidth;
                _progressFill.Width = Math.Max(12, width);
            }
            
            if (_progressText != null)
            {
                // Uses the unclamped value rounded to a whole number, so 150 shows "150%" and 45.6
                // shows "46%".
                _progressText.Text = $"{Progress:F0}%";
                _progressText.IsVisible = ShowProgress;
            }
            
            if (_statusText != null)
            {
                _statusText.Text = StatusMessage ?? "";
                // The status line is hidden when StatusMessage is null or empty.
                _statusText.IsVisible = !string.IsNullOrEmpty(StatusMessage);
            }
        }

        private void StartSpinner()
        {
            try
            {
                // Animation needs the container's RenderTransform to be a RotateTransform;
                // otherwise no timer is created and the spinner stays still.
                if (_spinnerContainer?.RenderTransform is RotateTransform spinner)
                {
                    // The old timer is stopped before it is replaced, so only one timer drives the
                    // angle.
                    _spinnerTimer?.Stop();
                    
                    _spinnerTimer = new DispatcherTimer
                    {
                        Interval = TimeSpan.FromMilliseconds(50)
                    };
                    
                    // The closure captures this angle, so each new timer starts from 0 with its
                    // own counter.
                    double currentAngle = 0;
                    _spinnerTimer.Tick += (sender, e) =>
                    {
                        currentAngle += 8; // 8 degrees per frame for smooth rotation
                        // At 8 degrees per 50 ms tick, a full turn takes 45 ticks, about 2.25
                        // seconds; reaching 360 wraps back to 0.
                        if (currentAngle >= 360)
                            currentAngle = 0;
                            
                        spinner.Angle = currentAngle;
                    };
                    
                    _spinnerTimer.Start();
                }
            }
            catch (Exception)
            {
                // Ignore spinner errors - the overlay will still work without animation
            }
        }

        private void StopSpinner()
        {
            try
            {
                // Clearing the field lets the next StartSpinner build a fresh timer; the stopped
                // timer no longer ticks.
                _spinnerTimer?.Stop();
                _spinnerTimer = null;
            }
            catch (Exception)
            {
                // Ignore timer disposal errors
            }
        }
    }
}
