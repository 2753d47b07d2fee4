/*
 * Shows the progress of probing a range of slave addresses while MainWindow adds slaves. The
 * window owns the cancellation source whose Token the probe loop checks and passes to each read.
 * Both the cancel button and the window's close box request cancellation; the window then stays
 * open, saying it is cancelling, because the probe loop may still use it as the owner of a
 * selection dialog. Only MarkFinished, called by the loop when it is done, closes it.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Threading;
using System.Windows;

namespace InsulationResistanceOnlineMonitor
{
    /// <summary>
    /// 添加从机探测进度窗口。
    /// </summary>
    public partial class AddSlaveProgressWindow : Window
    {
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        /// <summary>
        /// Set by MarkFinished, so the close that follows is not taken as a cancel request.
        /// </summary>
        private bool _finished;

        /// <summary>
        /// Set once the window has closed, for example together with its owner, so MarkFinished
        /// does not close it a second time.
        /// </summary>
        private bool _closed;

        public AddSlaveProgressWindow(int total)
        {
            InitializeComponent();
            UpdateProgress(0, total, "准备探测...");
        }

        /// <summary>
        /// Cancelled by the cancel button or by closing the window before MarkFinished.
        /// </summary>
        public CancellationToken Token
        {
            get { return _cts.Token; }
        }

        /// <summary>
        /// Shows done out of total on the bar and in the counter, with text as the status line.
        /// Done is clamped to 0..total; a total below 1 still gives the bar a range of 1.
        /// </summary>
        public void UpdateProgress(int done, int total, string text)
        {
            int clamped = Math.Max(0, Math.Min(done, total));
            ProgressBar.Maximum = Math.Max(total, 1);
            ProgressBar.Value = clamped;
            CountText.Text = string.Format(CultureInfo.InvariantCulture, "{0}/{1}", clamped, total);
            if (!_cts.IsCancellationRequested)
            {
                StatusText.Text = text ?? "";
            }
        }

        /// <summary>
        /// Closes the window without cancelling. Nothing reads Token after this, so the
        /// cancellation source is released here.
        /// </summary>
        public void MarkFinished()
        {
            if (_finished) return;
            _finished = true;
            if (!_closed) Close();
            _cts.Dispose();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            RequestCancel();
        }

        /// <summary>
        /// A close before MarkFinished only requests cancellation and keeps the window open.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (!_finished)
            {
                e.Cancel = true;
                RequestCancel();
            }
            base.OnClosing(e);
        }

        protected override void OnClosed(EventArgs e)
        {
            _closed = true;
            base.OnClosed(e);
        }

        private void RequestCancel()
        {
            if (_cts.IsCancellationRequested) return;
            _cts.Cancel();
            CancelButton.IsEnabled = false;
            StatusText.Text = "正在取消，请稍候...";
        }
    }
}
