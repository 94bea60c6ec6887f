namespace MelmeRen
{
    partial class PortCheckMessageDialog
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.messageLabel = new System.Windows.Forms.Label();
            this.retryButton = new System.Windows.Forms.Button();
            this.abortButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // messageLabel
            // 
            this.messageLabel.Location = new System.Drawing.Point(12, 12);
            this.messageLabel.Name = "messageLabel";
            this.messageLabel.Size = new System.Drawing.Size(376, 75);
            this.messageLabel.Text = "Port {0} is blocked: the program can't reach its server.\r\n\r\n" +
                "Check your internet connection and allow port {0} in your firewall, then click Retry. Click Abort to quit.";
            // 
            // retryButton
            // 
            this.retryButton.DialogResult = System.Windows.Forms.DialogResult.Retry;
            this.retryButton.Location = new System.Drawing.Point(232, 95);
            this.retryButton.Name = "retryButton";
            this.retryButton.Size = new System.Drawing.Size(75, 25);
            this.retryButton.TabIndex = 0;
            this.retryButton.Text = "Retry";
            this.retryButton.UseVisualStyleBackColor = true;
            // 
            // abortButton
            // 
            this.abortButton.DialogResult = System.Windows.Forms.DialogResult.Abort;
            this.abortButton.Location = new System.Drawing.Point(313, 95);
            this.abortButton.Name = "abortButton";
            this.abortButton.Size = new System.Drawing.Size(75, 25);
            this.abortButton.TabIndex = 1;
            this.abortButton.Text = "Abort";
            this.abortButton.UseVisualStyleBackColor = true;
            // 
            // PortCheckMessageDialog
            // 
            this.AcceptButton = this.retryButton;
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.abortButton;
            this.ClientSize = new System.Drawing.Size(400, 132);
            this.Controls.Add(this.messageLabel);
            this.Controls.Add(this.retryButton);
            this.Controls.Add(this.abortButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "PortCheckMessageDialog";
            this.Text = "Connection problem";
            this.ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.Label messageLabel;
        private System.Windows.Forms.Button retryButton;
        private System.Windows.Forms.Button abortButton;
    }
}
