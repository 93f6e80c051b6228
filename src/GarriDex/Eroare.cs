/*
 * A fixed-size dialog, centred on the screen, that shows a message in a read-only text box with a
 * vertical scroll bar and closes when OK is clicked or Enter is pressed, since OK is the
 * AcceptButton.
 */
using System;
using System.Windows.Forms;

namespace GarriDex
{
    /// <summary>
    /// Fereastra ce afișează eroarea apărută la pornire.
    /// </summary>
    public class Eroare : System.Windows.Forms.Form
    {
        #region Elemente Form

        private System.Windows.Forms.TextBox textBoxMessage;
        private System.Windows.Forms.Button buttonOK;

        #endregion Elemente Form

        public Eroare()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Reads and writes the text box directly, so it can be set only after the constructor has
        /// run InitializeComponent.
        /// </summary>
        public string ErrorMessage
        {
            get
            {
                return this.textBoxMessage.Text;
            }
            set
            {
                this.textBoxMessage.Text = value;
            }
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        #region Windows Forms Designer generated code

        private void InitializeComponent()
        {
            this.textBoxMessage = new System.Windows.Forms.TextBox();
            this.buttonOK = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // textBoxMessage
            // 
            this.textBoxMessage.Location = new System.Drawing.Point(12, 12);
            this.textBoxMessage.Multiline = true;
            this.textBoxMessage.Name = "textBoxMessage";
            this.textBoxMessage.ReadOnly = true;
            this.textBoxMessage.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.textBoxMessage.Size = new System.Drawing.Size(460, 200);
            this.textBoxMessage.TabIndex = 1;
            // 
            // buttonOK
            // 
            this.buttonOK.Location = new System.Drawing.Point(397, 222);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new System.Drawing.Size(75, 27);
            this.buttonOK.TabIndex = 0;
            this.buttonOK.Text = "OK";
            this.buttonOK.UseVisualStyleBackColor = true;
            this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
            // 
            // Eroare
            // 
            this.AcceptButton = this.buttonOK;
            this.ClientSize = new System.Drawing.Size(484, 261);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.textBoxMessage);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Eroare";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Eroare";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion Windows Forms Designer generated code
    }
}
