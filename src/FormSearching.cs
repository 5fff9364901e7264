/*
 * Shows an indeterminate marquee bar while a search runs. The handler given to the constructor is
 * attached to FormClosed. Annuler, Escape (through CancelButton) and the close box therefore all
 * reach the caller the same way, which lets it stop the search.
 */
using System;
using System.Windows.Forms;

namespace SynoZa
{
    /// <summary>
    /// Fenêtre « Recherche en cours » affichée pendant la recherche élargie.
    /// La fermer (Annuler ou case de fermeture) interrompt la recherche.
    /// </summary>
    public class FormSearching : Form
    {
        private System.ComponentModel.IContainer components = null;
        private Label label_Recherche;
        private ProgressBar progressBar_Recherche;
        private Button button_Annuler;

        public FormSearching(FormClosedEventHandler OnClose)
        {
            InitializeComponent();
            FormClosed += OnClose;
            Text = NomAffichage.Service;
        }

        private void button_Annuler_Click(object sender, EventArgs e)
        {
            Close();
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
            this.label_Recherche = new System.Windows.Forms.Label();
            this.progressBar_Recherche = new System.Windows.Forms.ProgressBar();
            this.button_Annuler = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // label_Recherche
            // 
            this.label_Recherche.AutoSize = true;
            this.label_Recherche.Location = new System.Drawing.Point(20, 20);
            this.label_Recherche.Name = "label_Recherche";
            this.label_Recherche.Size = new System.Drawing.Size(200, 13);
            this.label_Recherche.TabIndex = 0;
            this.label_Recherche.Text = "Recherche des lecteurs à proximité…";
            // 
            // progressBar_Recherche
            // 
            this.progressBar_Recherche.Location = new System.Drawing.Point(20, 45);
            this.progressBar_Recherche.MarqueeAnimationSpeed = 50;
            this.progressBar_Recherche.Name = "progressBar_Recherche";
            this.progressBar_Recherche.Size = new System.Drawing.Size(278, 15);
            this.progressBar_Recherche.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            this.progressBar_Recherche.TabIndex = 1;
            // 
            // button_Annuler
            // 
            this.button_Annuler.Location = new System.Drawing.Point(223, 72);
            this.button_Annuler.Name = "button_Annuler";
            this.button_Annuler.Size = new System.Drawing.Size(75, 23);
            this.button_Annuler.TabIndex = 2;
            this.button_Annuler.Text = "Annuler";
            this.button_Annuler.UseVisualStyleBackColor = true;
            this.button_Annuler.Click += new System.EventHandler(this.button_Annuler_Click);
            // 
            // FormSearching
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.button_Annuler;
            this.ClientSize = new System.Drawing.Size(318, 107);
            this.Controls.Add(this.button_Annuler);
            this.Controls.Add(this.progressBar_Recherche);
            this.Controls.Add(this.label_Recherche);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormSearching";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "DSC-BLU Service";
            this.TopMost = true;
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
