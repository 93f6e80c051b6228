/*
 * Fixed-size, top-most dialog that shows one certificate's properties as attribute and value rows
 * in a two-column list view with icons. The constructor builds the controls, then fills the rows
 * once from the certificate; nothing refreshes them later. The rows cover issuer and subject
 * names, organization, title, validity dates, e-mail, country, signature algorithm and a status
 * from BaseSigner.SBBValidate. Each row's ImageIndex is a position in the image list set up in
 * InitializeComponent, so reordering those images changes the row icons.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using JalroBex;
using SBWinCertStorage;
using System.Security.Cryptography.X509Certificates;

namespace GarriDex
{
    /// <summary>
    /// Clasa Form ce permite vizualizarea proprietatilor unui certificat
    /// </summary>
    public class FormViewCertificate : System.Windows.Forms.Form
    {
        #region Elemente Form

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ListView listViewCertificateProperties;
        private System.Windows.Forms.ColumnHeader columnHeader2;
        private System.Windows.Forms.ColumnHeader columnHeader3;
        private System.Windows.Forms.ImageList imageList;
        private System.Windows.Forms.Button buttonOK;
        private System.Windows.Forms.Label labelSemnatar;

        #endregion Elemente Form


        #region Constructor
        /// <summary>
        /// Constructor for FormViewCertificate
        /// </summary>
        /// <param name="certificate">Certificatul de vizualizat</param>
        public FormViewCertificate(SBX509.TElX509Certificate certificate)
        {
            // Must come first: it creates listViewCertificateProperties and labelSemnatar, which
            // ShowCertificateProperties writes into.
            InitializeComponent();
            ShowCertificateProperties(certificate);
        }
        #endregion Constructor

        #region Events
        private void buttonOK_Click(object sender, EventArgs e)
        {
            // The OK button is also the form's CancelButton, with DialogResult Cancel, so Escape
            // closes the form the same way.
            this.Close();
        }
        #endregion Events

        #region Private Methods

        private void ShowCertificateProperties(SBX509.TElX509Certificate certificate)
        {

            System.Windows.Forms.ListViewItem listviewitem;

            String generalName = "-";
            // Fallback e-mail for the e-mail row. It is the first subject alternative name, and
            // only when that name is an RFC 822 (e-mail) name; any other first name, or no name at
            // all, leaves "-".
            if ((certificate.Extensions.SubjectAlternativeName.Content.Count > 0) &&
                (certificate.Extensions.SubjectAlternativeName.Content.get_Names(0).NameType == SBX509Ext.TSBGeneralName.gnRFC822Name))
            {
                generalName = certificate.Extensions.SubjectAlternativeName.Content.get_Names(0).RFC822Name;
            }

            // Reads the subject's title attribute by OID; it fills the "Funcţia:" row.
            String title = certificate.SubjectRDN.GetStringValuesByOID(SBStrUtils.__Global.StrToOID(OIDs.X509.RDN.T));
            String orgName = certificate.SubjectRDN.GetStringValuesByOID(SBStrUtils.__Global.StrToOID(OIDs.X509.RDN.O));
            String orgUnit = certificate.SubjectRDN.GetStringValuesByOID(SBStrUtils.__Global.StrToOID(OIDs.X509.RDN.OU));

            listviewitem = this.listViewCertificateProperties.Items.Add("Certificat emis de:");
            listviewitem.SubItems.Add(certificate.IssuerName.CommonName);
            // ImageIndex selects an image by position in imageList. By the SetKeyName order, 7 is
            // certificate.gif, 15 transports.bmp, 2 CLOCK.BMP, 3 smtp.bmp and 10 ALERTS.BMP.
            listviewitem.ImageIndex = 7;

            listviewitem = this.listViewCertificateProperties.Items.Add("Certificat emis pentru:");
            listviewitem.SubItems.Add(certificate.SubjectName.CommonName);
            listviewitem.ImageIndex = 7;
            listviewitem = this.listViewCertificateProperties.Items.Add("Societatea:");
            listviewitem.SubItems.Add(certificate.SubjectName.Organization);
            listviewitem.ImageIndex = 15;

            listviewitem = this.listViewCertificateProperties.Items.Add("Funcţia:");
            listviewitem.SubItems.Add(title);
            listviewitem.ImageIndex = 15;
            listviewitem = this.listViewCertificateProperties.Items.Add("Valid de la:");
            listviewitem.SubItems.Add(certificate.ValidFrom.ToLocalTime().ToShortDateString());
            listviewitem.ImageIndex = 2;
            listviewitem = this.listViewCertificateProperties.Items.Add("Valid până la:");
            listviewitem.SubItems.Add(certificate.ValidTo.ToLocalTime().ToShortDateString());
            listviewitem.ImageIndex = 2;
            listviewitem = this.listViewCertificateProperties.Items.Add("Adresa e-mail:");

            // The subject's own e-mail attribute is used first; the alternative-name e-mail, or
            // "-", is used only when that attribute is null or empty.
            if (!string.IsNullOrEmpty(certificate.SubjectName.EMailAddress))
            {
                listviewitem.SubItems.Add(certificate.SubjectName.EMailAddress);
            }
            else
            {
                listviewitem.SubItems.Add(generalName);
            }
            listviewitem.ImageIndex = 3;
            listviewitem = this.listViewCertificateProperties.Items.Add("Ţara semnatarului:");
            listviewitem.SubItems.Add(certificate.SubjectName.Country);
            // A country code of exactly "RO" (the comparison is case-sensitive) shows ro.jpg at
            // index 6; any other value, including empty, shows image 0.
            if (listviewitem.SubItems[1].Text == "RO")
            {
                listviewitem.ImageIndex = 6;
            }
            else
            {
                listviewitem.ImageIndex = 0;
            }
            listviewitem = this.listViewCertificateProperties.Items.Add("Algoritm semnare certificat:");
            listviewitem.SubItems.Add(OIDs.AlgorithmToString(certificate.SignatureAlgorithm));
            listviewitem.ImageIndex = 10;
            listviewitem = this.listViewCertificateProperties.Items.Add("Starea certificatului:");

            // Maps the validation result to an icon and text: VALID and NEVERIFICAT share image 0,
            // and INVALID uses 1. Any other code, such as CertificateStatus.REVOKED, matches no
            // case, so the row keeps only its label.
            switch (BaseSigner.SBBValidate(certificate))
            {
                case CertificateStatus.VALID:
                    listviewitem.ImageIndex = 0;
                    listviewitem.SubItems.Add("Certificat valid");
                    break;

                case CertificateStatus.INVALID:
                    listviewitem.ImageIndex = 1;
                    listviewitem.SubItems.Add("Certificat invalid");
                    break;

                case CertificateStatus.NEVERIFICAT:
                    listviewitem.ImageIndex = 0;
                    listviewitem.SubItems.Add("Certificat neverificabil");
                    break;
            }

            // Replaces the heading text set in InitializeComponent with the subject's common name.
            labelSemnatar.Text = "Certificat eliberat pentru: " + certificate.SubjectName.CommonName;

        }
        #endregion

        #region Dispose
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The container is released only on managed disposal (disposing true); it owns
            // imageList.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion Dispose

        #region Windows Forms Designer generated code

        /// <summary>
        /// The SetKeyName order below fixes which picture each ImageIndex number in
        /// ShowCertificateProperties shows.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormViewCertificate));
            this.listViewCertificateProperties = new System.Windows.Forms.ListView();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
            this.imageList = new System.Windows.Forms.ImageList(this.components);
            this.buttonOK = new System.Windows.Forms.Button();
            this.labelSemnatar = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // listViewCertificateProperties
            // 
            this.listViewCertificateProperties.AutoArrange = false;
            this.listViewCertificateProperties.BackColor = System.Drawing.Color.White;
            this.listViewCertificateProperties.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.listViewCertificateProperties.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader2,
            this.columnHeader3});
            this.listViewCertificateProperties.FullRowSelect = true;
            this.listViewCertificateProperties.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
            this.listViewCertificateProperties.Location = new System.Drawing.Point(19, 43);
            this.listViewCertificateProperties.Margin = new System.Windows.Forms.Padding(4);
            this.listViewCertificateProperties.MultiSelect = false;
            this.listViewCertificateProperties.Name = "listViewCertificateProperties";
            this.listViewCertificateProperties.ShowItemToolTips = true;
            this.listViewCertificateProperties.Size = new System.Drawing.Size(514, 222);
            this.listViewCertificateProperties.SmallImageList = this.imageList;
            this.listViewCertificateProperties.TabIndex = 0;
            this.listViewCertificateProperties.UseCompatibleStateImageBehavior = false;
            this.listViewCertificateProperties.View = System.Windows.Forms.View.Details;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "Atribute";
            this.columnHeader2.Width = 166;
            // 
            // columnHeader3
            // 
            this.columnHeader3.Text = "Valoare";
            this.columnHeader3.Width = 220;
            // 
            // imageList
            // 
            this.imageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList.ImageStream")));
            this.imageList.TransparentColor = System.Drawing.Color.Transparent;
            this.imageList.Images.SetKeyName(0, "Icon_32.ico");
            this.imageList.Images.SetKeyName(1, "Icon_33.ico");
            this.imageList.Images.SetKeyName(2, "CLOCK.BMP");
            this.imageList.Images.SetKeyName(3, "smtp.bmp");
            this.imageList.Images.SetKeyName(4, "soc.gif");
            this.imageList.Images.SetKeyName(5, "functia.ico");
            this.imageList.Images.SetKeyName(6, "ro.jpg");
            this.imageList.Images.SetKeyName(7, "certificate.gif");
            this.imageList.Images.SetKeyName(8, "algoritm.ico");
            this.imageList.Images.SetKeyName(9, "fisier.bmp");
            this.imageList.Images.SetKeyName(10, "ALERTS.BMP");
            this.imageList.Images.SetKeyName(11, "_information.bmp");
            this.imageList.Images.SetKeyName(12, "USER.BMP");
            this.imageList.Images.SetKeyName(13, "USERS.BMP");
            this.imageList.Images.SetKeyName(14, "Icon_40.ico");
            this.imageList.Images.SetKeyName(15, "transports.bmp");
            this.imageList.Images.SetKeyName(16, "Icon_96.ico");
            // 
            // buttonOK
            // 
            this.buttonOK.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonOK.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.buttonOK.Location = new System.Drawing.Point(476, 273);
            this.buttonOK.Margin = new System.Windows.Forms.Padding(4);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new System.Drawing.Size(57, 27);
            this.buttonOK.TabIndex = 2;
            this.buttonOK.Text = "OK";
            this.buttonOK.UseVisualStyleBackColor = true;
            this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
            // 
            // labelSemnatar
            // 
            this.labelSemnatar.AutoSize = true;
            this.labelSemnatar.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelSemnatar.Location = new System.Drawing.Point(15, 16);
            this.labelSemnatar.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.labelSemnatar.Name = "labelSemnatar";
            this.labelSemnatar.Size = new System.Drawing.Size(176, 17);
            this.labelSemnatar.TabIndex = 3;
            this.labelSemnatar.Text = "Detalii certificat digital:";
            // 
            // FormViewCertificate
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.LightGray;
            this.CancelButton = this.buttonOK;
            this.ClientSize = new System.Drawing.Size(549, 314);
            this.Controls.Add(this.labelSemnatar);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.listViewCertificateProperties);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(4);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormViewCertificate";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = " Certificat digital";
            this.TopMost = true;
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion Windows Forms Designer generated code
    }
}
