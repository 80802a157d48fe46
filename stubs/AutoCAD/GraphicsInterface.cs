// Stand-in for AutoCAD's managed API, written from the plug-in's callers: only the members the
// plug-in uses. Namespace Autodesk.AutoCAD.GraphicsInterface: Drawable (the base of database
// objects), a WorldDraw whose geometry records what is drawn and under which model
// transform, and visual styles.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.GraphicsInterface
{
    public abstract class Drawable : IDisposable
    {
        /// <summary>Releases nothing: a disposed database object stays in its database.</summary>
        public void Dispose() { }
    }

    public enum VisualStyleType
    {
        Wireframe3D = 5,
    }

    public class VisualStyle : IDisposable
    {
        public VisualStyle(VisualStyleType type) { }
        public void Dispose() { }
    }

    public abstract class WorldDraw
    {
        public abstract WorldGeometry Geometry { get; }
    }

    internal sealed class RecordingWorldDraw : WorldDraw
    {
        private readonly WorldGeometry geometry = new WorldGeometry();
        public override WorldGeometry Geometry { get { return geometry; } }
        internal void Clear() { geometry.Clear(); }
    }

    /// <summary>Records each drawn object with the model transform in force when it was drawn.</summary>
    public class WorldGeometry
    {
        private readonly Stack<Matrix3d> transforms = new Stack<Matrix3d>();
        private readonly List<Tuple<Drawable, Matrix3d>> drawn = new List<Tuple<Drawable, Matrix3d>>();

        internal WorldGeometry() { }

        /// <summary>The drawn objects with their model transforms, in drawing order.</summary>
        public IList<Tuple<Drawable, Matrix3d>> Drawn { get { return drawn.AsReadOnly(); } }

        private Matrix3d Current { get { return transforms.Count == 0 ? Matrix3d.Identity : transforms.Peek(); } }

        /// <summary>The new transform is the current one times matrix.</summary>
        public bool PushModelTransform(Matrix3d matrix)
        {
            transforms.Push(Current * matrix);
            return true;
        }

        public bool PopModelTransform()
        {
            if (transforms.Count == 0) return false;
            transforms.Pop();
            return true;
        }

        public bool Draw(Drawable value)
        {
            drawn.Add(Tuple.Create(value, Current));
            return true;
        }

        internal void Clear()
        {
            transforms.Clear();
            drawn.Clear();
        }
    }
}
