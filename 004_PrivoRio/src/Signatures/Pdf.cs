using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Annotations;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Signatures;
using PdfSharp.Snippets.Font;
using PrivoRio.Common;

namespace PrivoRio.Signatures
{
    /// <summary>
    /// One PDF signature (adbe.pkcs7.detached) whose CMS covers the document's ByteRange,
    /// visible when the options give it a rectangle.
    /// </summary>
    public class Pdf
    {
        private readonly byte[] data;

        static Pdf()
        {
            // Text is drawn with fonts that PDFsharp carries itself, so no system font is needed.
            if (GlobalFontSettings.FontResolver == null)
            {
                GlobalFontSettings.FontResolver = new FailsafeFontResolver();
            }
        }

        public Pdf(byte[] data)
        {
            this.data = data;
        }

        public int Sign(out byte[] output, X509Certificate2 cert, PdfSigner options)
        {
            return Sign(out output, cert, options, false);
        }

        /// <summary>
        /// Draws the signature box on every page, then signs once, on the options' page.
        /// </summary>
        public int SignMultiplePages(out byte[] output, X509Certificate2 cert, PdfSigner options)
        {
            return Sign(out output, cert, options, true);
        }

        private int Sign(out byte[] output, X509Certificate2 cert, PdfSigner options, bool everyPage)
        {
            output = null;
            var check = Signer.CheckCertificate(cert);
            if (check != ReturnCode.Success)
            {
                return (int)check;
            }
            PdfDocument document;
            try
            {
                document = PdfReader.Open(new MemoryStream(data), PdfDocumentOpenMode.Modify);
            }
            catch (Exception ex)
            {
                Utils.LOG("Pdf.Sign", ex.Message);
                return (int)ReturnCode.InvalidData;
            }
            try
            {
                options = options ?? new PdfSigner();
                var pageIndex = Math.Max(0, Math.Min(document.PageCount - 1, options.Page - 1));
                var rect = new XRect(options.X, options.Y, options.Width, options.Height);
                var appearance = new Appearance(string.IsNullOrEmpty(options.Description)
                    ? "Signed by: " + cert.GetNameInfo(X509NameType.SimpleName, false) + "\nDate: " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss")
                    : options.Description);
                if (everyPage && !rect.IsEmpty)
                {
                    for (int i = 0; i < document.PageCount; i++)
                    {
                        if (i == pageIndex)
                        {
                            continue;
                        }
                        // XGraphics measures from the top of the page, the signature rectangle from
                        // its bottom.
                        var page = document.Pages[i];
                        using (var gfx = XGraphics.FromPdfPage(page))
                        {
                            appearance.DrawAppearance(gfx, new XRect(rect.X, page.Height.Point - rect.Y - rect.Height, rect.Width, rect.Height));
                        }
                    }
                }
                var signatureOptions = new DigitalSignatureOptions
                {
                    AppName = "PrivoRio",
                    Reason = options.Reason ?? "",
                    Location = options.Location ?? "",
                    PageIndex = pageIndex,
                    Rectangle = rect,
                    AppearanceHandler = appearance
                };
                DigitalSignatureHandler.ForDocument(document, new CmsDigitalSigner(cert), signatureOptions);
                using (var ms = new MemoryStream())
                {
                    document.Save(ms);
                    output = ms.ToArray();
                }
                return (int)ReturnCode.Success;
            }
            catch (Exception ex)
            {
                Utils.LOG("Pdf.Sign", ex.ToString());
                return (int)ReturnCode.GeneralError;
            }
        }

        /// <summary>
        /// The visible signature: a red frame with the signature's text inside. PDFsharp hands the
        /// signature's own rectangle to a form whose origin is already at its corner, so the
        /// drawing starts at (0, 0) unless the rectangle is a page's.
        /// </summary>
        private class Appearance : IAnnotationAppearanceHandler
        {
            private readonly string text;

            public Appearance(string text)
            {
                this.text = text;
            }

            public void DrawAppearance(XGraphics gfx, XRect rect)
            {
                if (gfx.PdfPage == null)
                {
                    rect = new XRect(0, 0, rect.Width, rect.Height);
                }
                gfx.DrawRectangle(new XPen(XColors.Red, 1), new XRect(rect.X + 0.5, rect.Y + 0.5, Math.Max(0, rect.Width - 1), Math.Max(0, rect.Height - 1)));
                var inner = new XRect(rect.X + 2, rect.Y + 2, Math.Max(0, rect.Width - 4), Math.Max(0, rect.Height - 4));
                new XTextFormatter(gfx).DrawString(text, new XFont("Arial", 8), XBrushes.Black, inner);
            }
        }

        /// <summary>
        /// A detached CMS SignedData (SHA-256) over the bytes PDFsharp hands in.
        /// </summary>
        private class CmsDigitalSigner : IDigitalSigner
        {
            private readonly X509Certificate2 cert;

            public CmsDigitalSigner(X509Certificate2 cert)
            {
                this.cert = cert;
            }

            public string CertificateName
            {
                get
                {
                    return cert.GetNameInfo(X509NameType.SimpleName, false);
                }
            }

            public Task<int> GetSignatureSizeAsync()
            {
                return Task.FromResult(8192);
            }

            public Task<byte[]> GetSignatureAsync(Stream stream)
            {
                // PDFsharp's ranged stream starts where the writer stopped and cannot seek, so it is
                // rewound and read by hand.
                var ms = new MemoryStream();
                stream.Position = 0;
                var buffer = new byte[81920];
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, read);
                }
                var cms = new SignedCms(new ContentInfo(ms.ToArray()), true);
                var signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, cert)
                {
                    DigestAlgorithm = new Oid(Signer.DigestOid(HashAlgorithmName.SHA256)),
                    IncludeOption = X509IncludeOption.EndCertOnly
                };
                signer.SignedAttributes.Add(new Pkcs9SigningTime(DateTime.Now));
                cms.ComputeSignature(signer, true);
                return Task.FromResult(cms.Encode());
            }
        }
    }
}
