/*
 * Checks the block and selection helpers of ACADUtils against a fresh active drawing. A DXF file
 * becomes a block under a cleaned-up name, is found again by that name and is inserted at a point.
 * Missing files, names and handles give empty results rather than errors, and a queued selection
 * result is turned into handles and a status.
 */
using System;
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using BelviLix.Plugins.AutoCAD.BL.Utils;
using Xunit;

namespace BelviLix.Plugins.Tests
{
    [Collection(ActiveDocumentCollection.Name)]
    public class ACADUtilsTests
    {
        /// <summary>
        /// One LINE on layer 0 from (1,0,0) to (2,0.5,0), so the block's geometry spans exactly
        /// those two points.
        /// </summary>
        const string LineDxf = "0\nSECTION\n2\nENTITIES\n0\nLINE\n8\n0\n10\n1.0\n20\n0.0\n30\n0.0\n11\n2.0\n21\n0.5\n31\n0.0\n0\nENDSEC\n0\nEOF\n";

        [Fact]
        public void UnitDxfBecomesABlockUnderItsSafeNameAndIsInsertedIntoTheDrawing()
        {
            var doc = Drawing.New();
            // A new directory per run keeps runs apart, and the finally block deletes it with its
            // contents even when an assertion fails.
            string dir = Path.Combine(Path.GetTempPath(), "ACADUtilsTests-" + Guid.NewGuid());
            Directory.CreateDirectory(dir);
            try
            {
                // The semicolon and equals sign in the file name are what the safe-name step must
                // remove.
                string dxf = Path.Combine(dir, "OBR;Nova=10.dxf");
                File.WriteAllText(dxf, LineDxf);

                string blockName = ACADUtils.GetSafeBlockNameFromDxfFileName(dxf);
                // The extension is dropped and each of ';' and '=' becomes an underscore.
                Assert.Equal("OBR_Nova_10", blockName);
                string blockHandle = ACADUtils.InsertDxfBlock(dxf, blockName);
                Assert.True(AcadHandlesList.IsRealAcadHandle(blockHandle));
                Assert.Equal(blockHandle, ACADUtils.FindBlockByName(blockName));

                // The reference goes into the drawing at (10,20,0), so the block's line is shifted
                // by that much.
                string refHandle = ACADUtils.InsertBlockToDrawing(new Point3d(10, 20, 0), blockHandle);

                Assert.Equal(blockName, ACADUtils.GetBlockNameByBlockReferenceHandle(refHandle));
                Extents3d ext = Drawing.Extents(doc, refHandle);
                // The line (1,0)-(2,0.5) shifted by (10,20) runs from (11,20) to (12,20.5), and
                // those corners bound the reference.
                Assert.Equal(new Point3d(11, 20, 0), ext.MinPoint);
                Assert.Equal(new Point3d(12, 20.5, 0), ext.MaxPoint);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void MissingDxfBlockOrHandleGivesNoHandleRatherThanAnError()
        {
            Drawing.New();

            // A DXF path that does not exist returns an empty handle instead of throwing.
            Assert.Equal(string.Empty, ACADUtils.InsertDxfBlock(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dxf"), "OBR_Nova_10"));
            // Because that insert failed, no block of that name exists, so the lookup is empty as
            // well.
            Assert.Equal(string.Empty, ACADUtils.FindBlockByName("OBR_Nova_10"));
            // No object in a fresh drawing has this handle, so the id comes back null.
            Assert.True(ACADUtils.GetObjectId("FFFF").IsNull);
        }

        // The block table is selected too: it is no entity, so only the unit counts.
        [Fact]
        public void SelectingADrawnUnitGivesItsHandleToReadItsData()
        {
            var doc = Drawing.New();
            string handle = Drawing.AddLine(doc, new Point3d(0, 0, 0), new Point3d(1, 0, 0));
            string json = XDataUtilsTests.UnitJson(500);
            XDataUtils.SetXrecord(handle, "OBREVEL_AHU", "AhuData", json);
            doc.Editor.Inputs.Enqueue(new PromptSelectionResult(PromptStatus.OK, SelectionSet.FromObjectIds(new[] { doc.Database.BlockTableId, Drawing.Id(doc, handle) })));

            // Starting at Error means reading OK afterwards proves SelectObjects wrote the status.
            var retVal = SelectObjectsRetVal.Error;
            AcadHandlesList selected = ACADUtils.SelectObjects("Obrevel: Select air handling unit", ref retVal, true);

            Assert.Equal(SelectObjectsRetVal.OK, retVal);
            Assert.Equal(json, XDataUtils.GetXrecord(Assert.Single(selected), "OBREVEL_AHU", "AhuData"));
        }

        [Theory]
        [InlineData(PromptStatus.Cancel, SelectObjectsRetVal.Cancelled)]
        [InlineData(PromptStatus.Error, SelectObjectsRetVal.Error)]
        [InlineData(PromptStatus.None, SelectObjectsRetVal.OK)]
        public void UnfinishedSelectionReportsItsStatusAndNoHandles(PromptStatus status, SelectObjectsRetVal expected)
        {
            var doc = Drawing.New();
            doc.Editor.Inputs.Enqueue(new PromptSelectionResult(status, SelectionSet.FromObjectIds(new ObjectId[0])));

            // The starting value always differs from the expected one, so each case shows that the
            // status was written.
            var retVal = expected == SelectObjectsRetVal.Error ? SelectObjectsRetVal.OK : SelectObjectsRetVal.Error;
            Assert.Empty(ACADUtils.SelectObjects("Select", ref retVal, true));
            Assert.Equal(expected, retVal);
        }
    }
}
