// Stand-in for the maker's COM+ image renderer (Sellalin.Com.Services.Printing), which needs COM+
// and is not to be had here: it hands the HTML to wkhtmltoimage and returns the JPEG, cut to
// maxHeight.
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Sellalin.Com.Services.Printing
{
    public class RenderImageServicedComponent : IDisposable
    {
        public byte[] CreateImage(string html, int width, int maxHeight, int timeout)
        {
            string page = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".html");
            string image = Path.ChangeExtension(page, ".jpg");
            try
            {
                File.WriteAllText(page, html);
                ProcessStartInfo start = new ProcessStartInfo("wkhtmltoimage",
                    String.Format("--quiet --width {0} --format jpg --enable-local-file-access \"{1}\" \"{2}\"", width, page, image));
                start.UseShellExecute = false;
                using (Process process = Process.Start(start))
                {
                    if (!process.WaitForExit(timeout))
                    {
                        process.Kill();
                        throw new TimeoutException("The image was not rendered in time");
                    }
                    if (process.ExitCode != 0)
                    {
                        throw new InvalidOperationException("wkhtmltoimage failed with exit code " + process.ExitCode);
                    }
                }
                byte[] bytes = File.ReadAllBytes(image);
                using (Image rendered = Image.FromStream(new MemoryStream(bytes)))
                {
                    if (rendered.Height <= maxHeight)
                    {
                        return bytes;
                    }
                    using (Bitmap cut = new Bitmap(rendered.Width, maxHeight))
                    using (Graphics graphics = Graphics.FromImage(cut))
                    using (MemoryStream stream = new MemoryStream())
                    {
                        graphics.DrawImageUnscaled(rendered, 0, 0);
                        cut.Save(stream, ImageFormat.Jpeg);
                        return stream.ToArray();
                    }
                }
            }
            finally
            {
                File.Delete(page);
                File.Delete(image);
            }
        }

        public void Dispose()
        {
        }
    }
}
