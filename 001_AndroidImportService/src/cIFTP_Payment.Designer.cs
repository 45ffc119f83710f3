namespace AndroidImportService
{
    partial class cIFTP_Payment
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(cIFTP_Payment));
            this.butContinuar_MBWAY = new System.Windows.Forms.Button();
            this.txtLog = new System.Windows.Forms.TextBox();
            this.txtTelemovel = new System.Windows.Forms.MaskedTextBox();
            this.panCCredito = new System.Windows.Forms.Panel();
            this.lblValor = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.butCancelar = new System.Windows.Forms.Button();
            this.panMBWAY = new System.Windows.Forms.Panel();
            this.butFechar = new System.Windows.Forms.Button();
            this.panMBWAY.SuspendLayout();
            this.SuspendLayout();
            // 
            // butContinuar_MBWAY
            // 
            this.butContinuar_MBWAY.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.butContinuar_MBWAY.Image = global::AndroidImportService.Properties.Resources.check_24;
            this.butContinuar_MBWAY.ImageAlign = System.Drawing.ContentAlignment.TopCenter;
            this.butContinuar_MBWAY.Location = new System.Drawing.Point(222, 3);
            this.butContinuar_MBWAY.Margin = new System.Windows.Forms.Padding(4);
            this.butContinuar_MBWAY.Name = "butContinuar_MBWAY";
            this.butContinuar_MBWAY.Size = new System.Drawing.Size(81, 54);
            this.butContinuar_MBWAY.TabIndex = 2;
            this.butContinuar_MBWAY.Text = "Continuar";
            this.butContinuar_MBWAY.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.butContinuar_MBWAY.UseVisualStyleBackColor = true;
            this.butContinuar_MBWAY.Click += new System.EventHandler(this.butContinuar_MBWAY_Click);
            // 
            // txtLog
            // 
            this.txtLog.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtLog.Location = new System.Drawing.Point(6, 108);
            this.txtLog.Multiline = true;
            this.txtLog.Name = "txtLog";
            this.txtLog.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.txtLog.Size = new System.Drawing.Size(386, 119);
            this.txtLog.TabIndex = 12;
            this.txtLog.TabStop = false;
            // 
            // txtTelemovel
            // 
            this.txtTelemovel.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtTelemovel.Location = new System.Drawing.Point(4, 29);
            this.txtTelemovel.Mask = "999999999";
            this.txtTelemovel.Name = "txtTelemovel";
            this.txtTelemovel.Size = new System.Drawing.Size(211, 26);
            this.txtTelemovel.TabIndex = 1;
            this.txtTelemovel.Text = "912345678";
            this.txtTelemovel.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.txtTelemovel.Enter += new System.EventHandler(this.txtTelemovel_Enter);
            this.txtTelemovel.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.cIFTP_Payment_Payment_KeyPress);
            // 
            // panCCredito
            // 
            this.panCCredito.Location = new System.Drawing.Point(402, 56);
            this.panCCredito.Name = "panCCredito";
            this.panCCredito.Size = new System.Drawing.Size(491, 100);
            this.panCCredito.TabIndex = 11;
            this.panCCredito.Visible = false;
            // 
            // lblValor
            // 
            this.lblValor.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblValor.Location = new System.Drawing.Point(7, 10);
            this.lblValor.Name = "lblValor";
            this.lblValor.Size = new System.Drawing.Size(385, 20);
            this.lblValor.TabIndex = 14;
            this.lblValor.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(3, 4);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(143, 16);
            this.label1.TabIndex = 0;
            this.label1.Text = "Número de telemóvel :";
            // 
            // butCancelar
            // 
            this.butCancelar.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.butCancelar.Image = ((System.Drawing.Image)(resources.GetObject("butCancelar.Image")));
            this.butCancelar.ImageAlign = System.Drawing.ContentAlignment.TopCenter;
            this.butCancelar.Location = new System.Drawing.Point(307, 3);
            this.butCancelar.Margin = new System.Windows.Forms.Padding(5);
            this.butCancelar.Name = "butCancelar";
            this.butCancelar.Size = new System.Drawing.Size(82, 54);
            this.butCancelar.TabIndex = 7;
            this.butCancelar.Text = "&Cancelar";
            this.butCancelar.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.butCancelar.UseVisualStyleBackColor = true;
            this.butCancelar.Click += new System.EventHandler(this.butCancelar_Click);
            // 
            // panMBWAY
            // 
            this.panMBWAY.Controls.Add(this.butContinuar_MBWAY);
            this.panMBWAY.Controls.Add(this.txtTelemovel);
            this.panMBWAY.Controls.Add(this.label1);
            this.panMBWAY.Controls.Add(this.butCancelar);
            this.panMBWAY.Location = new System.Drawing.Point(3, 40);
            this.panMBWAY.Name = "panMBWAY";
            this.panMBWAY.Size = new System.Drawing.Size(393, 62);
            this.panMBWAY.TabIndex = 10;
            // 
            // butFechar
            // 
            this.butFechar.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.butFechar.Image = ((System.Drawing.Image)(resources.GetObject("butFechar.Image")));
            this.butFechar.ImageAlign = System.Drawing.ContentAlignment.TopCenter;
            this.butFechar.Location = new System.Drawing.Point(158, 174);
            this.butFechar.Margin = new System.Windows.Forms.Padding(5);
            this.butFechar.Name = "butFechar";
            this.butFechar.Size = new System.Drawing.Size(82, 54);
            this.butFechar.TabIndex = 15;
            this.butFechar.Text = "&Fechar";
            this.butFechar.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.butFechar.UseVisualStyleBackColor = true;
            this.butFechar.Visible = false;
            this.butFechar.Click += new System.EventHandler(this.butFechar_Click);
            // 
            // cIFTP_Payment
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(399, 235);
            this.ControlBox = false;
            this.Controls.Add(this.butFechar);
            this.Controls.Add(this.txtLog);
            this.Controls.Add(this.panCCredito);
            this.Controls.Add(this.lblValor);
            this.Controls.Add(this.panMBWAY);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.KeyPreview = true;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "cIFTP_Payment";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "IfThenPay Pagamentos MBWAY";
            this.Load += new System.EventHandler(this.cIFTP_Payment_Payment_Load);
            this.Shown += new System.EventHandler(this.cIFTP_Payment_Payment_Shown);
            this.panMBWAY.ResumeLayout(false);
            this.panMBWAY.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        public System.Windows.Forms.Button butContinuar_MBWAY;
        private System.Windows.Forms.TextBox txtLog;
        private System.Windows.Forms.MaskedTextBox txtTelemovel;
        private System.Windows.Forms.Panel panCCredito;
        private System.Windows.Forms.Label lblValor;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button butCancelar;
        private System.Windows.Forms.Panel panMBWAY;
        private System.Windows.Forms.Button butFechar;
    }
}
