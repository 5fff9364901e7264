/*
 * Asks whether to use the single device passed in and shows its name in bold. OK and Annuler each
 * carry their own DialogResult, so the dialog closes without any click handler and the caller
 * reads the result.
 */
using System;
using System.Windows.Forms;
using Windows.Devices.Enumeration;

namespace SynoZa
{
    /// <summary>
    /// Un seul lecteur trouvé : « Utiliser ce lecteur ? ». OK l'utilise, Annuler non.
    /// </summary>
    public class FormDeviceFound : Form
    {
        private System.ComponentModel.IContainer components = null;
        private Label label_Question;
        private Label label_NomLecteur;
        private Button button_OK;
        private Button button_Annuler;

        public FormDeviceFound(DeviceInformation device)
        {
            InitializeComponent();
            // The designer's title is replaced by NomAffichage.Service.
            Text = NomAffichage.Service;
            label_NomLecteur.Text = device.Name;
        }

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
            this.label_Question = new System.Windows.Forms.Label();
            this.label_NomLecteur = new System.Windows.Forms.Label();
            this.button_OK = new System.Windows.Forms.Button();
            this.button_Annuler = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // label_Question
            // 
            this.label_Question.AutoSize = true;
            this.label_Question.Location = new System.Drawing.Point(20, 20);
            this.label_Question.Name = "label_Question";
            this.label_Question.Size = new System.Drawing.Size(180, 13);
            this.label_Question.TabIndex = 0;
            this.label_Question.Text = "Lecteur détecté, voulez-vous l'utiliser ?";
            // 
            // label_NomLecteur
            // 
            this.label_NomLecteur.AutoSize = true;
            this.label_NomLecteur.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold);
            this.label_NomLecteur.Location = new System.Drawing.Point(20, 45);
            this.label_NomLecteur.Name = "label_NomLecteur";
            this.label_NomLecteur.Size = new System.Drawing.Size(16, 13);
            this.label_NomLecteur.TabIndex = 1;
            this.label_NomLecteur.Text = "...";
            // 
            // button_OK
            // 
            this.button_OK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.button_OK.Location = new System.Drawing.Point(142, 72);
            this.button_OK.Name = "button_OK";
            this.button_OK.Size = new System.Drawing.Size(75, 23);
            this.button_OK.TabIndex = 2;
            this.button_OK.Text = "OK";
            this.button_OK.UseVisualStyleBackColor = true;
            // 
            // button_Annuler
            // 
            this.button_Annuler.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.button_Annuler.Location = new System.Drawing.Point(223, 72);
            this.button_Annuler.Name = "button_Annuler";
            this.button_Annuler.Size = new System.Drawing.Size(75, 23);
            this.button_Annuler.TabIndex = 3;
            this.button_Annuler.Text = "Annuler";
            this.button_Annuler.UseVisualStyleBackColor = true;
            // 
            // FormDeviceFound
            // 
            this.AcceptButton = this.button_OK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.button_Annuler;
            this.ClientSize = new System.Drawing.Size(318, 107);
            this.Controls.Add(this.button_Annuler);
            this.Controls.Add(this.button_OK);
            this.Controls.Add(this.label_NomLecteur);
            this.Controls.Add(this.label_Question);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormDeviceFound";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "DSC-BLU Service";
            this.TopMost = true;
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
