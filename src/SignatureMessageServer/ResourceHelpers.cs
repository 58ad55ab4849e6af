using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using TXTextControl;

internal static class ResourceHelpers
{
    public static float TwipsToPixelX(ref TextControl textControl, int twips)
    {
        using (Graphics graphics = textControl.CreateGraphics())
            return (float)((double)twips * 0.0006944444444444445 * (double)graphics.DpiX);
    }

    public static float TwipsToPixelY(ref TextControl textControl, int twips)
    {
        using (Graphics graphics = textControl.CreateGraphics())
            return (float)((double)twips * 0.0006944444444444445 * (double)graphics.DpiY);
    }

    public static bool FileStartsWithMarker(string path)
    {
        string content = File.ReadAllText(path);
        if (content.StartsWith(StringTable.pl(26538)))
        {
            return true;
        }
        return false;
    }

    public static bool IsWithinTolerance(int x, int y, int compareX, int compareY, bool swapCoordinates)
    {
        bool flag = swapCoordinates;
        if (flag)
        {
            int num = x;
            x = y;
            y = num;
        }
        int num2 = 2;
        if (x - num2 <= compareX && x + num2 >= compareX && y - num2 <= compareY && y + num2 >= compareY)
        {
            return true;
        }
        return false;
    }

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

    public static byte[] ReadEmbeddedBytes(string resourceName)
    {
        byte[] array = new byte[4096];
        byte[] array2 = array;
        Assembly executingAssembly = Assembly.GetExecutingAssembly();
        try
        {
            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (BinaryReader binaryReader = new BinaryReader(executingAssembly.GetManifestResourceStream(resourceName)))
                {
                    int num;
                    while (true)
                    {
                        num = binaryReader.Read(array2, 0, array2.Length);
                        if (num <= 0)
                        {
                            return memoryStream.ToArray();
                        }
                        memoryStream.Write(array2, 0, num);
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
