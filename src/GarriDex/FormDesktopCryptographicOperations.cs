/*
 * The main window lets the user pick a file and one of four operations (sign, verify, encrypt,
 * decrypt), lists the certificates or signatures that apply, and runs the operation on the
 * selected row, writing to a file the user chooses. OpenFile rebuilds the list whenever the file
 * or the operation changes. Selecting a row copies its integer tag into both tool objects as the
 * chosen certificate, and the action button later reads that choice back. The file and operation
 * fields are shared state: the certificate and action buttons act on whatever OpenFile last set.
 * Button handlers go through Run, so their exceptions are logged and shown instead of escaping the
 * event.
 */
using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using SBX509;

namespace GarriDex
{
    /// <summary>
    /// Fereastra principală: semnarea, verificarea, criptarea și decriptarea unui fișier.
    /// </summary>
    public class FormDesktopCryptographicOperations : System.Windows.Forms.Form
    {
        #region Elemente Form

        private System.Windows.Forms.Label labelFile;
        private System.Windows.Forms.Button buttonOpenFile;
        private System.Windows.Forms.ComboBox comboBoxOperation;
        private System.Windows.Forms.ComboBox comboBoxAlgorithm;
        private System.Windows.Forms.ListView listViewItems;
        private System.Windows.Forms.Button buttonCertificate;
        private System.Windows.Forms.Button buttonAction;

        #endregion Elemente Form

        #region Variabile

        //! Operațiile, în ordinea din comboBoxOperation.
        private static readonly string[] operations = { "sign", "verify", "encrypt", "decrypt" };

        /// <summary>
        /// The tools keep state between calls: the action button hands them only a target file, so
        /// they write from what they read while OpenFile filled the list.
        /// </summary>
        private readonly SigninigDesktopTools signingTools = new SigninigDesktopTools();
        private readonly EncryptingDesktopTools encryptingTools = new EncryptingDesktopTools();

        //! Fișierul deschis și operația aleasă.
        private string file;
        private string operation;

        #endregion

        #region Constructor

        public FormDesktopCryptographicOperations()
        {
            InitializeComponent();
            this.Text = "GarriDex" + signingTools.proprietar;
        }

        /// <param name="file">Fișierul de prelucrat</param>
        /// <param name="operation">sign, verify, encrypt sau decrypt</param>
        public FormDesktopCryptographicOperations(string file, string operation) : this()
        {
            // This call runs outside Run, so an exception here reaches the code that constructs
            // the form.
            OpenFile(file, operation);
        }

        #endregion Constructor

        #region Private Methods

