using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

namespace welraLia.taldaRo
{
    /// <summary>
    /// Draws the model as a PNG with an HTML image map: the whole model as laid out in the
    /// designer, or the executed runs as a chain of boxes in the order they ran.
    /// </summary>
    public partial class clsUIModel
    {
        /// <summary>
        /// Every figure is drawn as a box of this size with its x/y as the top-left corner.
        /// </summary>
        private const int FIGURE_SIZE = 40;

        /// <summary>
        /// Space left around the extent of figures and line points; it also holds the names
        /// written under the figures of the bottom row.
        /// </summary>
        private const int PICTURE_MARGIN = 30;

        private const int EXEC_BOX_WIDTH = 120;
        private const int EXEC_BOX_HEIGHT = 40;
        private const int EXEC_GAP = 60;
        private const int EXEC_ROW_GAP = 40;
        private const int EXEC_MARGIN = 20;
        private const int EXEC_BOXES_PER_ROW = 5;

        /// <summary>
        /// The model without execution colours; the same as the long form with an Arial 8 font,
        /// black text and every path shown.
        /// </summary>
        public bool generateModelGraphic(bool showExecution, ref string imageFileOutputPath, string imageFilesPath)
        {
            string imageMap = "";
            using (Font oFont = new Font("Arial", 8))
            {
                return generateModelGraphic(showExecution, ref imageFileOutputPath, imageFilesPath, ref imageMap,
                    oFont, Color.Black, oFont, Color.Black, Color.LimeGreen, Color.LimeGreen, Color.Aqua, Color.Red, true);
            }
        }

        public bool generateModelGraphic(bool showExecution, ref string imageFileOutputPath, string imageFilesPath, ref string imageMap,
            Font oLabelFont, Color oLabelColor, Font oReturnFont, Color oReturnColor,
            Color oExecLineColor, Color oCompleteBoxColor, Color oWaitBoxColor, Color oErrorBoxColor, bool showNonExecutedPath)
        {
            Dictionary<int, Point> oExecPointList = null;
            return generateModelGraphic(showExecution, ref imageFileOutputPath, imageFilesPath, ref imageMap,
                oLabelFont, oLabelColor, oReturnFont, oReturnColor,
                oExecLineColor, oCompleteBoxColor, oWaitBoxColor, oErrorBoxColor, showNonExecutedPath, ref oExecPointList);
        }

