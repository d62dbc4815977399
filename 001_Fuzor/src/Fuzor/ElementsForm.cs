/*
 * A small progress window titled "Synchronize To Fuzor" with a bar, a percentage label and a
 * status line. Callers push updates through UpdateProgress.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.Revit.UI;
using FuzorCS;

namespace Fuzor
{
    public class ElementsForm : System.Windows.Forms.Form
    {
        private System.Windows.Forms.ProgressBar PercentageProgress;
        private System.Windows.Forms.Label Title;
        private System.Windows.Forms.Label PercentageText;
        private System.Windows.Forms.Label DescriptionLabel;
        private System.Windows.Forms.Label label1;
        private System.ComponentModel.Container components = null;

        public ElementsForm()
        {
            InitializeComponent();
        }

        public void UpdateProgress(string sDescription, double fPercentage)
        {
            // Convert.ToInt32 rounds half to even, so 2.5 becomes 2 and 3.5 becomes 4. The result
            // must fall in the bar's 0–100 range, or setting Value throws.
            int percent =   System.Convert.ToInt32(fPercentage);

		    PercentageProgress.Value = percent;

		    PercentageText.Text = percent.ToString();

		    DescriptionLabel.Text = sDescription;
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ElementsForm));
            this.PercentageProgress = new System.Windows.Forms.ProgressBar();
            this.Title = new System.Windows.Forms.Label();
            this.PercentageText = new System.Windows.Forms.Label();
            this.DescriptionLabel = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // PercentageProgress
            // 
            this.PercentageProgress.Location = new System.Drawing.Point(3, 42);
            this.PercentageProgress.Name = "PercentageProgress";
            this.PercentageProgress.Size = new System.Drawing.Size(713, 15);
            this.PercentageProgress.TabIndex = 0;
            this.PercentageProgress.Value = 8;
            // 
            // Title
            // 
            this.Title.AutoSize = true;
            this.Title.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Title.Location = new System.Drawing.Point(12, 9);
            this.Title.Name = "Title";
            this.Title.Size = new System.Drawing.Size(163, 20);
            this.Title.TabIndex = 1;
            this.Title.Text = "Synchronize To Fuzor";
            // 
            // PercentageText
            // 
            this.PercentageText.AutoSize = true;
            this.PercentageText.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.PercentageText.ForeColor = System.Drawing.Color.Green;
            this.PercentageText.Location = new System.Drawing.Point(330, 5);
            this.PercentageText.Name = "PercentageText";
            this.PercentageText.Size = new System.Drawing.Size(30, 24);
            this.PercentageText.TabIndex = 2;
            this.PercentageText.Text = "90";
            // 
            // DescriptionLabel
            // 
            this.DescriptionLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.DescriptionLabel.Location = new System.Drawing.Point(416, 11);
            this.DescriptionLabel.Name = "DescriptionLabel";
            this.DescriptionLabel.Size = new System.Drawing.Size(300, 16);
            this.DescriptionLabel.TabIndex = 3;
            this.DescriptionLabel.Text = "Description, what's going on now";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(356, 11);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(20, 16);
            this.label1.TabIndex = 4;
            this.label1.Text = "%";
            // 
            // ElementsForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(719, 69);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.DescriptionLabel);
            this.Controls.Add(this.PercentageText);
            this.Controls.Add(this.Title);
            this.Controls.Add(this.PercentageProgress);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "ElementsForm";
            this.Text = "Fuzor";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
