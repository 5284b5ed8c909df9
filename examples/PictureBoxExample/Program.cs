/*
 * Opens a window that holds a MyCustomPictureBox over a white 420×560 bitmap, with _fixedRectange
 * covering the whole image, signature type 0, a two-line description and bottom-right placement,
 * then runs the form until it is closed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using PrivoRio;

namespace PictureBoxExample
{
    // Shows PrivoRio's signature box control on a blank page.
    static class Program
    {
        [STAThread]
        static void Main()
        {
            var page = new Bitmap(420, 560);
            using (var g = Graphics.FromImage(page))
            {
                g.Clear(Color.White);
            }

            var form = new Form { ClientSize = new Size(420, 560) };
            var box = new MyCustomPictureBox { Image = page };
            form.Controls.Add(box);
            box._fixedRectange = new Rectangle(0, 0, page.Width, page.Height);
            box.SetSigType(0);
            box.SetDescription("Signed by: Example Signer\nDate: " + DateTime.Now.ToString("dd/MM/yyyy"));
            box.SetLocation(SIG_LOCATION.BottomRight);
            Application.Run(form);
        }
    }
}
