/*
 * Declares the plain data types used to describe a text replacement: which section to search, what
 * to put in place of the found text (text, image, bitmap, table, file and others), and where a
 * duplicate marker goes. The structs carry no behaviour, and ReplaceProgress lets a caller report
 * each variable with a current count against a maximum.
 */
using System.Drawing;

namespace SignatureMessageServer
{
    public enum DuplikatPosition
    {
        DuplikatHeader,
        DuplikatFooter,
        DuplikatText,
        DuplikatWatermark
    }

    public struct OptionalPrinterVariable
    {
        public bool Enabled;
        public string PrinterName;
        public string BinName1;
        public string BinName2;
        public bool PrinterDuplex;
    }

    /// <summary>
    /// Reference-type fields such as the image, byte array and strings stay null in a default
    /// instance until they are assigned.
    /// </summary>
    public struct PadDaten
    {
        public Image Signaturbild;
        public byte[] SignData;
        public string PadID;
        public string PadText;
        public string SignToken;
    }

    public delegate void ReplaceProgress(string variable, int current, int maximum);

    public enum ReplaceSectionType
    {
        SectionComplete,
        SectionMainText,
        SectionTextFrame,
        SectionHeaderFooter
    }

    /// <summary>
    /// Because this is a struct, a copy is independent, so setting a field on a copy leaves the
    /// original request unchanged.
    /// </summary>
    public struct ReplaceTextParameters
    {
        public ReplaceSectionType SectionType;
        public ReplaceTextType Type;
        public string findText;
        public string newText;
        public string FileName;
        public int ReplaceCount;
        public int ScaleWidth;
        public int ScaleHeight;
        public Image Bitmap;
        public bool Visible;
        public DuplikatPosition duplikatPosition;
    }

    public enum ReplaceTextType
    {
        ReplaceByNone,
        ReplaceByText,
        ReplaceByImage,
        ReplaceByBitmap,
        ReplaceByTable,
        ReplaceByDocument,
        ReplaceByDuplikat,
        ReplaceByPageNumber,
        ReplaceByFile,
        ReplaceByTag
    }
}
