namespace MelmeRen
{
    partial class PlayRecordedVideoDialog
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

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PlayRecordedVideoDialog));
            this.recVideoPictureBox = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.recVideoPictureBox)).BeginInit();
            this.SuspendLayout();
            // 
            // recVideoPictureBox
            // 
            resources.ApplyResources(this.recVideoPictureBox, "recVideoPictureBox");
            this.recVideoPictureBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.recVideoPictureBox.Name = "recVideoPictureBox";
            this.recVideoPictureBox.TabStop = false;
            this.recVideoPictureBox.Click += new System.EventHandler(this.recVideoPictureBox_Click);
            // 
            // PlayRecordedVideoDialog
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.recVideoPictureBox);
            this.Name = "PlayRecordedVideoDialog";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.PlayRecordedVideoDialog_FormClosing);
            this.Shown += new System.EventHandler(this.PlayRecordedVideoDialog_Shown);
            ((System.ComponentModel.ISupportInitialize)(this.recVideoPictureBox)).EndInit();
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.PictureBox recVideoPictureBox;
    }
}