        /// <summary>
        /// Draws every figure at its x/y (its type's icon from imageFilesPath\images\type.png when
        /// there is one, else a plain box, with its name under it) and every connection along its
        /// points with its arrowhead and label. With showExecution, connections that ran are drawn
        /// thick in oExecLineColor and figure boxes in the colour of their latest run's
        /// stepExecStatus; then showNonExecutedPath false leaves out what never ran. The picture
        /// spans the figures and line points plus PICTURE_MARGIN. oExecPointList gets the centre
        /// of the figure of each run, keyed by execution id.
        /// </summary>
        public bool generateModelGraphic(bool showExecution, ref string imageFileOutputPath, string imageFilesPath, ref string imageMap,
            Font oLabelFont, Color oLabelColor, Font oReturnFont, Color oReturnColor,
            Color oExecLineColor, Color oCompleteBoxColor, Color oWaitBoxColor, Color oErrorBoxColor, bool showNonExecutedPath,
            ref Dictionary<int, Point> oExecPointList)
        {
            try
            {
                bool bHideNotRun = showExecution && !showNonExecutedPath;
                XmlNodeList oFigureNodes = m_oModelDoc.SelectNodes("//figure");
                XmlNodeList oConnectionNodes = m_oModelDoc.SelectNodes("//connection");

                // The extent covers the whole model, so a picture keeps the same layout whichever
                // parts are left out.
                Rectangle? oSpan = null;
                foreach (XmlElement oFigureNode in oFigureNodes)
                {
                    Point oLocation = new clsFigure(oFigureNode).location;
                    oSpan = addToExtent(oSpan, new Rectangle(oLocation, new Size(FIGURE_SIZE, FIGURE_SIZE)));
                }
                foreach (XmlElement oPointNode in m_oModelDoc.SelectNodes("//connection/line/point"))
                {
                    Point oPoint = clsUtil.getPoint(oPointNode.GetAttribute("x"), oPointNode.GetAttribute("y"));
                    oSpan = addToExtent(oSpan, new Rectangle(oPoint, new Size(0, 0)));
                }
                Rectangle oExtent = oSpan ?? Rectangle.Empty;
                Point oDelta = new Point(oExtent.X - PICTURE_MARGIN, oExtent.Y - PICTURE_MARGIN);

                List<KeyValuePair<Rectangle, string[]>> oAreas = new List<KeyValuePair<Rectangle, string[]>>();
                if (oExecPointList == null) { oExecPointList = new Dictionary<int, Point>(); }

                using (Bitmap oBitmap = new Bitmap(oExtent.Width + 2 * PICTURE_MARGIN, oExtent.Height + 2 * PICTURE_MARGIN))
                using (Graphics oGraphics = Graphics.FromImage(oBitmap))
                using (StringFormat oCentred = new StringFormat())
                using (Brush oLabelBrush = new SolidBrush(oLabelColor))
                using (Brush oReturnBrush = new SolidBrush(oReturnColor))
                {
                    oGraphics.Clear(Color.White);
                    oCentred.Alignment = StringAlignment.Center;

                    foreach (XmlElement oConnectionNode in oConnectionNodes)
                    {
                        bool bRan = oConnectionNode.SelectSingleNode("./execution[@processed='1']") != null;
                        if (bHideNotRun && !bRan) { continue; }

                        XmlElement oLine = oConnectionNode.SelectSingleNode("./line") as XmlElement;
                        if (oLine == null || oLine.ChildNodes.Count < 2) { continue; }
                        List<Point> oPoints = new List<Point>();
                        foreach (XmlElement oPointNode in oLine.ChildNodes)
                        {
                            oPoints.Add(clsUtil.getPoint(oPointNode.GetAttribute("x"), oPointNode.GetAttribute("y"), oDelta));
                        }

                        Color oLineColor = (showExecution && bRan) ? oExecLineColor : Color.Black;
                        using (Pen oPen = new Pen(oLineColor, (showExecution && bRan) ? 3 : 1))
                        using (Brush oArrowBrush = new SolidBrush(oLineColor))
                        {
                            oGraphics.DrawLines(oPen, oPoints.ToArray());
                            oGraphics.FillPolygon(oArrowBrush, new clsArrowHead(oLine, oDelta).getCoordinates());
                        }

                        // The label sits just above the middle of the middle segment.
                        Point oFrom = oPoints[(oPoints.Count - 1) / 2];
                        Point oTo = oPoints[oPoints.Count / 2];
                        PointF oMiddle = new PointF((oFrom.X + oTo.X) / 2f, (oFrom.Y + oTo.Y) / 2f - oReturnFont.GetHeight(oGraphics) - 2);
                        oGraphics.DrawString(oConnectionNode.GetAttribute("label"), oReturnFont, oReturnBrush, oMiddle, oCentred);
                    }

                    foreach (XmlElement oFigureNode in oFigureNodes)
                    {
                        clsFigure oFigure = new clsFigure(oFigureNode);
                        XmlElement oLastRun = getLatestExecution(oFigureNode);
                        if (bHideNotRun && oLastRun == null) { continue; }

                        Point oLocation = oFigure.location;
                        Rectangle oBox = new Rectangle(oLocation.X - oDelta.X, oLocation.Y - oDelta.Y, FIGURE_SIZE, FIGURE_SIZE);
                        Point oCentre = new Point(oBox.X + FIGURE_SIZE / 2, oBox.Y + FIGURE_SIZE / 2);
                        foreach (XmlElement oExecNode in oFigureNode.SelectNodes("./execution[@id]"))
                        {
                            oExecPointList[int.Parse(oExecNode.GetAttribute("id"))] = oCentre;
                        }

                        // A run with another status, or none, leaves the box white with a thin
                        // black border.
                        Color? oStatusColor = null;
                        if (showExecution && oLastRun != null)
                        {
                            switch (oLastRun.GetAttribute("stepExecStatus"))
                            {
                                case "complete": oStatusColor = oCompleteBoxColor; break;
                                case "wait": oStatusColor = oWaitBoxColor; break;
                                case "error": oStatusColor = oErrorBoxColor; break;
                            }
                        }

                        using (Brush oBoxBrush = new SolidBrush(oStatusColor ?? Color.White))
                        using (Pen oBorderPen = new Pen(oStatusColor ?? Color.Black, oStatusColor.HasValue ? 3 : 1))
                        {
                            oGraphics.FillRectangle(oBoxBrush, oBox);
                            string sIconPath = string.IsNullOrEmpty(imageFilesPath) ? "" : Path.Combine(imageFilesPath, "images", oFigure.type + ".png");
                            if (sIconPath.Length > 0 && File.Exists(sIconPath))
                            {
                                using (Image oIcon = Image.FromFile(sIconPath))
                                {
                                    oGraphics.DrawImage(oIcon, oBox);
                                }
                            }
                            oGraphics.DrawRectangle(oBorderPen, oBox);
                        }
                        oGraphics.DrawString(oFigure.name, oLabelFont, oLabelBrush, new PointF(oCentre.X, oBox.Bottom + 2), oCentred);
                        oAreas.Add(new KeyValuePair<Rectangle, string[]>(oBox, new string[] { oFigure.id, oFigure.name }));
                    }

                    imageFileOutputPath = saveGraphic(oBitmap, imageFileOutputPath, "model");
                }
                imageMap = buildImageMap("modelMap", oAreas);
                return true;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("generateModelGraphic failed: " + ex);
                return false;
            }
        }