        /// <summary>
        /// Fills the list for the operation. Reading a missing file throws, which Program shows in
        /// the Eroare window.
        /// </summary>
        private void OpenFile(string file, string operation)
        {
            this.file = file;
            // The operation has to be stored before SelectedIndex is set below, because that
            // raises comboBoxOperation_SelectedIndexChanged, which calls OpenFile again only when
            // the index differs from this field.
            this.operation = operation;
            labelFile.Text = file;
            comboBoxOperation.SelectedIndex = Array.IndexOf(operations, operation);
            comboBoxAlgorithm.Visible = operation == "encrypt";
            // SetColumns only adds columns, so both the rows and the columns are cleared first, or
            // a second OpenFile would stack a new header set beside the old one.
            listViewItems.Items.Clear();
            listViewItems.Columns.Clear();

            switch (operation)
            {
                case "sign":
                    buttonAction.Text = "Semnează";
                    // A result of -1 leaves the list empty with no columns; none of the early
                    // returns reaches the selection at the end, so the action button stays as the
                    // cleared list leaves it.
                    if (signingTools.ReadFileForSigning(file) == -1)
                    {
                        return;
                    }
                    // The columns are added before the certificate search, so with no certificate
                    // the headers stay visible over an empty list.
                    SetColumns("Titular", "Emitent", "Valabil până la");
                    if (!signingTools.GetCertificatesForSigning())
                    {
                        MessageBox.Show("Nu a fost găsit niciun certificat pentru semnare");
                        return;
                    }
                    for (int i = 0; i < signingTools.NumberOfCertificatesForSigning; i++)
                    {
                        // The row's tag is its index i, which listViewItems_SelectedIndexChanged
                        // later copies into CertificateForSigning.
                        AddRow(signingTools.CertificatesForSigning(i), i);
                    }
                    break;

                case "verify":
                    buttonAction.Text = "Salvează fișierul original";
                    SetColumns("Emitent", "Semnatar", "Stare", "Data semnării", "Algoritm", "Fișier");
                    foreach (ArrayList row in signingTools.IsSignedFile(file))
                    {
                        // The row's last element becomes the tag. When it is not a string AddRow
                        // gives it no column, and a null tag keeps the certificate button
                        // disabled.
                        AddRow(row, row[row.Count - 1]);
                    }
                    break;

                case "encrypt":
                    buttonAction.Text = "Criptează";
                    if (encryptingTools.ReadFileForEncrypting(file) == -1)
                    {
                        return;
                    }
                    SetColumns("Titular", "Emitent", "Valabil până la");
                    if (!encryptingTools.GetCertificatesForEncryption())
                    {
                        MessageBox.Show("Nu a fost găsit niciun certificat pentru criptare");
                        return;
                    }
                    for (int i = 0; i < encryptingTools.NumberOfCertificatesForEncryption; i++)
                    {
                        AddRow(encryptingTools.CertificatesForEncryption(i), i);
                    }
                    break;

                case "decrypt":
                    buttonAction.Text = "Decriptează";
                    if (encryptingTools.ReadFileForEncrypting(file) == -1)
                    {
                        return;
                    }
                    ArrayList recipient = encryptingTools.IsEncryptedFile();
                    if (recipient == null)
                    {
                        MessageBox.Show("Fișierul nu este criptat");
                        return;
                    }
                    // IsEncryptedFile reports a missing decryption certificate by putting that
                    // message text as the row's first element, so it is compared as a string.
                    if ((recipient[0] as string) == encryptingTools._NO_CERTIFICATE_FOR_DECRYPTING_)
                    {
                        MessageBox.Show(encryptingTools._NO_CERTIFICATE_FOR_DECRYPTING_);
                        return;
                    }
                    // The signing time, where there is one, stands after the status.
                    if (recipient.Count > 6)
                    {
                        // If the trailing element is the certificate tag, seven elements give
                        // these six text columns and six elements give the five below.
                        SetColumns("Emitent", "Titular", "Stare", "Data", "Algoritm", "Fișier");
                    }
                    else
                    {
                        SetColumns("Emitent", "Titular", "Stare", "Algoritm", "Fișier");
                    }
                    AddRow(recipient, recipient[recipient.Count - 1]);
                    break;
            }

            // Selecting the first row raises SelectedIndexChanged, which enables the buttons and
            // stores its certificate index, so a single listed certificate is ready without a
            // click.
            if (listViewItems.Items.Count > 0)
            {
                listViewItems.Items[0].Selected = true;
            }
        }

        private void SetColumns(params string[] names)
        {
            foreach (string name in names)
            {
                listViewItems.Columns.Add(name, 120);
            }
        }

        /// <summary>
        /// The row's strings become the columns; tag is the certificate's index or the
        /// certificate itself.
        /// </summary>
        private void AddRow(ArrayList values, object tag)
        {
            // Only the first value goes through ToString. Later values are added only when they
            // are strings, so a non-string value such as the tag takes no column and the text
            // after it moves one column left.
            ListViewItem item = new ListViewItem(values[0].ToString());
            for (int i = 1; i < values.Count; i++)
            {
                if (values[i] is string text)
                {
                    item.SubItems.Add(text);
                }
            }
            item.Tag = tag;
            listViewItems.Items.Add(item);
        }

        /// <summary>
        /// Null when the user cancels.
        /// </summary>
        private static string AskTargetFile(string proposedName)
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            // GetFullPath turns a bare relative name into a full path, so the dialog opens in that
            // file's folder instead of getting an empty directory.
            saveFileDialog.InitialDirectory = Path.GetDirectoryName(Path.GetFullPath(proposedName));
            saveFileDialog.FileName = Path.GetFileName(proposedName);
            saveFileDialog.Filter = "Toate fisiere (*.*)|*.*";
            return saveFileDialog.ShowDialog() == DialogResult.OK ? saveFileDialog.FileName : null;
        }

        private static void ShowResult(bool done, string message)
        {
            // On failure the caller's message is replaced by a generic failure text, so that
            // message is shown only when the operation worked.
            MessageBox.Show(done ? message : "Operația nu a reușit", "GarriDex");
        }

        /// <summary>
        /// An exception in a handler is logged and shown.
        /// </summary>
        private static void Run(Action action)
        {
            // Every exception is caught here, so none leaves an event handler. It is logged before
            // ErrorUtils shows it.
            try
            {
                action();
            }
            catch (Exception ex)
            {
                DiskLogger.LogException(ex);
                ErrorUtils.ShowFatalError(ex);
            }
        }

        #endregion

        #region Events

        private void buttonOpenFile_Click(object sender, EventArgs e)
        {
            Run(() =>
            {
                OpenFileDialog openFileDialog = new OpenFileDialog();
                openFileDialog.Filter = "Toate fisiere (*.*)|*.*";
                if (openFileDialog.ShowDialog() != DialogResult.OK)
                {
                    return;
                }
                file = openFileDialog.FileName;
                labelFile.Text = file;
                // With no operation chosen yet, only the label changes; the file is opened later
                // by comboBoxOperation_SelectedIndexChanged, because file is now set.
                if (comboBoxOperation.SelectedIndex >= 0)
                {
                    OpenFile(file, operations[comboBoxOperation.SelectedIndex]);
                }
            });
        }

