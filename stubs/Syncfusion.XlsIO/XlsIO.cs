// Stand-in for Syncfusion XlsIO (Syncfusion.XlsIO): the members the timesheet export uses, as a facade over ClosedXML
// that writes a real .xlsx (values, number formats, fonts, fills, alignment, hyperlinks, pictures, autofit).
// Ranges are 1-based [row, column] or [row, column, lastRow, lastColumn]; an OLE object becomes a picture.
using System;
using System.Collections.Generic;
using System.IO;
using ClosedXML.Excel;

namespace Syncfusion.XlsIO
{
    public enum ExcelVersion
    {
        Excel97to2003,
        Excel2007,
        Excel2010,
        Excel2013,
        Excel2016
    }

    public enum ExcelKnownColors
    {
        Black = 8,
        White = 9
    }

    public enum ExcelHAlign
    {
        HAlignGeneral,
        HAlignLeft,
        HAlignCenter,
        HAlignRight
    }

    public enum ExcelVAlign
    {
        VAlignTop,
        VAlignCenter,
        VAlignBottom
    }

    public enum ExcelHyperLinkType
    {
        None,
        Url,
        File,
        Unc,
        Workbook
    }

    public interface IApplication
    {
        ExcelVersion DefaultVersion { get; set; }
        IWorkbooks Workbooks { get; }
    }

    public interface IWorkbooks
    {
        IWorkbook Create(int worksheetCount);
    }

    public interface IWorkbook
    {
        IWorksheets Worksheets { get; }
        void SaveAs(Stream stream);
        void Close();
    }

    public interface IWorksheets
    {
        IWorksheet this[int index] { get; }
    }

    public interface IWorksheet
    {
        bool IsGridLinesVisible { get; set; }
        IRange Range { get; }
        IHyperLinks HyperLinks { get; }
        IOleObjects OleObjects { get; }
    }

    public interface IRange
    {
        IRange this[int row, int column] { get; }
        IRange this[int row, int column, int lastRow, int lastColumn] { get; }
        string Text { get; set; }
        double Number { get; set; }
        DateTime DateTime { get; set; }
        bool Boolean { get; set; }
        string NumberFormat { get; set; }
        IStyle CellStyle { get; }
        void AutofitColumns();
        void AutofitRows();
    }

    public interface IStyle
    {
        IFont Font { get; }
        Syncfusion.Drawing.Color Color { set; }
        ExcelHAlign HorizontalAlignment { set; }
        ExcelVAlign VerticalAlignment { set; }
        string NumberFormat { get; set; }
    }

    public interface IFont
    {
        bool Bold { get; set; }
        double Size { get; set; }
        ExcelKnownColors Color { set; }
    }

    public interface IHyperLinks
    {
        IHyperLink Add(IRange range);
    }

    public interface IHyperLink
    {
        ExcelHyperLinkType Type { get; set; }
        string Address { get; set; }
        string ScreenTip { get; set; }
    }

    public interface IOleObjects
    {
        IOleObject Add(Stream stream, Syncfusion.Drawing.Image image, string type);
    }

    public interface IOleObject
    {
        Syncfusion.Drawing.Size Size { get; set; }
        bool DisplayAsIcon { get; set; }
        IRange Location { get; set; }
    }

    public class ExcelEngine : IDisposable
    {
        readonly Application application = new Application();

        public IApplication Excel => application;

        /// <summary>Closes the workbooks it created (closing one again later does nothing).</summary>
        public void Dispose()
        {
            foreach (var workbook in application.Created)
            {
                workbook.Close();
            }
        }

        sealed class Application : IApplication, IWorkbooks
        {
            public readonly List<Workbook> Created = new List<Workbook>();

            /// <summary>
            /// DefaultVersion is only stored and SaveAs always writes an .xlsx through ClosedXML,
            /// unlike XlsIO, where Excel97to2003 saves the binary .xls format.
            /// </summary>
            public ExcelVersion DefaultVersion { get; set; } = ExcelVersion.Excel2016;

            public IWorkbooks Workbooks => this;

            public IWorkbook Create(int worksheetCount)
            {
                var workbook = new Workbook(worksheetCount);
                Created.Add(workbook);
                return workbook;
            }
        }

        sealed class Workbook : IWorkbook, IWorksheets
        {
            readonly XLWorkbook book = new XLWorkbook();
            readonly List<Worksheet> sheets = new List<Worksheet>();
            bool closed;

            public Workbook(int worksheetCount)
            {
                for (int i = 1; i <= worksheetCount; i++)
                {
                    sheets.Add(new Worksheet(book.AddWorksheet("Sheet" + i)));
                }
            }

            public IWorksheets Worksheets => this;

            public IWorksheet this[int index] => sheets[index];

            public void SaveAs(Stream stream) => book.SaveAs(stream);

            public void Close()
            {
                if (!closed)
                {
                    closed = true;
                    book.Dispose();
                }
            }
        }

        sealed class Worksheet : IWorksheet, IHyperLinks, IOleObjects
        {
            public Worksheet(IXLWorksheet sheet)
            {
                Sheet = sheet;
                Range = new CellRange(sheet, 1, 1, 1, 1);
            }

            public IXLWorksheet Sheet { get; }

            public bool IsGridLinesVisible
            {
                get { return Sheet.ShowGridLines; }
                set { Sheet.ShowGridLines = value; }
            }

            public IRange Range { get; }

            public IHyperLinks HyperLinks => this;

            public IOleObjects OleObjects => this;

            public IHyperLink Add(IRange range) => new HyperLink(((CellRange)range).Cells.FirstCell());

