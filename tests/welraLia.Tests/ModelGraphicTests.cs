/*
 * Renders small process models to PNG files in the temp folder and checks the image size, the box
 * colours, the HTML image map and the execution-point map. Helpers build figure and execution XML,
 * wrap it in a process element for clsUIModel.loadModelXML, and read each bitmap into memory
 * before deleting its file.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using welraLia.taldaRo;
using Xunit;

namespace welraLia.Tests
{
    public class ModelGraphicTests
    {
        private static string figureXml(string sID, string sName, int x, int y, params string[] sRuns)
        {
            string sExecs = "";
            // Each run becomes an execution child after the empty properties element.
            foreach (string sRun in sRuns) { sExecs += sRun; }
            return string.Format("<figure id=\"{0}\" type=\"task\" name=\"{1}\" x=\"{2}\" y=\"{3}\"><properties/>{4}</figure>", sID, sName, x, y, sExecs);
        }

        private static string runXml(int iIteration, int iExecID, string sStatus)
        {
            return string.Format("<execution iteration=\"{0}\" id=\"{1}\" stepExecStatus=\"{2}\" returnValue=\"ok\"><variables/><messages/></execution>", iIteration, iExecID, sStatus);
        }

        private static clsUIModel loadModel(string sBody)
        {
            clsUIModel oModel = new clsUIModel(new clsConfig(new XmlDocument(), ""));
            oModel.loadModelXML("<process status=\"sleeping\">" + sBody + "<masterVariables/></process>");
            return oModel;
        }

        private static Bitmap readAndDelete(string sPath)
        {
            Bitmap oBitmap;
            // Copying into a new Bitmap lets go of the file that the path-loaded Bitmap keeps
            // locked, so the File.Delete below can succeed.
            using (Bitmap oFile = new Bitmap(sPath)) { oBitmap = new Bitmap(oFile); }
            File.Delete(sPath);
            return oBitmap;
        }

        [Fact]
        public void ModelGraphic_SizeBoxColoursAndMapFollowTheModel()
        {
            // f1 ran twice (the latest complete), f2 waits, f3 failed; only f1 -> f2 was taken.
            clsUIModel oModel = loadModel(
                figureXml("f1", "Start", 20, 20, runXml(1, 0, "error"), runXml(2, 2, "complete"))
                + figureXml("f2", "Wait", 120, 20, runXml(1, 1, "wait"))
                + figureXml("f3", "Fail", 220, 100, runXml(1, 3, "error"))
                + "<connection srcParentID=\"f1\" trgParentID=\"f2\" label=\"ok\" router=\"ManhattanConnectionRouter\"><properties/>"
                + "<line><point x=\"60\" y=\"40\"/><point x=\"120\" y=\"40\"/></line><execution iteration=\"1\" processed=\"1\"/></connection>"
                + "<connection srcParentID=\"f2\" trgParentID=\"f3\" label=\"\" router=\"ManhattanConnectionRouter\"><properties/>"
                + "<line><point x=\"160\" y=\"40\"/><point x=\"240\" y=\"40\"/><point x=\"240\" y=\"100\"/></line></connection>");

            string sPath = Path.GetTempPath();
            string sMap = "";
            Dictionary<int, Point> oExecPoints = null;
            // sPath goes in as a folder and comes back as the written .png file. The colour for
            // each box is chosen by its latest run: complete is LimeGreen, wait is Aqua and error
            // is Red, as the pixel checks show.
            bool bOk = oModel.generateModelGraphic(true, ref sPath, "", ref sMap, new Font("Arial", 8), Color.Black, new Font("Arial", 8), Color.Blue,
                Color.LimeGreen, Color.LimeGreen, Color.Aqua, Color.Red, true, ref oExecPoints);

            Assert.True(bOk);
            Assert.EndsWith(".png", sPath);
            using (Bitmap oBitmap = readAndDelete(sPath))
            {
                // Figures span x 20..260 and y 20..140 (40x40 boxes), plus a 30 margin all round,
                // so the delta is (-10,-10) and the box centres land at f's x/y + 30.
                Assert.Equal(new Size(240 + 60, 120 + 60), oBitmap.Size);
                // f1's centre is (20+30, 20+30) = (50,50). It is green because its latest run is
                // complete, even though iteration 1 failed.
                Assert.Equal(Color.LimeGreen.ToArgb(), oBitmap.GetPixel(50, 50).ToArgb());
                Assert.Equal(Color.Aqua.ToArgb(), oBitmap.GetPixel(150, 50).ToArgb());
                // f3's centre is (220+30, 100+30) = (250,130).
                Assert.Equal(Color.Red.ToArgb(), oBitmap.GetPixel(250, 130).ToArgb());
            }
            // The map has one area per figure; the connections add none.
            Assert.Equal(3, Regex.Matches(sMap, "<area ").Count);
            // The area spans the 40x40 box around centre (50,50): 30,30 to 70,70, with the
            // figure's id as href and its name as title.
            Assert.Contains("coords=\"30,30,70,70\" href=\"#f1\" title=\"Start\"", sMap);
            // The map is keyed by execution id: id 0 is f1's first run and id 3 is f3's run, each
            // at its box centre.
            Assert.Equal(new Point(50, 50), oExecPoints[0]);
            Assert.Equal(new Point(250, 130), oExecPoints[3]);
        }

        [Fact]
        public void ModelExecutionViewGraphic_NoTurnsKeepsOneRow()
        {
            // Seven runs: more than the five a row holds when the chain may turn.
            string sRuns = "";
            for (int i = 0; i < 7; i++) { sRuns += runXml(i + 1, i, "complete"); }
            clsUIModel oModel = loadModel(figureXml("f1", "Loop", 20, 20, sRuns));

            // Here sPath is a full file name rather than a folder.
            string sPath = Path.Combine(Path.GetTempPath(), "execview_test.png");
            string sMap = "";
            Assert.True(oModel.generateModelExecutionViewGraphic(ref sPath, "", ref sMap, true));

            using (Bitmap oBitmap = readAndDelete(sPath))
            {
                // 120x40 boxes, 60 between them, 20 margin: one row of seven.
                Assert.Equal(new Size(2 * 20 + 7 * 120 + 6 * 60, 2 * 20 + 40), oBitmap.Size);
            }
            Assert.Equal(7, Regex.Matches(sMap, "<area ").Count);
            // Each area title gives the figure name with its iteration in brackets; [7] is the
            // last run.
            Assert.Contains("title=\"Loop [7]\"", sMap);
        }
    }
}