        private void comboBoxOperation_SelectedIndexChanged(object sender, EventArgs e)
        {
            Run(() =>
            {
                // Skipped when no file is open yet, and when OpenFile itself set the index,
                // because operation already matches; this stops OpenFile from re-entering itself.
                if (file != null && operations[comboBoxOperation.SelectedIndex] != operation)
                {
                    OpenFile(file, operations[comboBoxOperation.SelectedIndex]);
                }
            });
        }

        private void listViewItems_SelectedIndexChanged(object sender, EventArgs e)
        {
            bool selected = listViewItems.SelectedItems.Count > 0;
            buttonAction.Enabled = selected;
            buttonCertificate.Enabled = selected && listViewItems.SelectedItems[0].Tag != null;
            // Only the integer tags of the sign and encrypt rows are copied, and into both tools
            // whatever the operation. Verify and decrypt rows leave the last index in place.
            if (selected && listViewItems.SelectedItems[0].Tag is int index)
            {
                signingTools.CertificateForSigning = index;
                encryptingTools.CertificateForEncryption = index;
            }
        }

        private void buttonCertificate_Click(object sender, EventArgs e)
        {
            Run(() =>
            {
                // The button is enabled only while a row with a non-null tag is selected, so a
                // selected item exists here.
                object tag = listViewItems.SelectedItems[0].Tag;
                if (tag is int index)
                {
                    // Integer tags come only from the sign and encrypt lists, so any operation
                    // other than sign means the index belongs to the encrypting tool.
                    if (operation == "sign")
                    {
                        signingTools.CertificateInfo(index);
                    }
                    else
                    {
                        encryptingTools.CertificateInfo(index);
                    }
                }
                else if (tag is TElX509Certificate certificate)
                {
                    signingTools.CertificateInfo(certificate);
                }
                else if (tag is X509Certificate2 x509Certificate)
                {
                    encryptingTools.CertificateInfo(new TElX509Certificate(x509Certificate));
                }
            });
        }

        private void buttonAction_Click(object sender, EventArgs e)
        {
            Run(() =>
            {
                // The button is enabled only while a row is selected. Example: signing
                // C:\a\doc.pdf proposes C:\a\doc.pdf.p7m, while verifying C:\a\doc.pdf.p7m with a
                // row ending in doc.pdf proposes C:\a\doc.pdf.
                ListViewItem item = listViewItems.SelectedItems[0];
                // The file name is the last column of the verify and decrypt rows.
                string target = AskTargetFile(operation == "sign" || operation == "encrypt"
                    ? file + ".p7m"
                    : Path.Combine(Path.GetDirectoryName(file), item.SubItems[item.SubItems.Count - 1].Text));
                if (target == null)
                {
                    return;
                }
                switch (operation)
                {
                    case "sign":
                        // The certificate is the index stored when the row was selected, not read
                        // from the list again.
                        ShowResult(signingTools.SignFile(file, signingTools.CertificateForSigning, target), "Fișierul a fost semnat");
                        break;
                    case "verify":
                        // Only the target is passed, so this depends on the signed content the
                        // tool kept from IsSignedFile when OpenFile filled the list.
                        ShowResult(signingTools.WriteUnsignedFile(target), "Fișierul original a fost salvat");
                        break;
                    case "encrypt":
                        // The algorithm is the combo box's text, DES, 3DES or AES, and AES unless
                        // the user changes it.
                        ShowResult(encryptingTools.EncryptFile(file, encryptingTools.CertificateForEncryption, target, comboBoxAlgorithm.Text), "Fișierul a fost criptat");
                        break;
                    case "decrypt":
                        // Like verify, this writes from what ReadFileForEncrypting and
                        // IsEncryptedFile left in the tool during OpenFile.
                        ShowResult(encryptingTools.WriteUnencryptedFile(target), "Fișierul a fost decriptat");
                        break;
                }
            });
        }

        #endregion Events

        #region Windows Forms Designer generated code

