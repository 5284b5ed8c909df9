/*
 * Provides two WinForms dialogs for the signing code: a picker that lists certificates and returns
 * the chosen one, and a read-only viewer of one certificate's fields. Callers reach both through
 * RunSta, which runs the form on a new STA thread and blocks until it closes, so the result is
 * ready when the call returns. The picker adds one row per certificate in list order and never
 * sorts, so a selected row index maps straight back to the certificates list.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;

namespace PrivoRio.Signatures
{
    /// <summary>
    /// The list of certificates to sign with, in Vietnamese ("vi") or English.
    /// </summary>
    internal class CertificateListDialog : Form
    {
        /// <summary>
        /// MultiSelect off means SelectedIndices holds at most one index; HideSelection off keeps
        /// the preselected row highlighted before the list has focus.
        /// </summary>
        private readonly ListView list = new ListView { Name = "certificateList", Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
        private readonly List<X509Certificate2> certificates;

        /// <summary>
        /// Written only by Accept; stays null when the dialog is cancelled or closed another way.
        /// </summary>
        public X509Certificate2 SelectedCertificate { get; private set; }

        public CertificateListDialog(List<X509Certificate2> certificates, string language)
        {
            this.certificates = certificates;
            // Only the exact string "vi" picks the Vietnamese texts; any other value, null
            // included, gives English.
            var vi = language == "vi";
            Text = vi ? "Chọn chứng thư số" : "Select a certificate";
            ClientSize = new Size(640, 260);
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;
            list.Columns.Add(vi ? "Cấp cho" : "Issued to", 200);
            list.Columns.Add(vi ? "Cấp bởi" : "Issued by", 170);
            list.Columns.Add(vi ? "Hiệu lực đến" : "Valid until", 120);
            list.Columns.Add(vi ? "Số hiệu" : "Serial", 130);
            foreach (var cert in certificates)
            {
                // Columns: subject simple name, issuer simple name (the true flag selects the
                // issuer), expiry date, serial.
                list.Items.Add(new ListViewItem(new[]
                {
                    cert.GetNameInfo(X509NameType.SimpleName, false),
                    cert.GetNameInfo(X509NameType.SimpleName, true),
                    cert.NotAfter.ToString("dd/MM/yyyy"),
                    cert.SerialNumber
                }));
            }
            // Preselecting the first row lets Enter or OK accept at once; an empty list leaves
            // nothing selected, and Accept then does nothing.
            if (list.Items.Count > 0)
            {
                list.Items[0].Selected = true;
            }
            list.DoubleClick += (s, e) => Accept();
            var ok = new Button { Name = "okButton", Text = vi ? "Đồng ý" : "OK", Width = 90 };
            // Cancel closes through its DialogResult alone, while OK goes through Accept so it can
            // refuse to close when no row is selected.
            var cancel = new Button { Name = "cancelButton", Text = vi ? "Hủy" : "Cancel", Width = 90, DialogResult = DialogResult.Cancel };
            ok.Click += (s, e) => Accept();
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 36 };
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);
            Controls.Add(list);
            Controls.Add(buttons);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        private void Accept()
        {
            // No selection leaves DialogResult unset, so the modal dialog stays open.
            if (list.SelectedIndices.Count == 0)
            {
                return;
            }
            // The row index is the certificate's index because rows were added one per certificate
            // in the same order.
            SelectedCertificate = certificates[list.SelectedIndices[0]];
            // Setting DialogResult on a modal form closes it, and ShowDialog then returns OK.
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Shows the list on a thread of its own (the dialogs need an STA thread) and waits for
        /// the choice; null when the user cancels.
        /// </summary>
        public static X509Certificate2 Choose(List<X509Certificate2> certificates, string language)
        {
            // Written on the STA thread; RunSta's Join ensures that write is done before the value
            // is returned.
            X509Certificate2 chosen = null;
            RunSta(() =>
            {
                using (var dialog = new CertificateListDialog(certificates, language))
                {
                    if (dialog.ShowDialog() == DialogResult.OK)
                    {
                        chosen = dialog.SelectedCertificate;
                    }
                }
            });
            return chosen;
        }

        public static void RunSta(ThreadStart action)
        {
            // Starts a new thread for each call and blocks the caller until the action finishes,
            // so it returns only after the dialog is closed.
            var thread = new Thread(action);
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
        }
    }

    /// <summary>
    /// A window with the fields of one certificate (Mono has no X509Certificate2UI).
    /// </summary>
    internal class CertificateViewer : Form
    {
        public CertificateViewer(X509Certificate2 cert)
        {
            // The window title is the subject's simple name.
            Text = cert.GetNameInfo(X509NameType.SimpleName, false);
            ClientSize = new Size(560, 300);
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;
            var fields = new ListView { Name = "fields", Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };
            fields.Columns.Add("Field", 150);
            fields.Columns.Add("Value", 390);
            void Add(string name, string value)
            {
                fields.Items.Add(new ListViewItem(new[] { name, value }));
            }
            Add("Version", "V" + cert.Version);
            Add("Serial number", cert.SerialNumber);
            // FriendlyName can be null for an algorithm the platform does not name; the dotted OID
            // is shown then.
            Add("Signature algorithm", cert.SignatureAlgorithm.FriendlyName ?? cert.SignatureAlgorithm.Value);
            Add("Issuer", cert.Issuer);
            Add("Valid from", cert.NotBefore.ToString("dd/MM/yyyy HH:mm:ss"));
            Add("Valid to", cert.NotAfter.ToString("dd/MM/yyyy HH:mm:ss"));
            Add("Subject", cert.Subject);
            Add("Public key", cert.PublicKey.Oid.FriendlyName + " (" + cert.PublicKey.Key.KeySize + " bits)");
            Add("Thumbprint", cert.Thumbprint);
            // DialogResult OK closes the modal viewer, and AcceptButton lets Enter close it as
            // well.
            var close = new Button { Name = "closeButton", Text = "OK", Dock = DockStyle.Bottom, DialogResult = DialogResult.OK };
            Controls.Add(fields);
            Controls.Add(close);
            AcceptButton = close;
        }
    }
}
