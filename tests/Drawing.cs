using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;

namespace BelviLix.Plugins.Tests
{
    /// <summary>The tests that use the one active AutoCAD document run one at a time.</summary>
    [CollectionDefinition(Name, DisableParallelization = true)]
    public class ActiveDocumentCollection
    {
        public const string Name = "Active AutoCAD document";
    }

    internal static class Drawing
    {
        /// <summary>Makes a fresh empty drawing the active document.</summary>
        public static Document New()
        {
            var doc = new Document();
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument = doc;
            return doc;
        }

        /// <summary>Adds a line to model space and returns its handle.</summary>
        public static string AddLine(Document doc, Point3d start, Point3d end)
        {
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                var space = (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForWrite);
                var line = new Line(start, end);
                space.AppendEntity(line);
                tr.AddNewlyCreatedDBObject(line, true);
                tr.Commit();
                return line.Handle.ToString();
            }
        }

        /// <summary>The id of the object with this hex handle.</summary>
        public static ObjectId Id(Document doc, string handle)
        {
            return doc.Database.GetObjectId(false, new Handle(System.Convert.ToInt64(handle, 16)), 0);
        }

        public static Extents3d Extents(Document doc, string handle)
        {
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                return ((Entity)tr.GetObject(Id(doc, handle), OpenMode.ForRead)).GeometricExtents;
            }
        }
    }
}