        /// <summary>
        /// The execution view with an Arial 8 font and black text.
        /// </summary>
        public bool generateModelExecutionViewGraphic(ref string imageFileOutputPath, string imageFilesPath, ref string imageMap, bool noTurns)
        {
            using (Font oFont = new Font("Arial", 8))
            {
                return generateModelExecutionViewGraphic(ref imageFileOutputPath, imageFilesPath, ref imageMap, noTurns,
                    oFont, Color.Black, oFont, Color.Black);
            }
        }

        /// <summary>
        /// Draws each run from getExecutionIterations, in execution id order, as a box labelled
        /// "name [iteration]", joined to the next run by a line carrying the return value. Boxes
        /// go EXEC_BOXES_PER_ROW to a row, or all on one row with noTurns. imageFilesPath is not
        /// used; it is kept for the callers.
        /// </summary>
        public bool generateModelExecutionViewGraphic(ref string imageFileOutputPath, string imageFilesPath, ref string imageMap, bool noTurns,
            Font oLabelFont, Color oLabelColor, Font oReturnFont, Color oReturnColor)
        {
            try
            {
                List<clsExecutionIteration> oRuns = new List<clsExecutionIteration>(getExecutionIterations().Values);
                int iPerRow = noTurns ? Math.Max(oRuns.Count, 1) : EXEC_BOXES_PER_ROW;
                int iColumns = Math.Max(Math.Min(oRuns.Count, iPerRow), 1);
                int iRows = Math.Max((oRuns.Count + iPerRow - 1) / iPerRow, 1);

                List<Rectangle> oBoxes = new List<Rectangle>();
                for (int i = 0; i < oRuns.Count; i++)
                {
                    oBoxes.Add(new Rectangle(EXEC_MARGIN + (i % iPerRow) * (EXEC_BOX_WIDTH + EXEC_GAP),
                        EXEC_MARGIN + (i / iPerRow) * (EXEC_BOX_HEIGHT + EXEC_ROW_GAP), EXEC_BOX_WIDTH, EXEC_BOX_HEIGHT));
                }

                List<KeyValuePair<Rectangle, string[]>> oAreas = new List<KeyValuePair<Rectangle, string[]>>();
                int iWidth = 2 * EXEC_MARGIN + iColumns * EXEC_BOX_WIDTH + (iColumns - 1) * EXEC_GAP;
                int iHeight = 2 * EXEC_MARGIN + iRows * EXEC_BOX_HEIGHT + (iRows - 1) * EXEC_ROW_GAP;
                using (Bitmap oBitmap = new Bitmap(iWidth, iHeight))
                using (Graphics oGraphics = Graphics.FromImage(oBitmap))
                using (StringFormat oCentred = new StringFormat())
                using (Brush oLabelBrush = new SolidBrush(oLabelColor))
                using (Brush oReturnBrush = new SolidBrush(oReturnColor))
                {
                    oGraphics.Clear(Color.White);
                    oCentred.Alignment = StringAlignment.Center;
                    oCentred.LineAlignment = StringAlignment.Center;

                    for (int i = 0; i < oRuns.Count; i++)
                    {
                        Rectangle oBox = oBoxes[i];
                        clsFigure oFigure = oRuns[i].getFigure();
                        string sTitle = string.Format("{0} [{1}]", oFigure.name, oRuns[i].iterationNumber());
                        oGraphics.DrawRectangle(Pens.Black, oBox);
                        oGraphics.DrawString(sTitle, oLabelFont, oLabelBrush, oBox, oCentred);
                        oAreas.Add(new KeyValuePair<Rectangle, string[]>(oBox, new string[] { oFigure.id, sTitle }));
                        if (i == 0) { continue; }

                        // The line from the previous run: straight along a row, or down, back
                        // and down again where the chain turns to a new row.
                        Rectangle oPrev = oBoxes[i - 1];
                        Point[] oLine;
                        if (oPrev.Y == oBox.Y)
                        {
                            oLine = new Point[] { new Point(oPrev.Right, oPrev.Y + EXEC_BOX_HEIGHT / 2), new Point(oBox.X, oBox.Y + EXEC_BOX_HEIGHT / 2) };
                        }
                        else
                        {
                            int iTurnY = oPrev.Bottom + EXEC_ROW_GAP / 2;
                            int iPrevX = oPrev.X + EXEC_BOX_WIDTH / 2;
                            int iBoxX = oBox.X + EXEC_BOX_WIDTH / 2;
                            oLine = new Point[] { new Point(iPrevX, oPrev.Bottom), new Point(iPrevX, iTurnY), new Point(iBoxX, iTurnY), new Point(iBoxX, oBox.Y) };
                        }
                        oGraphics.DrawLines(Pens.Black, oLine);
                        Point oEnd = oLine[oLine.Length - 1];
                        bool bDown = oLine.Length > 2;
                        oGraphics.FillPolygon(Brushes.Black, bDown
                            ? new Point[] { new Point(oEnd.X - 4, oEnd.Y - 8), new Point(oEnd.X + 4, oEnd.Y - 8), oEnd }
                            : new Point[] { new Point(oEnd.X - 8, oEnd.Y - 4), new Point(oEnd.X - 8, oEnd.Y + 4), oEnd });

                        PointF oLabelAt = new PointF((oLine[oLine.Length / 2 - 1].X + oLine[oLine.Length / 2].X) / 2f,
                            oLine[oLine.Length / 2].Y - oReturnFont.GetHeight(oGraphics) / 2 - 2);
                        oGraphics.DrawString(oRuns[i - 1].returnValue, oReturnFont, oReturnBrush, oLabelAt, oCentred);
                    }

                    imageFileOutputPath = saveGraphic(oBitmap, imageFileOutputPath, "execution");
                }
                imageMap = buildImageMap("executionMap", oAreas);
                return true;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("generateModelExecutionViewGraphic failed: " + ex);
                return false;
            }
        }

