/*
 * Captures a process window or the primary screen, optionally shrinks it, and returns it as a
 * base64 JPEG or PNG string. CaptureProcessWindowBase64 finds the process. It uses
 * CaptureWindowHandleBase64 for a visible main window, or CapturePrimaryScreenBase64 when the
 * window is missing or minimized. Both copy screen pixels, scale down with ResizeBitmapUi when a
 * limit is exceeded, and encode through SaveBitmapAsBase64. The public methods return an empty
 * string on failure instead of throwing.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Belnenex
{
    public static class ScreenCapture
    {
        // Helper: produce a resized bitmap (new Bitmap) used for UI (background) images.
        private static Bitmap ResizeBitmapUi(Bitmap src, int targetW, int targetH)
        {
            // The caller owns and disposes the returned bitmap. Nearest-neighbour interpolation
            // takes source pixels without blending, and the 24-bit format drops alpha.
            var dest = new Bitmap(targetW, targetH, PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(dest))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                g.DrawImage(src, 0, 0, targetW, targetH);
            }
            return dest;
        }

        #region Window capture (DPI-aware)
        /// <summary>
        /// Matches the Win32 RECT layout filled by GetWindowRect; Right and Bottom are exclusive,
        /// so width is Right minus Left.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern uint GetDpiForWindow(IntPtr hWnd);

        /// <summary>
        /// Finds an installed GDI+ encoder by MIME type, ignoring case, and returns null when none
        /// matches.
        /// </summary>
        private static ImageCodecInfo? GetImageCodecInfo(string mimeType)
        {
            return ImageCodecInfo.GetImageEncoders()
                .FirstOrDefault(c => c.MimeType.Equals(mimeType, StringComparison.OrdinalIgnoreCase));
        }

        // Save bitmap to a base64 string in the requested format and quality
        private static string SaveBitmapAsBase64(Bitmap bmp, string format = "jpeg", long jpegQuality = 92L)
        {
            // Any format other than "jpeg" (in any case) is saved as PNG, so "png", "bmp" and ""
            // all give PNG. JPEG quality is applied only when a JPEG encoder is found; otherwise
            // the default encoder settings are used.
            using (var ms = new MemoryStream())
            {
                if (string.Equals(format, "jpeg", StringComparison.OrdinalIgnoreCase))
                {
                    var jpegEncoder = GetImageCodecInfo("image/jpeg");
                    if (jpegEncoder != null)
                    {
                        using (var encoderParams = new EncoderParameters(1))
                        {
                            encoderParams.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, jpegQuality);
                            bmp.Save(ms, jpegEncoder, encoderParams);
                        }
                    }
                    else
                    {
                        bmp.Save(ms, ImageFormat.Jpeg);
                    }
                }
                else
                {
                    bmp.Save(ms, ImageFormat.Png);
                }

                return Convert.ToBase64String(ms.ToArray());
            }
        }

        // Capture the specified process window (or primary screen if the window is missing or minimized)

        /// <param name="maxWidth">Maximum width to resize to (0 = no resize)</param>
        /// <param name="maxHeight">Maximum height to resize to (0 = no resize)</param>
        /// <param name="format">"jpeg" or "png" or other ImageFormat name</param>
        /// <param name="jpegQuality">Quality for JPEG when format is jpeg (0-100)</param>
        public static string CaptureProcessWindowBase64(
            string? processName = null,
            int? processId = null,
            int maxWidth = 1024,
            int maxHeight = 0,
            string format = "jpeg",
            long jpegQuality = 92L)
        {
            // With the defaults, the image is at most 1024 pixels wide and keeps its aspect ratio;
            // maxHeight 0 means no height limit.
            try
            {
                // A non-blank processName takes priority, matched without the ".exe" extension;
                // processId is used only otherwise. An id with no running process makes
                // GetProcessById throw and is treated as not found.
                Process? proc = null;

                if (!string.IsNullOrWhiteSpace(processName))
                {
                    // Prefer process with a main window handle
                    proc = Process.GetProcessesByName(processName).FirstOrDefault(p => p.MainWindowHandle != IntPtr.Zero);
                    if (proc == null)
                    {
                        // fallback: just find any by name
                        proc = Process.GetProcessesByName(processName).FirstOrDefault();
                    }
                }
                else if (processId.HasValue)
                {
                    try
                    {
                        proc = Process.GetProcessById(processId.Value);
                    }
                    catch
                    {
                        proc = null;
                    }
                }

                if (proc == null)
                {
                    // no process ⇒ return empty
                    return "";
                }

                // The handle is zero when the chosen process has no main window, which can happen
                // after the name fallback. The whole primary screen is then captured instead.
                IntPtr hWnd = proc.MainWindowHandle;
                string bgImg = "";

                // If no window handle or minimized, fall back to full-screen capture
                if (hWnd == IntPtr.Zero || IsIconic(hWnd))
                {
                    bgImg = CapturePrimaryScreenBase64(maxWidth, maxHeight, format, jpegQuality);
                }
                else
                {
                    // Capture the window handle (DPI-aware)
                    bgImg = CaptureWindowHandleBase64(hWnd, maxWidth, maxHeight, format, jpegQuality);
                }

                try
                {
                    if (!string.IsNullOrEmpty(bgImg))
                    {
                        // The image is also written as lastimage.jpg or lastimage.png in the
                        // download-side location, using the same jpeg-or-PNG split as
                        // SaveBitmapAsBase64. A failed write is only logged and does not change
                        // the returned string.
                        string activeappimgfile = ProcessUtils.GetFullyQualifiedFileName("lastimage." + (format.Equals("jpeg", StringComparison.OrdinalIgnoreCase) ? "jpg" : "png"), true);
                        var bytes = Convert.FromBase64String(bgImg);
                        File.WriteAllBytes(activeappimgfile, bytes);
                    }
                }
                catch (Exception wex)
                {
                    Logger.Log("Failed to write lastimage file: " + wex.Message);
                }

                return bgImg;
            }
            catch (Exception ex)
            {
                Logger.Log("CaptureProcessWindowBase64 failed: " + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Capture a specific window handle (DPI-aware). Resizes the captured bitmap if requested.
        /// </summary>
        public static string CaptureWindowHandleBase64(
            IntPtr hWnd,
            int maxWidth = 0,
            int maxHeight = 0,
            string format = "jpeg",
            long jpegQuality = 92L)
        {
            try
            {
                // Returns "" without logging for a zero or minimized handle, or when GetWindowRect
                // fails.
                if (hWnd == IntPtr.Zero || IsIconic(hWnd))
                    return "";

                if (!GetWindowRect(hWnd, out RECT windowRect))
                    return "";

                // Sizes are clamped to at least 1x1, so the Bitmap constructor never gets a zero
                // or negative dimension.
                int usableWidth = windowRect.Right - windowRect.Left;
                int usableHeight = windowRect.Bottom - windowRect.Top;

                int fullWidth = Math.Max(1, usableWidth);
                int fullHeight = Math.Max(1, usableHeight);

                using (var original = new Bitmap(fullWidth, fullHeight, PixelFormat.Format32bppArgb))
                {
                    using (var g = Graphics.FromImage(original))
                    {
                        // CopyFromScreen copies whatever is visible in that rectangle, so windows
                        // overlapping the target appear in the image.
                        g.CopyFromScreen(
                            windowRect.Left,
                            windowRect.Top,
                            0,
                            0,
                            new Size(fullWidth, fullHeight),
                            CopyPixelOperation.SourceCopy);
                    }

                    // Resize if needed
                    Bitmap toUse = original;
                    // Scales down only, by the smaller of the two ratios, keeping the aspect
                    // ratio; a limit of 0 counts as ratio 1. Example: a 1920x1080 window with
                    // maxWidth 1024 and maxHeight 0 gives fit 0.5333 and a 1024x576 image.
                    if ((maxWidth > 0 && fullWidth > maxWidth) || (maxHeight > 0 && fullHeight > maxHeight))
                    {
                        double scaleW = maxWidth > 0 ? (double)maxWidth / fullWidth : 1.0;
                        double scaleH = maxHeight > 0 ? (double)maxHeight / fullHeight : 1.0;
                        double fit = Math.Min(scaleW, scaleH);

                        int newW = Math.Max(1, (int)Math.Round(fullWidth * fit));
                        int newH = Math.Max(1, (int)Math.Round(fullHeight * fit));

                        toUse = ResizeBitmapUi(original, newW, newH);
                    }

                    // Only the resized copy is disposed here; the original belongs to the using
                    // block, and the reference check prevents disposing it twice.
                    try
                    {
                        return SaveBitmapAsBase64(toUse, format, jpegQuality);
                    }
                    finally
                    {
                        if (!ReferenceEquals(toUse, original))
                            toUse.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log("CaptureWindowHandleBase64 failed: " + ex.Message);
                return "";
            }
        }
        #endregion

        /// <summary>
        /// Capture the primary screen (DPI-aware for primary screen bounds). Resize if requested.
        /// </summary>
        public static string CapturePrimaryScreenBase64(
            int maxWidth = 0,
            int maxHeight = 0,
            string format = "png",
            long jpegQuality = 92L)
        {
            try
            {
                // Only the primary monitor's bounds are used, so other monitors are not in the
                // image. When called directly, the default format here is PNG.
                var bounds = Screen.PrimaryScreen.Bounds;
                using (var bmp = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppArgb))
                {
                    using (var g = Graphics.FromImage(bmp))
                    {
                        g.CopyFromScreen(bounds.Left, bounds.Top, 0, 0, bmp.Size, CopyPixelOperation.SourceCopy);
                    }

                    int outW = bmp.Width;
                    int outH = bmp.Height;
                    Bitmap toUse = bmp;

                    // Uses the same down-only fit as the window path, e.g. 2560x1440 with maxWidth
                    // 1024 gives fit 0.4 and a 1024x576 image.
                    if ((maxWidth > 0 && outW > maxWidth) || (maxHeight > 0 && outH > maxHeight))
                    {
                        double scaleW = maxWidth > 0 ? (double)maxWidth / outW : 1.0;
                        double scaleH = maxHeight > 0 ? (double)maxHeight / outH : 1.0;
                        double fit = Math.Min(scaleW, scaleH);

                        int newW = Math.Max(1, (int)Math.Round(outW * fit));
                        int newH = Math.Max(1, (int)Math.Round(outH * fit));
                        toUse = ResizeBitmapUi(bmp, newW, newH);
                    }

                    try
                    {
                        return SaveBitmapAsBase64(toUse, format, jpegQuality);
                    }
                    finally
                    {
                        if (!ReferenceEquals(toUse, bmp))
                            toUse.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log("CapturePrimaryScreenBase64 failed: " + ex.Message);
                return "";
            }
        }
    }
}
