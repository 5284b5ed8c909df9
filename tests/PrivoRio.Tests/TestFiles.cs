using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography.Pkcs;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using PdfSharp.Pdf;
using Xunit;

namespace PrivoRio.Tests
{
    /// <summary>
    /// Small documents of each kind for the signing tests.
    /// </summary>
    internal static class TestFiles
    {
        public static byte[] Pdf(int pages)
        {
            var doc = new PdfDocument();
            for (int i = 0; i < pages; i++)
            {
                doc.AddPage();
            }
            var ms = new MemoryStream();
            doc.Save(ms);
            return ms.ToArray();
        }

        public static byte[] Zip(params (string name, string text)[] entries)
        {
            var ms = new MemoryStream();
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            {
                foreach (var (name, text) in entries)
                {
                    using (var s = new StreamWriter(zip.CreateEntry(name).Open()))
                    {
                        s.Write(text);
                    }
                }
            }
            return ms.ToArray();
        }

        public static byte[] Docx()
        {
            return Zip(
                ("[Content_Types].xml", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>"),
                ("_rels/.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>"),
                ("word/document.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body><w:p><w:r><w:t>Hello</w:t></w:r></w:p></w:body></w:document>"));
        }

        public static string B64(byte[] data) => Convert.ToBase64String(data);

        /// <summary>
        /// Writes the text to a file in a new folder of its own (the dialog blocks listing the temp
        /// folder, whose pipes it tries to read) and gives back its path. Then it waits for the
        /// open-file dialog that a ChooseFile call shows and, as a user would, types the file's
        /// folder and presses Open, then the file and Open; a message the dialog shows (such as for
        /// a remembered folder that is gone) is answered OK, and the two steps are taken again.
        /// After 30 s it presses Cancel instead, so that the test fails rather than waits for ever.
        /// </summary>
        public static string ChooseInDialog(string text)
        {
            var path = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName, "chosen.txt");
            File.WriteAllText(path, text);
            new Thread(() =>
            {
                var steps = new[] { Path.GetDirectoryName(path), path };
                int step = 0;
                Form seen = null;
                for (int i = 0; i < 200; i++)
                {
                    Thread.Sleep(300);
                    var forms = Application.OpenForms.Cast<Form>().Where(f => f.Visible).ToList();
                    var message = forms.FirstOrDefault(f => f.GetType().Name == "MessageBoxForm");
                    var dialog = forms.FirstOrDefault(f => f.GetType().Name == "DialogForm");
                    if (message != null)
                    {
                        message.BeginInvoke((Action)(() => message.Controls.OfType<Button>().First().PerformClick()));
                        step = 0;
                    }
                    else if (dialog != null)
                    {
                        seen = dialog;
                        var text = i < 100 ? steps[step++ % 2] : "";
                        dialog.BeginInvoke((Action)(() => Press(dialog, text, text.Length > 0 ? "Open" : "Cancel")));
                    }
                    else if (seen != null)
                    {
                        return;
                    }
                }
            }) { IsBackground = true }.Start();
            return path;
        }

        private static void Press(Form dialog, string path, string button)
        {
            dialog.Controls.OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
            dialog.Controls.OfType<Button>().First(b => b.Text == button).PerformClick();
        }

        /// <summary>
        /// The argument list of a request, as the DocumentSigners take it.
        /// </summary>
        public static JArray Args(params string[] values) => new JArray(values.Cast<object>().ToArray());

        /// <summary>
        /// Checks that a DocumentSigner answer is a success with signed data.
        /// </summary>
        public static void Signed(string json)
        {
            var answer = JObject.Parse(json);
            Assert.Equal(0, (int)answer["code"]);
            Assert.False(string.IsNullOrEmpty((string)answer["data"]));
        }

        /// <summary>
        /// Checks that a SignMessage answer is the hex of a CMS SignedData over the text sent,
        /// signed by the store's signer.
        /// </summary>
        public static void SignedMessage(string hex, string text)
        {
            var cms = new SignedCms();
            cms.Decode(Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray());
            cms.CheckSignature(true);
            Assert.Equal(TestCerts.Signer().SerialNumber, cms.SignerInfos[0].Certificate.SerialNumber);
            Assert.Equal(text, Encoding.UTF8.GetString(cms.ContentInfo.Content));
        }
    }
}