            /// <summary>
            /// The stream and type arguments are ignored, so only the image is placed as a picture
            /// and no file is embedded, unlike XlsIO, which embeds the stream as an OLE object.
            /// </summary>
            public IOleObject Add(Stream stream, Syncfusion.Drawing.Image image, string type) => new OleObject(Sheet, image);
        }

        sealed class CellRange : IRange, IStyle, IFont
        {
            readonly IXLWorksheet sheet;

            public CellRange(IXLWorksheet sheet, int row, int column, int lastRow, int lastColumn)
            {
                this.sheet = sheet;
                Cells = sheet.Range(row, column, lastRow, lastColumn);
            }

            public IXLRange Cells { get; }

            IXLStyle Style => Cells.Style;

            public IRange this[int row, int column] => new CellRange(sheet, row, column, row, column);

            public IRange this[int row, int column, int lastRow, int lastColumn] => new CellRange(sheet, row, column, lastRow, lastColumn);

            public string Text
            {
                get { return Cells.FirstCell().GetFormattedString(); }
                set { Cells.Value = value; }
            }

            public double Number
            {
                get { return Cells.FirstCell().GetDouble(); }
                set { Cells.Value = value; }
            }

            public DateTime DateTime
            {
                get { return Cells.FirstCell().GetDateTime(); }
                set { Cells.Value = value; }
            }

            public bool Boolean
            {
                get { return Cells.FirstCell().GetBoolean(); }
                set { Cells.Value = value; }
            }

            public string NumberFormat
            {
                get { return Style.NumberFormat.Format; }
                set { Style.NumberFormat.Format = value; }
            }

            public IStyle CellStyle => this;

            public IFont Font => this;

            public Syncfusion.Drawing.Color Color
            {
                set { Style.Fill.BackgroundColor = XLColor.FromArgb(value.A, value.R, value.G, value.B); }
            }

            public ExcelHAlign HorizontalAlignment
            {
                set
                {
                    Style.Alignment.Horizontal = value == ExcelHAlign.HAlignCenter ? XLAlignmentHorizontalValues.Center
                        : value == ExcelHAlign.HAlignLeft ? XLAlignmentHorizontalValues.Left
                        : value == ExcelHAlign.HAlignRight ? XLAlignmentHorizontalValues.Right : XLAlignmentHorizontalValues.General;
                }
            }

            public ExcelVAlign VerticalAlignment
            {
                set
                {
                    Style.Alignment.Vertical = value == ExcelVAlign.VAlignTop ? XLAlignmentVerticalValues.Top
                        : value == ExcelVAlign.VAlignCenter ? XLAlignmentVerticalValues.Center : XLAlignmentVerticalValues.Bottom;
                }
            }

            bool IFont.Bold
            {
                get { return Style.Font.Bold; }
                set { Style.Font.Bold = value; }
            }

            double IFont.Size
            {
                get { return Style.Font.FontSize; }
                set { Style.Font.FontSize = value; }
            }

            /// <summary>
            /// Any value other than White gives black here, unlike XlsIO, which maps each known
            /// colour to its own palette entry.
            /// </summary>
            ExcelKnownColors IFont.Color
            {
                set { Style.Font.FontColor = value == ExcelKnownColors.White ? XLColor.White : XLColor.Black; }
            }

            public void AutofitColumns()
            {
                var first = Cells.RangeAddress.FirstAddress;
                var last = Cells.RangeAddress.LastAddress;
                sheet.Columns(first.ColumnNumber, last.ColumnNumber).AdjustToContents(first.RowNumber, last.RowNumber);
            }

            public void AutofitRows()
            {
                sheet.Rows(Cells.RangeAddress.FirstAddress.RowNumber, Cells.RangeAddress.LastAddress.RowNumber).AdjustToContents();
            }
        }

        /// <summary>The link is put on the cell once Address is known, with ScreenTip as its tooltip.</summary>
        sealed class HyperLink : IHyperLink
        {
            readonly IXLCell cell;
            string address;
            string screenTip;

            public HyperLink(IXLCell cell)
            {
                this.cell = cell;
            }

            /// <summary>
            /// Type is only stored and the link is built from Address alone, unlike XlsIO, where
            /// the link type decides how Address is read.
            /// </summary>
            public ExcelHyperLinkType Type { get; set; }

            public string Address
            {
                get { return address; }
                set
                {
                    address = value;
                    Apply();
                }
            }

            public string ScreenTip
            {
                get { return screenTip; }
                set
                {
                    screenTip = value;
                    Apply();
                }
            }

            void Apply()
            {
                if (!string.IsNullOrEmpty(address))
                {
                    cell.SetHyperlink(new XLHyperlink(address, screenTip));
                }
            }
        }

        /// <summary>Shown as a picture of the image, placed at Location with Size in pixels.</summary>
        sealed class OleObject : IOleObject
        {
            readonly ClosedXML.Excel.Drawings.IXLPicture picture;
            Syncfusion.Drawing.Size size;
            IRange location;

            public OleObject(IXLWorksheet sheet, Syncfusion.Drawing.Image image)
            {
                picture = sheet.AddPicture(new MemoryStream(image.Data)).WithPlacement(ClosedXML.Excel.Drawings.XLPicturePlacement.Move);
            }

            public Syncfusion.Drawing.Size Size
            {
                get { return size; }
                set
                {
                    size = value;
                    picture.WithSize(value.Width, value.Height);
                }
            }

            /// <summary>
            /// DisplayAsIcon is only stored and has no effect on the picture, unlike XlsIO, where
            /// it shows the embedded object as an icon.
            /// </summary>
            public bool DisplayAsIcon { get; set; }

            public IRange Location
            {
                get { return location; }
                set
                {
                    location = value;
                    picture.MoveTo(((CellRange)value).Cells.FirstCell());
                }
            }
        }
    }
}
