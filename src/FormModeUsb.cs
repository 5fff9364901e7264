/*
 * Shows a fixed, topmost dialog asking whether to turn on USB mode. Each button sets DialogResult
 * to Yes or No and closes the form. NePlusDemander reports the state of the checkbox.
 */
using System;
using System.Windows.Forms;

namespace SynoZa
{
    /// <summary>
    /// Boîte de dialogue « Voulez-vous activer le mode USB ? ».
    /// Répond Oui ou Non ; la case « Ne plus demander » est exposée par
    /// la propriété NePlusDemander.
    /// </summary>
    public class FormModeUsb : Form
    {
        private System.ComponentModel.IContainer components = null;
        private Label label_Question;
        private CheckBox checkBox_NePlusDemander;
        private Button button_Oui;
        private Button button_Non;

        public FormModeUsb()
        {
            InitializeComponent();
            // Runs after InitializeComponent, so this title replaces the one the designer sets.
            Text = NomAffichage.Service;
        }

        /// <summary>True si la case « Ne plus demander » est cochée.</summary>
        public bool NePlusDemander
        {
            get { return checkBox_NePlusDemander.Checked; }
        }

        private void button_Oui_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Yes;
            Close();
        }

        private void button_Non_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.No;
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

        /// <summary>
        /// AcceptButton and CancelButton both point at the No button, so Enter and Escape both
        /// answer No; only a click on Oui gives Yes.
        /// </summary>
        private void InitializeComponent()
        {
            this.label_Question = new System.Windows.Forms.Label();
            this.checkBox_NePlusDemander = new System.Windows.Forms.CheckBox();
            this.button_Oui = new System.Windows.Forms.Button();
            this.button_Non = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // label_Question
            // 
            this.label_Question.AutoSize = true;
            this.label_Question.Location = new System.Drawing.Point(20, 20);
            this.label_Question.Name = "label_Question";
            this.label_Question.Size = new System.Drawing.Size(179, 13);
            this.label_Question.TabIndex = 0;
            this.label_Question.Text = "Voulez-vous activer le mode USB ?";
            // 
            // checkBox_NePlusDemander
            // 
            this.checkBox_NePlusDemander.AutoSize = true;
            this.checkBox_NePlusDemander.Location = new System.Drawing.Point(20, 60);
            this.checkBox_NePlusDemander.Name = "checkBox_NePlusDemander";
            this.checkBox_NePlusDemander.Size = new System.Drawing.Size(112, 17);
            this.checkBox_NePlusDemander.TabIndex = 3;
            this.checkBox_NePlusDemander.Text = "Ne plus demander";
            this.checkBox_NePlusDemander.UseVisualStyleBackColor = true;
            // 
            // button_Oui
            // 
            this.button_Oui.Location = new System.Drawing.Point(150, 56);
            this.button_Oui.Name = "button_Oui";
            this.button_Oui.Size = new System.Drawing.Size(75, 23);
            this.button_Oui.TabIndex = 2;
            this.button_Oui.Text = "Oui";
            this.button_Oui.UseVisualStyleBackColor = true;
            this.button_Oui.Click += new System.EventHandler(this.button_Oui_Click);
            // 
            // button_Non
            // 
            this.button_Non.Location = new System.Drawing.Point(231, 56);
            this.button_Non.Name = "button_Non";
            this.button_Non.Size = new System.Drawing.Size(75, 23);
            this.button_Non.TabIndex = 1;
            this.button_Non.Text = "Non";
            this.button_Non.UseVisualStyleBackColor = true;
            this.button_Non.Click += new System.EventHandler(this.button_Non_Click);
            // 
            // FormModeUsb
            // 
            this.AcceptButton = this.button_Non;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.button_Non;
            this.ClientSize = new System.Drawing.Size(318, 95);
            this.Controls.Add(this.button_Non);
            this.Controls.Add(this.button_Oui);
            this.Controls.Add(this.checkBox_NePlusDemander);
            this.Controls.Add(this.label_Question);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormModeUsb";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "DSC-BLU Service";
            this.TopMost = true;
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
