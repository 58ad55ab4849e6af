/*
 * Static helpers for a TXTextControl-based UI. They convert twips to pixels at the control's
 * resolution, check a file's leading marker, compare points within a small tolerance, and load
 * embedded assembly resources as text, bytes or bitmaps. LoadBitmapResource builds on
 * ReadEmbeddedBytes, which reports failures in a message box and returns null. ReadEmbeddedText
 * and FileStartsWithMarker let their exceptions propagate.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using TXTextControl;

internal static class ResourceHelpers
{
    /// <summary>
    /// A twip is 1/1440 inch, which is the factor used, so pixels = twips / 1440 × DPI; for
    /// example, 1440 twips at 96 DPI give 96 pixels. The Graphics object created from the control
    /// is disposed once DpiX has been read.
    /// </summary>
    public static float TwipsToPixelX(ref TextControl textControl, int twips)
    {
        using (Graphics graphics = textControl.CreateGraphics())
            return (float)(twips * 0.0006944444444444445 * graphics.DpiX);
    }

    /// <summary>
    /// Same as the horizontal version but uses DpiY, which can differ from DpiX.
    /// </summary>
    public static float TwipsToPixelY(ref TextControl textControl, int twips)
    {
        using (Graphics graphics = textControl.CreateGraphics())
            return (float)(twips * 0.0006944444444444445 * graphics.DpiY);
    }

    /// <summary>
    /// Reads the whole file as text; a missing or unreadable file throws from File.ReadAllText.
    /// </summary>
    public static bool FileStartsWithMarker(string path)
    {
        string content = File.ReadAllText(path);
        if (content.StartsWith(StringTable.pl(26538)))
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Tests an inclusive box of ±2 around (x, y). For example, (10,5) against (12,3) is true,
    /// while (13,5) is false because 13 exceeds 12. With swapCoordinates, x and y are exchanged
    /// first, so (5,10) against (12,3) is also true.
    /// </summary>
    public static bool IsWithinTolerance(int x, int y, int compareX, int compareY, bool swapCoordinates)
    {
        if (swapCoordinates)
        {
            int swap = x;
            x = y;
            y = swap;
        }
        int tolerance = 2;
        if (x - tolerance <= compareX && x + tolerance >= compareX && y - tolerance <= compareY && y + tolerance >= compareY)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// The resource name is built as a table prefix, then name, then a table suffix. Drawing into a
    /// new 32bpp ARGB bitmap keeps the result usable after the memory stream and the decoded bitmap
    /// are disposed.
    /// </summary>
    public static Bitmap LoadBitmapResource(string name)
    {
        byte[] data = ReadEmbeddedBytes(StringTable.pl(26532) + name + StringTable.pl(26183));
        Bitmap bitmap;
        using (MemoryStream memoryStream = new MemoryStream(data))
        using (Bitmap loadedBitmap = new Bitmap(memoryStream))
        {
            bitmap = new Bitmap(loadedBitmap.Width, loadedBitmap.Height, PixelFormat.Format32bppArgb);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.DrawImage(loadedBitmap, 0, 0);
            }
        }
        return bitmap;
    }

    public static string ReadEmbeddedText(string resourceName)
    {
        Assembly executingAssembly = Assembly.GetExecutingAssembly();
        using (StreamReader streamReader = new StreamReader(executingAssembly.GetManifestResourceStream(resourceName)))
            return streamReader.ReadToEnd();
    }

    /// <summary>
    /// Copies the resource in 4096-byte chunks until Read returns 0. A missing resource or a read
    /// error lands in the catch, which shows the message with a hand icon and returns null, so
    /// callers must handle null.
    /// </summary>
    public static byte[] ReadEmbeddedBytes(string resourceName)
    {
        byte[] buffer = new byte[4096];
        Assembly executingAssembly = Assembly.GetExecutingAssembly();
        try
        {
            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (BinaryReader binaryReader = new BinaryReader(executingAssembly.GetManifestResourceStream(resourceName)))
                {
                    int read;
                    while (true)
                    {
                        read = binaryReader.Read(buffer, 0, buffer.Length);
                        if (read <= 0)
                        {
                            return memoryStream.ToArray();
                        }
                        memoryStream.Write(buffer, 0, read);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, StringTable.pl(26178), MessageBoxButtons.OK, MessageBoxIcon.Hand);
            return null;
        }
    }
}
