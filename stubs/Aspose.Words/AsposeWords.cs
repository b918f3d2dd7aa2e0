// Stand-in for Aspose.Words, a paid library that cannot be had here. It holds only the types and
// members that deDefinition.GenerateReport and deInstance.GenerateReport use. There is no licence
// on this machine: License.SetLicense always refuses, so no report is ever built past that check.
using System;
using System.IO;

namespace Aspose.Words
{
    public class License
    {
        public void SetLicense(string licenseName)
        {
            throw new InvalidOperationException("No licence for Aspose.Words: " + licenseName);
        }
    }

    public enum SaveFormat
    {
        Pdf
    }

    public class Document
    {
        public void Save(Stream stream, SaveFormat saveFormat)
        {
            throw new NotSupportedException("Aspose.Words stand-in: documents are not rendered.");
        }
    }

    public class DocumentBuilder
    {
        public DocumentBuilder(Document doc)
        {
            PageSetup = new Saving.PageSetup();
            CellFormat = new Tables.CellFormat();
        }

        public Saving.PageSetup PageSetup { get; private set; }
        public Tables.CellFormat CellFormat { get; private set; }

        public void InsertHtml(string html) { }
        public void Write(string text) { }
        public void InsertImage(string fileName) { }
        public void InsertImage(string fileName, double width, double height) { }
        public void StartTable() { }
        public void InsertCell() { }
        public void EndRow() { }
        public void EndTable() { }
    }
}

namespace Aspose.Words.Tables
{
    public class CellFormat
    {
        public double Width { get; set; }
        public Drawing.Border Borders { get; } = new Drawing.Border();
    }
}

namespace Aspose.Words.Saving
{
    public class PageSetup
    {
        public double LeftMargin { get; set; }
        public double RightMargin { get; set; }
        public double TopMargin { get; set; }
        public double BottomMargin { get; set; }
    }
}

namespace Aspose.Words.Drawing
{
    public class Border
    {
        public double LineWidth { get; set; }
    }
}
