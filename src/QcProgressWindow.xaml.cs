/*
 * Shows a progress bar and a "[current/total] message" status line for a stepwise QC run; the
 * caller pushes each step through UpdateProgress, which clamps the counts and forces a repaint
 * before returning.
 */
using System;
using System.Globalization;
using System.Windows;

namespace BrariVia
{
    public partial class QcProgressWindow : Window
    {
        public QcProgressWindow()
        {
            InitializeComponent();
        }

        public void UpdateProgress(int currentStep, int totalSteps, string message)
        {
            // Clamping keeps the division valid and the bar within 0–100: totalSteps 0 becomes 1,
            // and step 7 of 5 shows as 5/5 at 100%.
            int total = Math.Max(1, totalSteps);
            int safeCurrent = Math.Max(0, Math.Min(currentStep, total));
            double percent = safeCurrent * 100.0 / total;

            ProgressBar.Value = percent;
            StatusTextBlock.Text = string.Format(
                CultureInfo.InvariantCulture,
                "[{0}/{1}] {2}",
                safeCurrent,
                total,
                message ?? string.Empty);

            // Invoking an empty action at Background priority waits until queued higher-priority
            // work, including rendering, has run, so the new value is drawn while the caller keeps
            // the thread busy.
            Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Background);
        }
    }
}
