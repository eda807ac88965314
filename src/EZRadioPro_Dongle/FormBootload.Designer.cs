namespace EZRadioPro_Dongle
{
  partial class FormBootload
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
      this.buttonCancel = new System.Windows.Forms.Button();
      this.progressBar1 = new System.Windows.Forms.ProgressBar();
      this.SuspendLayout();
      //
      // buttonCancel
      //
      this.buttonCancel.Location = new System.Drawing.Point(204, 51);
      this.buttonCancel.Name = "buttonCancel";
      this.buttonCancel.Size = new System.Drawing.Size(75, 23);
      this.buttonCancel.TabIndex = 1;
      this.buttonCancel.Text = "Cancel";
      this.buttonCancel.UseVisualStyleBackColor = true;
      this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
      //
      // progressBar1
      //
      this.progressBar1.Location = new System.Drawing.Point(12, 22);
      this.progressBar1.Name = "progressBar1";
      this.progressBar1.Size = new System.Drawing.Size(267, 23);
      this.progressBar1.TabIndex = 0;
      //
      // FormBootload
      //
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.ClientSize = new System.Drawing.Size(290, 82);
      this.Controls.Add(this.buttonCancel);
      this.Controls.Add(this.progressBar1);
      this.DoubleBuffered = true;
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
      this.MaximizeBox = false;
      this.Name = "FormBootload";
      this.ShowIcon = false;
      this.ShowInTaskbar = false;
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
      this.Text = "Updating Firmware...";
      this.Load += new System.EventHandler(this.FormBootload_Load);
      this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FormBootload_FormClosing);
      this.ResumeLayout(false);
    }

    private System.Windows.Forms.Button buttonCancel;
    private System.Windows.Forms.ProgressBar progressBar1;
  }
}