        /// <summary>
        /// The figure's execution child with the highest iteration, or null if it never ran.
        /// </summary>
        private static XmlElement getLatestExecution(XmlElement oFigureNode)
        {
            XmlElement oLatest = null;
            int iLatest = int.MinValue;
            foreach (XmlElement oExecNode in oFigureNode.SelectNodes("./execution"))
            {
                int iIteration;
                int.TryParse(oExecNode.GetAttribute("iteration"), out iIteration);
                if (iIteration >= iLatest) { iLatest = iIteration; oLatest = oExecNode; }
            }
            return oLatest;
        }

        private static Rectangle addToExtent(Rectangle? oExtent, Rectangle oItem)
        {
            return oExtent.HasValue ? Rectangle.Union(oExtent.Value, oItem) : oItem;
        }

        /// <summary>
        /// Writes the picture as PNG and returns the path written. An empty path means the temp
        /// folder; a path that is a folder (existing, or ending in a separator) gets a new file
        /// named sPrefix_guid.png in it; anything else is the file name itself.
        /// </summary>
        private static string saveGraphic(Bitmap oBitmap, string sOutputPath, string sPrefix)
        {
            if (string.IsNullOrEmpty(sOutputPath)) { sOutputPath = Path.GetTempPath(); }
            bool bFolder = Directory.Exists(sOutputPath)
                || sOutputPath.EndsWith(Path.DirectorySeparatorChar.ToString())
                || sOutputPath.EndsWith(Path.AltDirectorySeparatorChar.ToString());
            if (bFolder)
            {
                Directory.CreateDirectory(sOutputPath);
                sOutputPath = Path.Combine(sOutputPath, string.Format("{0}_{1}.png", sPrefix, Guid.NewGuid().ToString("N")));
            }
            oBitmap.Save(sOutputPath, ImageFormat.Png);
            return sOutputPath;
        }

        /// <summary>
        /// An HTML map named sMapName with one rect area per entry: the key is the area's
        /// rectangle in picture pixels, the value the figure id (the href anchor) and the title.
        /// </summary>
        private static string buildImageMap(string sMapName, List<KeyValuePair<Rectangle, string[]>> oAreas)
        {
            StringBuilder oMap = new StringBuilder();
            oMap.AppendFormat("<map name=\"{0}\">", sMapName).AppendLine();
            foreach (KeyValuePair<Rectangle, string[]> oArea in oAreas)
            {
                string sTitle = WebUtility.HtmlEncode(oArea.Value[1]);
                oMap.AppendFormat("<area shape=\"rect\" coords=\"{0},{1},{2},{3}\" href=\"#{4}\" title=\"{5}\" alt=\"{5}\">",
                    oArea.Key.Left, oArea.Key.Top, oArea.Key.Right, oArea.Key.Bottom, WebUtility.HtmlEncode(oArea.Value[0]), sTitle).AppendLine();
            }
            oMap.Append("</map>");
            return oMap.ToString();
        }
    }
}
