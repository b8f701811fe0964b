/*
 * A progress dialog for long Revit operations that can be driven from any thread. Each public
 * method returns early once the window has closed, and otherwise re-invokes itself synchronously
 * on the window's dispatcher when called from another thread. It then updates the controls and
 * pumps the dispatcher so the change is painted. The dialog moves from an indeterminate or counted
 * bar to a completion view with an optional review link.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace BrariVia
{
    public partial class ExportProgressWindow : Window
    {
        /// <summary>
        /// Set by CloseWindow and OnClosed. Once true, every update method becomes a no-op, so late
        /// progress calls from queued work never touch a closed window.
        /// </summary>
        private bool _isClosed;
        /// <summary>
        /// Kept so the review button's click handler can open the URL passed to ShowSuccess.
        /// </summary>
        private string _reviewUrl;

        public ExportProgressWindow()
        {
            InitializeComponent();
        }

        public void SetStatus(string status, string detail = "")
        {
            if (_isClosed)
                return;

            // The recursive call through Dispatcher.Invoke runs on the window's thread and checks
            // _isClosed again, because the window may close while the call waits.
            if (!CheckAccess())
            {
                Dispatcher.Invoke(new Action(() => SetStatus(status, detail)));
                return;
            }

            StatusText.Text = status;
            DetailText.Text = detail;
            // A plain status message carries no count, so any "n/m" text left from an earlier
            // determinate phase is hidden.
            ProgressCountText.Visibility = Visibility.Collapsed;
            EnsureUiPump();
        }

        public void ShowSuccess(string status, string detail, string reviewUrl)
        {
            if (_isClosed)
                return;

            if (!CheckAccess())
            {
                Dispatcher.Invoke(new Action(() => ShowSuccess(status, detail, reviewUrl)));
                return;
            }

            // The success layout replaces the bar and count with an icon and buttons. The review
            // button appears only when the URL is not blank.
            _reviewUrl = reviewUrl;
            Title = "Export Complete";
            Height = 270;
            Progress.IsIndeterminate = false;
            Progress.Value = Progress.Maximum;
            Progress.Visibility = Visibility.Collapsed;
            ProgressCountText.Visibility = Visibility.Collapsed;
            SuccessIcon.Visibility = Visibility.Visible;
            CompletionButtons.Visibility = Visibility.Visible;
            OpenReviewButton.Visibility = string.IsNullOrWhiteSpace(_reviewUrl) ? Visibility.Collapsed : Visibility.Visible;
            StatusText.Text = status;
            StatusText.TextAlignment = TextAlignment.Center;
            DetailText.Text = detail;
            DetailText.TextAlignment = TextAlignment.Center;
            // Activate brings the finished dialog to the front so the completion state is noticed.
            Activate();
            EnsureUiPump();
        }

        public void BeginIndeterminate(string status, string detail = "")
        {
            if (_isClosed)
                return;

            if (!CheckAccess())
            {
                Dispatcher.Invoke(new Action(() => BeginIndeterminate(status, detail)));
                return;
            }

            Progress.IsIndeterminate = true;
            ProgressCountText.Visibility = Visibility.Collapsed;
            StatusText.Text = status;
            DetailText.Text = detail;
            EnsureUiPump();
        }

        public void BeginDeterminate(int maximum, string status, string detail = "")
        {
            if (_isClosed)
                return;

            if (!CheckAccess())
            {
                Dispatcher.Invoke(new Action(() => BeginDeterminate(maximum, status, detail)));
                return;
            }

            // A zero or negative maximum becomes 1, so the bar always has a non-empty range. For
            // example, maximum 0 shows "0/1".
            if (maximum <= 0)
            {
                maximum = 1;
            }

            Progress.IsIndeterminate = false;
            Progress.Minimum = 0;
            Progress.Maximum = maximum;
            Progress.Value = 0;
            ProgressCountText.Text = $"0/{maximum}";
            ProgressCountText.Visibility = Visibility.Visible;
            StatusText.Text = status;
            DetailText.Text = detail;
            EnsureUiPump();
        }

        public void UpdateProgress(int value, string detail = "")
        {
            if (_isClosed)
                return;

            if (!CheckAccess())
            {
                Dispatcher.Invoke(new Action(() => UpdateProgress(value, detail)));
                return;
            }

            Progress.IsIndeterminate = false;
            // The value is clamped to the bar's range before display. With Maximum 10, a value of
            // 15 shows "10/10" and a value of -3 shows "0/10".
            Progress.Value = Math.Min(Math.Max(value, (int)Progress.Minimum), Progress.Maximum);
            ProgressCountText.Text = $"{(int)Progress.Value}/{(int)Progress.Maximum}";
            ProgressCountText.Visibility = Visibility.Visible;
            // An empty detail leaves the previous detail text in place, so callers can advance the
            // count without repeating the message.
            if (!string.IsNullOrEmpty(detail))
            {
                DetailText.Text = detail;
            }
            EnsureUiPump();
        }

        public void CloseWindow()
        {
            if (_isClosed)
                return;

            if (!CheckAccess())
            {
                Dispatcher.Invoke(new Action(CloseWindow));
                return;
            }

            // The flag is set before Close so that re-entrant calls made while the window closes
            // return early.
            _isClosed = true;
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Also covers closing through the title bar, which bypasses CloseWindow.
            _isClosed = true;
            base.OnClosed(e);
        }

        private void OpenReviewButton_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_reviewUrl))
                return;

            try
            {
                // UseShellExecute lets the shell open the URL with its registered handler. On
                // failure, the URL is shown in a message box so the user can open it by hand.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_reviewUrl)
                {
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    this,
                    "Unable to open BrariVia automatically. Please navigate to:\n" + _reviewUrl + "\n\nDetails: " + ex.Message,
                    "Open BrariVia Import Review",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            CloseWindow();
        }

        /// <summary>
        /// Queues ExitFrame at Background priority and pushes a nested frame. Higher-priority
        /// pending work such as layout and rendering runs first, then ExitFrame ends the frame and
        /// PushFrame returns. This lets the dialog repaint while its thread is busy running the
        /// export work synchronously.
        /// </summary>
        private void EnsureUiPump()
        {
            var frame = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new DispatcherOperationCallback(ExitFrame), frame);
            Dispatcher.PushFrame(frame);
        }

        private object ExitFrame(object argument)
        {
            if (argument is DispatcherFrame frame)
            {
                frame.Continue = false;
            }

            return null;
        }
    }
}
