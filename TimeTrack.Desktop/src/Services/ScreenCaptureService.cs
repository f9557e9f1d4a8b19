using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using TimeTrack.Core.Interfaces;
using Forms = System.Windows.Forms;

namespace TimeTrack.Desktop.Services;

/// <summary>
/// Captures the whole virtual screen, every monitor, as one JPEG.
/// </summary>
public class ScreenCaptureService : IScreenCaptureService
{
    public Task<ScreenCaptureResult> CaptureScreenAsync(CancellationToken cancellationToken = default) =>
        Task.Run(() =>
        {
            Rectangle bounds = Forms.SystemInformation.VirtualScreen;
            using var bitmap = new Bitmap(bounds.Width, bounds.Height);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
            }

            using var stream = new MemoryStream();
            bitmap.Save(stream, ImageFormat.Jpeg);
            return new ScreenCaptureResult(stream.ToArray(), false, "image/jpeg", ".jpg");
        }, cancellationToken);

    public async Task SaveScreenshotToFileAsync(string filePath, CancellationToken cancellationToken = default)
    {
        ScreenCaptureResult capture = await CaptureScreenAsync(cancellationToken);
        await File.WriteAllBytesAsync(filePath, capture.Bytes, cancellationToken);
    }
}
