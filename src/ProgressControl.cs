/*
 * A user control that shows a message label above a progress bar, both built and laid out by
 * InitializeComponent. The parameterized constructor chains to the parameterless one, so the child
 * controls exist before it assigns the message text and the bar's range and position.
 */
using System.Windows.Forms;
using System.Drawing;
namespace App.Licensing {
    internal sealed class ProgressControl: System.Windows.Forms.UserControl {
        private System.Windows.Forms.Label messageLabel;
        private System.Windows.Forms.ProgressBar progressBar;
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        internal ProgressControl() {

            // This call is required by the Windows.Forms Designer.
            InitializeComponent();
        }
        /// <summary>
        /// Clamps value into 0..maximum before using it, because ProgressBar.Value rejects values
        /// outside Minimum..Maximum; for example, value 120 with maximum 100 becomes 100, and -5
        /// becomes 0.
        /// </summary>
        internal ProgressControl(string message, int value, int maximum): this() {
            if (value > maximum) {
                value = maximum;
            }
            if (value < 0) {
                value = 0;
            }
            this.messageLabel.Text = message;
            this.progressBar.Minimum = 0;
            // Maximum is set before Value, so the clamped value already lies inside the bar's
            // range when it is assigned.
            this.progressBar.Maximum = maximum;
            this.progressBar.Value = value;
        }
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing) {
                if (components != null) {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.messageLabel = new System.Windows.Forms.Label();
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.SuspendLayout();
            // 
            // messageLabel
            // 
            this.messageLabel.Anchor = (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right));
            this.messageLabel.Location = new System.Drawing.Point(9, 10);
            this.messageLabel.Name = MessageCatalog.GetString(15600);
            this.messageLabel.Size = new System.Drawing.Size(179, 34);
            this.messageLabel.TabIndex = 0;
            this.messageLabel.Text = MessageCatalog.GetString(15621);
            this.messageLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // progressBar
            // 
            this.progressBar.Anchor = (((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right));
            this.progressBar.Location = new System.Drawing.Point(9, 45);
            this.progressBar.Name = MessageCatalog.GetString(15632);
            this.progressBar.Size = new System.Drawing.Size(179, 20);
            this.progressBar.TabIndex = 1;
            // 
            // ProgressControl
            // 
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.messageLabel);
            this.Name = MessageCatalog.GetString(15639);
            this.Size = new System.Drawing.Size(201, 78);
            this.ResumeLayout(false);
        }
        #endregion
    }
}
