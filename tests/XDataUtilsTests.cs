/*
 * Checks that XDataUtils stores a unit's JSON in an Xrecord under the drawing object's extension
 * dictionary and reads it back whole, even when the text is split across several strings. It also
 * checks that another key reads as null and that saving again replaces the record. UnitJson builds
 * unit text of an exact length for these tests and for ACADUtilsTests.
 */
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using BelviLix.Plugins.AutoCAD.BL.Utils;
using Xunit;

namespace BelviLix.Plugins.Tests
{
    [Collection(ActiveDocumentCollection.Name)]
    public class XDataUtilsTests
    {
        const string App = "OBREVEL_AHU";
        const string Key = "AhuData";

        /// <summary>The JSON text of a unit with properties, exactly length characters long.</summary>
        internal static string UnitJson(int length)
        {
            // The escaped quotes in the descriptions and the non-ASCII degree sign make the stored
            // text more than plain ASCII.
            var sb = new StringBuilder("{\"Handle\":\"2A0\",\"Name\":\"Obrevel Nova 10\",\"ProductCode\":\"OBR-10\",\"SystemTypeID\":1,\"IsComponent\":false,\"Properties\":[");
            const string end = "\"}]}";
            // Properties are added until no more than 160 characters remain, so the closing Note
            // property always fits.
            for (int i = 0; sb.Length + 160 < length; i++)
                sb.AppendFormat("{{\"Key\":\"T{0}\",\"Value\":\"{1}.5\",\"Unit\":\"°C\",\"Description\":\"Temperature \\\"supply\\\" after section {0}\"}},", i, 10 + i % 20);
            sb.Append("{\"Key\":\"Note\",\"Value\":\"");
            // The x padding fills exactly the gap left before the closing characters, which gives
            // the requested length.
            sb.Append('x', length - sb.Length - end.Length);
            return sb.Append(end).ToString();
        }

        // With the 7-character key a string holds 32768 - 7 - 6 = 32755 characters of the value,
        // so this unit is stored in two strings.
        [Fact]
        public void UnitJsonStoredOnADrawingObjectReadsBackWhole()
        {
            var doc = Drawing.New();
            string handle = Drawing.AddLine(doc, new Point3d(0, 0, 0), new Point3d(1, 0, 0));
            // One character more than a single string holds.
            string json = UnitJson(32756);

            XDataUtils.SetXrecord(handle, App, Key, json);

            Assert.Equal(json, XDataUtils.GetXrecord(handle, App, Key));
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                var ent = (Entity)tr.GetObject(Drawing.Id(doc, handle), OpenMode.ForRead);
                var dict = (DBDictionary)tr.GetObject(ent.ExtensionDictionary, OpenMode.ForRead);
                // The stored strings are read straight from the Xrecord to check how the text was
                // split.
                var strings = ((Xrecord)tr.GetObject(dict.GetAt(Key), OpenMode.ForRead)).Data.AsArray().Select(v => (string)v.Value).ToList();
                Assert.All(strings, s => Assert.True(s.Length < 32768, "a stored string holds " + s.Length + " characters"));
            }
        }

        [Fact]
        public void ObjectWithoutTheUnitRecordReadsNull()
        {
            var doc = Drawing.New();
            string other = Drawing.AddLine(doc, new Point3d(0, 1, 0), new Point3d(1, 1, 0));
            // A record under another key of the same application must not be read as the unit.
            XDataUtils.SetXrecord(other, App, "OtherData", "{}");

            Assert.Null(XDataUtils.GetXrecord(other, App, Key));
        }

        [Fact]
        public void SavingTheUnitAgainReplacesTheRecord()
        {
            var doc = Drawing.New();
            string handle = Drawing.AddLine(doc, new Point3d(0, 0, 0), new Point3d(1, 0, 0));
            // This text spans several strings, so the shorter save must leave none of the old
            // strings behind.
            XDataUtils.SetXrecord(handle, App, Key, UnitJson(70003));

            string updated = UnitJson(500);
            XDataUtils.SetXrecord(handle, App, Key, updated);

            Assert.Equal(updated, XDataUtils.GetXrecord(handle, App, Key));
        }
    }
}
