namespace VelvaRix
{
    partial class Config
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
            this.textDrive = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.buttonDrive = new System.Windows.Forms.Button();
            this.buttonOk = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.folderBrowserDialog1 = new System.Windows.Forms.FolderBrowserDialog();
            this.buttonCertificado = new System.Windows.Forms.Button();
            this.textCertificado = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.label7 = new System.Windows.Forms.Label();
            this.comboEstado = new System.Windows.Forms.ComboBox();
            this.comboAmbiente = new System.Windows.Forms.ComboBox();
            this.label8 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // textDrive
            // 
            this.textDrive.Location = new System.Drawing.Point(107, 6);
            this.textDrive.Name = "textDrive";
            this.textDrive.Size = new System.Drawing.Size(428, 20);
            this.textDrive.TabIndex = 3;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(12, 9);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(88, 13);
            this.label2.TabIndex = 2;
            this.label2.Text = "Drive de trabalho";
            // 
            // buttonDrive
            // 
            this.buttonDrive.Location = new System.Drawing.Point(541, 5);
            this.buttonDrive.Name = "buttonDrive";
            this.buttonDrive.Size = new System.Drawing.Size(24, 20);
            this.buttonDrive.TabIndex = 7;
            this.buttonDrive.Text = "...";
            this.buttonDrive.UseVisualStyleBackColor = true;
            this.buttonDrive.Click += new System.EventHandler(this.buttonDrive_Click);
            // 
            // buttonOk
            // 
            this.buttonOk.Location = new System.Drawing.Point(490, 116);
            this.buttonOk.Name = "buttonOk";
            this.buttonOk.Size = new System.Drawing.Size(75, 23);
            this.buttonOk.TabIndex = 9;
            this.buttonOk.Text = "Ok";
            this.buttonOk.UseVisualStyleBackColor = true;
            this.buttonOk.Click += new System.EventHandler(this.buttonOk_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.Location = new System.Drawing.Point(409, 116);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(75, 23);
            this.buttonCancel.TabIndex = 10;
            this.buttonCancel.Text = "Cancela";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
            // 
            // buttonCertificado
            // 
            this.buttonCertificado.Location = new System.Drawing.Point(541, 31);
            this.buttonCertificado.Name = "buttonCertificado";
            this.buttonCertificado.Size = new System.Drawing.Size(24, 20);
            this.buttonCertificado.TabIndex = 13;
            this.buttonCertificado.Text = "...";
            this.buttonCertificado.UseVisualStyleBackColor = true;
            this.buttonCertificado.Click += new System.EventHandler(this.buttonCertificado_Click);
            // 
            // textCertificado
            // 
            this.textCertificado.Location = new System.Drawing.Point(107, 32);
            this.textCertificado.Name = "textCertificado";
            this.textCertificado.Size = new System.Drawing.Size(428, 20);
            this.textCertificado.TabIndex = 12;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(12, 35);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(57, 13);
            this.label4.TabIndex = 11;
            this.label4.Text = "Certificado";
            // 
            // openFileDialog1
            // 
            this.openFileDialog1.FileName = "openFileDialog1";
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(12, 61);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(40, 13);
            this.label7.TabIndex = 19;
            this.label7.Text = "Estado";
            // 
            // comboEstado
            // 
            this.comboEstado.FormattingEnabled = true;
            this.comboEstado.Location = new System.Drawing.Point(107, 58);
            this.comboEstado.Name = "comboEstado";
            this.comboEstado.Size = new System.Drawing.Size(137, 21);
            this.comboEstado.TabIndex = 20;
            // 
            // comboAmbiente
            // 
            this.comboAmbiente.FormattingEnabled = true;
            this.comboAmbiente.Location = new System.Drawing.Point(107, 85);
            this.comboAmbiente.Name = "comboAmbiente";
            this.comboAmbiente.Size = new System.Drawing.Size(137, 21);
            this.comboAmbiente.TabIndex = 22;
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(12, 88);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(51, 13);
            this.label8.TabIndex = 21;
            this.label8.Text = "Ambiente";
            // 
            // Config
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(577, 151);
            this.Controls.Add(this.comboAmbiente);
            this.Controls.Add(this.label8);
            this.Controls.Add(this.comboEstado);
            this.Controls.Add(this.label7);
            this.Controls.Add(this.buttonCertificado);
            this.Controls.Add(this.textCertificado);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.buttonOk);
            this.Controls.Add(this.buttonDrive);
            this.Controls.Add(this.textDrive);
            this.Controls.Add(this.label2);
            this.Name = "Config";
            this.Text = "Padrão NFe - Configuração";
            this.Load += new System.EventHandler(this.Config_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.TextBox textDrive;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Button buttonDrive;
        private System.Windows.Forms.Button buttonOk;
        private System.Windows.Forms.Button buttonCancel;
        private System.Windows.Forms.FolderBrowserDialog folderBrowserDialog1;
        private System.Windows.Forms.Button buttonCertificado;
        private System.Windows.Forms.TextBox textCertificado;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.OpenFileDialog openFileDialog1;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.ComboBox comboEstado;
        private System.Windows.Forms.ComboBox comboAmbiente;
        private System.Windows.Forms.Label label8;
    }
}
