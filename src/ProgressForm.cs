using System.Drawing;
using System.Windows.Forms;

namespace CrimpControlSoftware
{
    /// <summary>
    /// A small window with a text and a progress bar, shown without blocking while the caller works on
    /// the UI thread.
    /// </summary>
    public class ProgressForm : Form
    {
        private Label messageLabel;
        private ProgressBar progressBar;

        public ProgressForm()
        {
            this.messageLabel = new Label();
            this.progressBar = new ProgressBar();
            this.messageLabel.Location = new Point(12, 12);
            this.messageLabel.Size = new Size(336, 20);
            this.progressBar.Location = new Point(12, 40);
            this.progressBar.Size = new Size(336, 20);
            this.ClientSize = new Size(360, 72);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ControlBox = false;
            this.ShowInTaskbar = false;
            this.Controls.Add(this.messageLabel);
            this.Controls.Add(this.progressBar);
        }

        public void SetupAndShow(IWin32Window owner, string text, bool showProgressBar, bool topMost)
        {
            this.Text = text;
            this.messageLabel.Text = text;
            this.progressBar.Value = 0;
            this.progressBar.Visible = showProgressBar;
            this.TopMost = topMost;
            this.Show(owner);
            this.messageLabel.Refresh();
        }

        /// <summary>
        /// Moves the bar to fraction (0 to 1) and shows text. Refresh paints at once, because the
        /// caller keeps the UI thread busy between calls.
        /// </summary>
        public void ShowProgress(double fraction, string text)
        {
            this.progressBar.Value = (int)(fraction * this.progressBar.Maximum);
            this.messageLabel.Text = text;
            this.messageLabel.Refresh();
            this.progressBar.Refresh();
        }

        public void Finish()
        {
            this.Hide();
        }
    }
}
