/*
 * Drives the Jiggler through Editor.Drag with queued prompt results and checks its move, rotate
 * and base-point steps. The tests check where the preview puts a point of the dragged line, how
 * keywords switch the step and end the drag, how a picked base point shifts the placement, and
 * that a cancelled or failed prompt leaves the jig untouched. The jig keeps its state from one
 * drag to the next, so multi-step tests call Drag again on the same jig.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using BelviLix.Plugins.AutoCAD.BL.Utils;
using Xunit;
using Action = BelviLix.Plugins.AutoCAD.BL.Utils.Jiggler.JigglerAction;

namespace BelviLix.Plugins.Tests
{
    // JigglerUtils.Jigg takes a WPF Point3D, so these drive the Jiggler through Editor.Drag the
    // way Jigg does.
    [Collection(ActiveDocumentCollection.Name)]
    public class JigglerTests
    {
        /// <summary>
        /// A point sample accepted with OK, and a point prompt answered with a keyword.
        /// </summary>
        static PromptPointResult Point(double x, double y) { return new PromptPointResult(PromptStatus.OK, new Point3d(x, y, 0)); }
        static PromptPointResult PointKeyword(string keyword) { return new PromptPointResult(PromptStatus.Keyword, keyword); }

        /// <summary>Where the last preview puts (1,0,0).</summary>
        static Point3d Preview(Document doc)
        {
            // Only the one added entity is drawn; the second item of its entry is the preview
            // transform.
            var drawn = doc.Editor.DragDraw.Geometry.Drawn;
            Assert.Single(drawn);
            return new Point3d(1, 0, 0).TransformBy(drawn[0].Item2);
        }

        static void AssertAt(double x, double y, Point3d p)
        {
            // Nine decimals absorb the rounding left by rotating through pi/2.
            Assert.Equal(x, p.X, 9);
            Assert.Equal(y, p.Y, 9);
        }

        [Fact]
        public void PlacingAUnitMovesItThenRotatesItAboutThePlacedPoint()
        {
            var doc = Drawing.New();
            string handle = Drawing.AddLine(doc, new Point3d(1, 0, 0), new Point3d(2, 0, 0));
            // The base point is the origin, so a displacement point is also the translation.
            var jig = new Jiggler(Point3d.Origin);
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                // Opened for write because TransformEntities changes the line inside this
                // transaction before it commits.
                jig.AddEntity((Entity)tr.GetObject(Drawing.Id(doc, handle), OpenMode.ForWrite));
                doc.Editor.Inputs.Enqueue(Point(10, 0));
                doc.Editor.Inputs.Enqueue(new PromptResult(PromptStatus.OK));
                Assert.Equal(PromptStatus.OK, doc.Editor.Drag(jig).Status);
                // Displacement (10,0) from the origin moves (1,0,0) to (11,0).
                AssertAt(11, 0, Preview(doc));
                Assert.True(jig.IsPositionSelected && !jig.IsRotationSelected);

                // Jigg asks for the rotation next.
                jig.JigAction = Action.JigglerActionRotate;
                doc.Editor.Inputs.Enqueue(new PromptDoubleResult(PromptStatus.OK, Math.PI / 2));
                doc.Editor.Inputs.Enqueue(new PromptResult(PromptStatus.OK));
                Assert.Equal(PromptStatus.OK, doc.Editor.Drag(jig).Status);
                // Rotating by pi/2 about the placed point (10,0) turns the offset (1,0) into
                // (0,1), giving (10,1).
                AssertAt(10, 1, Preview(doc));
                Assert.True(jig.IsPositionSelected && jig.IsRotationSelected);

                jig.TransformEntities();
                tr.Commit();
            }
            Extents3d ext = Drawing.Extents(doc, handle);
            // TransformEntities applies both the move and the rotation, so the line (1,0)-(2,0)
            // ends at (10,1)-(10,2).
            AssertAt(10, 1, ext.MinPoint);
            AssertAt(10, 2, ext.MaxPoint);
        }

        [Theory]
        [InlineData(Action.JigglerActionMove, "Rotation", Action.JigglerActionRotate)]
        [InlineData(Action.JigglerActionMove, "BasePoint", Action.JigglerActionBasePoint)]
        [InlineData(Action.JigglerActionRotate, "Displacement", Action.JigglerActionMove)]
        [InlineData(Action.JigglerActionRotate, "BasePoint", Action.JigglerActionBasePoint)]
        [InlineData(Action.JigglerActionBasePoint, "Displacement", Action.JigglerActionMove)]
        [InlineData(Action.JigglerActionBasePoint, "Rotation", Action.JigglerActionRotate)]
        public void KeywordSwitchesThePromptAndEndsTheDragWithIt(Action from, string keyword, Action to)
        {
            var doc = Drawing.New();
            var jig = new Jiggler(Point3d.Origin) { JigAction = from };
            // The rotate step asks for an angle, so its keyword arrives as a double result; the
            // other steps are point prompts.
            doc.Editor.Inputs.Enqueue(from == Action.JigglerActionRotate ? new PromptDoubleResult(PromptStatus.Keyword, keyword) : (PromptResult)PointKeyword(keyword));

            PromptResult result = doc.Editor.Drag(jig);

            Assert.Equal(PromptStatus.Keyword, result.Status);
            Assert.Equal(keyword, result.StringResult);
            // The keyword also switches the jig to the matching step.
            Assert.Equal(to, jig.JigAction);
        }

        [Fact]
        public void PickedBasePointLandsOnTheDisplacementPointAndIsNotPreviewedWhilePicked()
        {
            var doc = Drawing.New();
            string handle = Drawing.AddLine(doc, new Point3d(1, 0, 0), new Point3d(2, 0, 0));
            var jig = new Jiggler(Point3d.Origin);
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                // Read access is enough here because the line is only previewed, never
                // transformed.
                jig.AddEntity((Entity)tr.GetObject(Drawing.Id(doc, handle), OpenMode.ForRead));
                doc.Editor.Inputs.Enqueue(Point(10, 0));
                doc.Editor.Inputs.Enqueue(PointKeyword("BasePoint"));
                Assert.Equal(PromptStatus.Keyword, doc.Editor.Drag(jig).Status);
                // While the base point is being picked, nothing is previewed.
                Assert.Empty(doc.Editor.DragDraw.Geometry.Drawn);

                // (1,0) is picked as the base point, on the line's start.
                doc.Editor.Inputs.Enqueue(Point(1, 0));
                doc.Editor.Inputs.Enqueue(PointKeyword("Displacement"));
                Assert.Equal(PromptStatus.Keyword, doc.Editor.Drag(jig).Status);
                // The displacement (10,0) from the first drag is kept, so the translation is (9,0)
                // and the base point (1,0,0) lands on (10,0).
                AssertAt(10, 0, Preview(doc));
            }
        }

        // A cancelled prompt that still carries a value, and a failed one: the jig takes nothing
        // and ends the drag as cancelled. Only a failed prompt shows that each prompt's own
        // answer is Cancel, since a cancelled one ends the drag as cancelled anyway.
        [Theory]
        [InlineData(Action.JigglerActionMove, PromptStatus.Cancel)]
        [InlineData(Action.JigglerActionMove, PromptStatus.Error)]
        [InlineData(Action.JigglerActionRotate, PromptStatus.Error)]
        [InlineData(Action.JigglerActionBasePoint, PromptStatus.Error)]
        public void CancelledPromptCancelsTheDrag(Action action, PromptStatus status)
        {
            var doc = Drawing.New();
            var jig = new Jiggler(Point3d.Origin) { JigAction = action };
            // A value comes with the failing status, so taking it would show in the flags or the
            // preview.
            doc.Editor.Inputs.Enqueue(action == Action.JigglerActionRotate
                ? new PromptDoubleResult(status, 1.0)
                : (PromptResult)new PromptPointResult(status, new Point3d(5, 0, 0)));

            Assert.Equal(PromptStatus.Cancel, doc.Editor.Drag(jig).Status);
            // No step counts as done, and the jig stays on the step it was in.
            Assert.False(jig.IsPositionSelected || jig.IsRotationSelected || jig.IsBasePointSelected);
            Assert.Equal(action, jig.JigAction);
        }
    }
}