        /// <summary>
        /// The items of comboBoxOperation must keep the order of the operations array, because the
        /// selected index is mapped through that array in both directions.
        /// </summary>
        private void InitializeComponent()
        {
            this.labelFile = new System.Windows.Forms.Label();
            this.buttonOpenFile = new System.Windows.Forms.Button();
            this.comboBoxOperation = new System.Windows.Forms.ComboBox();
            this.comboBoxAlgorithm = new System.Windows.Forms.ComboBox();
            this.listViewItems = new System.Windows.Forms.ListView();
            this.buttonCertificate = new System.Windows.Forms.Button();
            this.buttonAction = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // labelFile
            // 
            this.labelFile.AutoEllipsis = true;
            this.labelFile.Location = new System.Drawing.Point(12, 17);
            this.labelFile.Name = "labelFile";
            this.labelFile.Size = new System.Drawing.Size(440, 20);
            this.labelFile.TabIndex = 0;
            this.labelFile.Text = "Niciun fișier ales";
            // 
            // buttonOpenFile
            // 
            this.buttonOpenFile.Location = new System.Drawing.Point(460, 12);
            this.buttonOpenFile.Name = "buttonOpenFile";
            this.buttonOpenFile.Size = new System.Drawing.Size(150, 27);
            this.buttonOpenFile.TabIndex = 1;
            this.buttonOpenFile.Text = "Alege fișierul...";
            this.buttonOpenFile.UseVisualStyleBackColor = true;
            this.buttonOpenFile.Click += new System.EventHandler(this.buttonOpenFile_Click);
            // 
            // comboBoxOperation
            // 
            this.comboBoxOperation.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxOperation.Items.AddRange(new object[] {
            "Semnare",
            "Verificare",
            "Criptare",
            "Decriptare"});
            this.comboBoxOperation.Location = new System.Drawing.Point(12, 47);
            this.comboBoxOperation.Name = "comboBoxOperation";
            this.comboBoxOperation.Size = new System.Drawing.Size(160, 24);
            this.comboBoxOperation.TabIndex = 2;
            this.comboBoxOperation.SelectedIndexChanged += new System.EventHandler(this.comboBoxOperation_SelectedIndexChanged);
            // 
            // comboBoxAlgorithm
            // 
            this.comboBoxAlgorithm.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxAlgorithm.Items.AddRange(new object[] {
            "DES",
            "3DES",
            "AES"});
            this.comboBoxAlgorithm.Location = new System.Drawing.Point(180, 47);
            this.comboBoxAlgorithm.Name = "comboBoxAlgorithm";
            this.comboBoxAlgorithm.SelectedIndex = 2;
            this.comboBoxAlgorithm.Size = new System.Drawing.Size(100, 24);
            this.comboBoxAlgorithm.TabIndex = 3;
            this.comboBoxAlgorithm.Visible = false;
            // 
            // listViewItems
            // 
            this.listViewItems.FullRowSelect = true;
            this.listViewItems.HideSelection = false;
            this.listViewItems.Location = new System.Drawing.Point(12, 80);
            this.listViewItems.MultiSelect = false;
            this.listViewItems.Name = "listViewItems";
            this.listViewItems.Size = new System.Drawing.Size(598, 220);
            this.listViewItems.TabIndex = 4;
            this.listViewItems.UseCompatibleStateImageBehavior = false;
            this.listViewItems.View = System.Windows.Forms.View.Details;
            this.listViewItems.SelectedIndexChanged += new System.EventHandler(this.listViewItems_SelectedIndexChanged);
            // 
            // buttonCertificate
            // 
            this.buttonCertificate.Enabled = false;
            this.buttonCertificate.Location = new System.Drawing.Point(12, 310);
            this.buttonCertificate.Name = "buttonCertificate";
            this.buttonCertificate.Size = new System.Drawing.Size(160, 27);
            this.buttonCertificate.TabIndex = 5;
            this.buttonCertificate.Text = "Vezi certificatul";
            this.buttonCertificate.UseVisualStyleBackColor = true;
            this.buttonCertificate.Click += new System.EventHandler(this.buttonCertificate_Click);
            // 
            // buttonAction
            // 
            this.buttonAction.Enabled = false;
            this.buttonAction.Location = new System.Drawing.Point(410, 310);
            this.buttonAction.Name = "buttonAction";
            this.buttonAction.Size = new System.Drawing.Size(200, 27);
            this.buttonAction.TabIndex = 6;
            this.buttonAction.Text = "Execută";
            this.buttonAction.UseVisualStyleBackColor = true;
            this.buttonAction.Click += new System.EventHandler(this.buttonAction_Click);
            // 
            // FormDesktopCryptographicOperations
            // 
            this.ClientSize = new System.Drawing.Size(624, 349);
            this.Controls.Add(this.buttonAction);
            this.Controls.Add(this.buttonCertificate);
            this.Controls.Add(this.listViewItems);
            this.Controls.Add(this.comboBoxAlgorithm);
            this.Controls.Add(this.comboBoxOperation);
            this.Controls.Add(this.buttonOpenFile);
            this.Controls.Add(this.labelFile);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "FormDesktopCryptographicOperations";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "GarriDex";
            this.ResumeLayout(false);

        }

        #endregion Windows Forms Designer generated code
    }
}
