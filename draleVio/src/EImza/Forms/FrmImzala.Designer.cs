namespace draleVio.EImza.Forms
{
    partial class FrmImzala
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
            this.lblDosyaBaslik = new System.Windows.Forms.Label();
            this.lblDosya = new System.Windows.Forms.Label();
            this.lblPin = new System.Windows.Forms.Label();
            this.txtPin = new System.Windows.Forms.TextBox();
            this.btnImzala = new System.Windows.Forms.Button();
            this.btnIptal = new System.Windows.Forms.Button();
            this.lblSonuc = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // lblDosyaBaslik
            // 
            this.lblDosyaBaslik.AutoSize = true;
            this.lblDosyaBaslik.Location = new System.Drawing.Point(12, 15);
            this.lblDosyaBaslik.Name = "lblDosyaBaslik";
            this.lblDosyaBaslik.Text = "Dosya:";
            // 
            // lblDosya
            // 
            this.lblDosya.AutoEllipsis = true;
            this.lblDosya.Location = new System.Drawing.Point(80, 15);
            this.lblDosya.Name = "lblDosya";
            this.lblDosya.Size = new System.Drawing.Size(290, 15);
            // 
            // lblPin
            // 
            this.lblPin.AutoSize = true;
            this.lblPin.Location = new System.Drawing.Point(12, 47);
            this.lblPin.Name = "lblPin";
            this.lblPin.Text = "PIN:";
            // 
            // txtPin
            // 
            this.txtPin.Location = new System.Drawing.Point(80, 44);
            this.txtPin.Name = "txtPin";
            this.txtPin.Size = new System.Drawing.Size(150, 20);
            this.txtPin.TabIndex = 0;
            this.txtPin.UseSystemPasswordChar = true;
            // 
            // btnImzala
            // 
            this.btnImzala.Location = new System.Drawing.Point(214, 78);
            this.btnImzala.Name = "btnImzala";
            this.btnImzala.Size = new System.Drawing.Size(75, 25);
            this.btnImzala.TabIndex = 1;
            this.btnImzala.Text = "İmzala";
            this.btnImzala.Click += new System.EventHandler(this.btnImzala_Click);
            // 
            // btnIptal
            // 
            this.btnIptal.Location = new System.Drawing.Point(295, 78);
            this.btnIptal.Name = "btnIptal";
            this.btnIptal.Size = new System.Drawing.Size(75, 25);
            this.btnIptal.TabIndex = 2;
            this.btnIptal.Text = "İptal";
            this.btnIptal.Click += new System.EventHandler(this.btnIptal_Click);
            // 
            // lblSonuc
            // 
            this.lblSonuc.ForeColor = System.Drawing.Color.DarkRed;
            this.lblSonuc.Location = new System.Drawing.Point(12, 112);
            this.lblSonuc.Name = "lblSonuc";
            this.lblSonuc.Size = new System.Drawing.Size(358, 60);
            // 
            // FrmImzala
            // 
            this.AcceptButton = this.btnImzala;
            this.CancelButton = this.btnIptal;
            this.ClientSize = new System.Drawing.Size(384, 181);
            this.Controls.Add(this.lblDosyaBaslik);
            this.Controls.Add(this.lblDosya);
            this.Controls.Add(this.lblPin);
            this.Controls.Add(this.txtPin);
            this.Controls.Add(this.btnImzala);
            this.Controls.Add(this.btnIptal);
            this.Controls.Add(this.lblSonuc);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FrmImzala";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "E-İmza";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Label lblDosyaBaslik;
        private System.Windows.Forms.Label lblDosya;
        private System.Windows.Forms.Label lblPin;
        private System.Windows.Forms.TextBox txtPin;
        private System.Windows.Forms.Button btnImzala;
        private System.Windows.Forms.Button btnIptal;
        private System.Windows.Forms.Label lblSonuc;
    }
}
