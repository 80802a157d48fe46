// Stand-in for AutoCAD's managed API, written from the plug-in's callers: only the members the
// plug-in uses. Namespace Autodesk.AutoCAD.EditorInput: the Editor answers prompts from its
// Inputs queue, which the caller fills with prompt results:
//   GetPoint takes a PromptPointResult, GetDistance a PromptDoubleResult, GetSelection a
//   PromptSelectionResult; an empty queue answers Cancel.
//   Drag(jig) calls the jig's Sampler once per queued PromptPointResult/PromptDoubleResult (the
//   jig's AcquirePoint/AcquireAngle take them), and for a DrawJig calls WorldDraw after each
//   sample that returns OK. The drag ends
//     - at a queued plain PromptResult, which is taken and returned (e.g. OK for the final
//       click, None for Enter),
//     - after a sampled input whose status is not OK (its status and keyword are returned),
//     - when the Sampler returns Cancel (Cancel is returned),
//     - when the queue runs out: OK if anything was sampled, Cancel otherwise.
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus
    {
        None = 5000,
        OK = 5100,
        Error = -5001,
        Cancel = -5002,
        Keyword = -5005,
    }

    public enum SamplerStatus
    {
        OK = 0,
        NoChange = 1,
        Cancel = 2,
    }

    [Flags]
    public enum UserInputControls
    {
        GovernedByOrthoMode = 0x1,
        Accept3dCoordinates = 0x80,
        GovernedByUCSDetect = 0x1000,
        UseBasePointElevation = 0x8000,
    }

    public class PromptResult
    {
        public PromptResult(PromptStatus status) : this(status, null) { }

        public PromptResult(PromptStatus status, string stringResult)
        {
            Status = status;
            StringResult = stringResult;
        }

        public PromptStatus Status { get; private set; }
        public string StringResult { get; private set; }
    }

    public class PromptPointResult : PromptResult
    {
        public PromptPointResult(PromptStatus status, Point3d value) : base(status) { Value = value; }
        /// <summary>A keyword answer: status Keyword with the keyword as StringResult.</summary>
        public PromptPointResult(PromptStatus status, string stringResult) : base(status, stringResult) { }
        public Point3d Value { get; private set; }
    }

    public class PromptDoubleResult : PromptResult
    {
        public PromptDoubleResult(PromptStatus status, double value) : base(status) { Value = value; }
        /// <summary>A keyword answer: status Keyword with the keyword as StringResult.</summary>
        public PromptDoubleResult(PromptStatus status, string stringResult) : base(status, stringResult) { }
        public double Value { get; private set; }
    }

    public class PromptSelectionResult : PromptResult
    {
        public PromptSelectionResult(PromptStatus status, SelectionSet value) : base(status) { Value = value; }
        public SelectionSet Value { get; private set; }
    }

    public class SelectionSet : IEnumerable
    {
        private readonly SelectedObject[] objects;

        private SelectionSet(SelectedObject[] objects) { this.objects = objects; }

        public static SelectionSet FromObjectIds(ObjectId[] ids)
        {
            return new SelectionSet(Array.ConvertAll(ids ?? new ObjectId[0], id => new SelectedObject(id)));
        }

        public IEnumerator GetEnumerator() { return objects.GetEnumerator(); }
    }

    public class SelectedObject
    {
        internal SelectedObject(ObjectId id) { ObjectId = id; }
        public ObjectId ObjectId { get; private set; }
    }

    public delegate void PointMonitorEventHandler(object sender, PointMonitorEventArgs e);

    public class PointMonitorEventArgs : EventArgs
    {
        public InputPointContext Context { get; private set; }
    }

    public class InputPointContext
    {
        public Point3d RawPoint { get; private set; }
    }

    /// <summary>Keeps nothing: the queued inputs carry the keywords.</summary>
    public class KeywordCollection
    {
        internal KeywordCollection() { }

        /// <summary>
        /// Ignores its arguments, unlike AutoCAD, where each added keyword is kept in the
        /// collection and the prompt accepts it as an answer.
        /// </summary>
        public void Add(string globalName) { }

        public void Add(string globalName, string localName, string displayName, bool visible, bool enabled) { }
    }

    public abstract class PromptOptions
    {
        protected PromptOptions(string message)
        {
            Message = message;
            Keywords = new KeywordCollection();
        }

        public string Message { get; set; }
        public KeywordCollection Keywords { get; private set; }
    }

    public class PromptPointOptions : PromptOptions
    {
        public PromptPointOptions(string message) : base(message) { }
    }

    public class PromptDistanceOptions : PromptOptions
    {
        public PromptDistanceOptions(string message) : base(message) { }
        public Point3d BasePoint { get; set; }
        public bool UseBasePoint { get; set; }
    }

    public class PromptSelectionOptions
    {
        public PromptSelectionOptions() { }
        public bool SingleOnly { get; set; }
        public bool SinglePickInSpace { get; set; }
        public string MessageForAdding { get; set; }
    }

    public abstract class JigPromptOptions
    {
        protected JigPromptOptions(string message)
        {
            Message = message;
            Keywords = new KeywordCollection();
        }

        internal string Message { get; private set; }
        public KeywordCollection Keywords { get; private set; }
        public UserInputControls UserInputControls { get; set; }
    }

    public abstract class JigPromptGeometryOptions : JigPromptOptions
    {
        protected JigPromptGeometryOptions(string message) : base(message) { }
        public Point3d BasePoint { get; set; }
        public bool UseBasePoint { get; set; }
    }

    public class JigPromptPointOptions : JigPromptGeometryOptions
    {
        public JigPromptPointOptions(string message) : base(message) { }
    }

    public class JigPromptAngleOptions : JigPromptGeometryOptions
    {
        public JigPromptAngleOptions(string message) : base(message) { }
    }

    public abstract class JigPrompts
    {
        public abstract PromptPointResult AcquirePoint(JigPromptPointOptions options);
        public abstract PromptDoubleResult AcquireAngle(JigPromptAngleOptions options);
    }

    public abstract class Jig
    {
        protected Jig() { }

        // protected internal so that Editor.Drag can call it; an override in another assembly
        // is written "protected override".
        protected internal abstract SamplerStatus Sampler(JigPrompts prompts);
    }

    public abstract class DrawJig : Jig
    {
        protected DrawJig() { }

        protected internal abstract bool WorldDraw(Autodesk.AutoCAD.GraphicsInterface.WorldDraw draw);
    }

    public class Editor
    {
        private readonly Document document;
        private readonly Queue<PromptResult> inputs = new Queue<PromptResult>();
        private readonly Autodesk.AutoCAD.GraphicsInterface.RecordingWorldDraw dragDraw = new Autodesk.AutoCAD.GraphicsInterface.RecordingWorldDraw();

        internal Editor(Document document)
        {
            this.document = document;
            CurrentUserCoordinateSystem = Matrix3d.Identity;
        }

        /// <summary>The answers to the coming prompts, taken in order (see the file comment).</summary>
        public Queue<PromptResult> Inputs { get { return inputs; } }

        /// <summary>What the last DrawJig.WorldDraw call of Drag drew.</summary>
        public Autodesk.AutoCAD.GraphicsInterface.WorldDraw DragDraw { get { return dragDraw; } }

        public Matrix3d CurrentUserCoordinateSystem { get; set; }

#pragma warning disable CS0067 // nothing moves a cursor here, so the event is never raised
        public event PointMonitorEventHandler PointMonitor;
#pragma warning restore CS0067

        /// <summary>
        /// The options are ignored here, message and keywords included, and so is the same argument
        /// of GetDistance and GetSelection; AutoCAD shows the message to the user and takes the
        /// answer from their input.
        /// </summary>
        public PromptPointResult GetPoint(PromptPointOptions options)
        {
            return Next<PromptPointResult>() ?? new PromptPointResult(PromptStatus.Cancel, new Point3d());
        }

        public PromptDoubleResult GetDistance(PromptDistanceOptions options)
        {
            return Next<PromptDoubleResult>() ?? new PromptDoubleResult(PromptStatus.Cancel, 0.0);
        }

        public PromptSelectionResult GetSelection(PromptSelectionOptions options)
        {
            return Next<PromptSelectionResult>() ?? new PromptSelectionResult(PromptStatus.Cancel, null);
        }

        public PromptResult Drag(Jig jig)
        {
            var prompts = new QueuedJigPrompts(this);
            var drawJig = jig as DrawJig;
            int samples = 0;
            while (inputs.Count > 0)
            {
                PromptResult next = inputs.Peek();
                if (!(next is PromptPointResult) && !(next is PromptDoubleResult))
                {
                    if (next.GetType() == typeof(PromptResult))
                    {
                        inputs.Dequeue();
                        return next;
                    }
                    break;
                }
                SamplerStatus status = jig.Sampler(prompts);
                if (inputs.Count > 0 && ReferenceEquals(inputs.Peek(), next))
                    inputs.Dequeue(); // the jig did not ask for input
                samples++;
                if (status == SamplerStatus.Cancel)
                    return new PromptResult(PromptStatus.Cancel);
                if (status == SamplerStatus.OK && drawJig != null)
                {
                    dragDraw.Clear();
                    drawJig.WorldDraw(dragDraw);
                }
                if (next.Status != PromptStatus.OK)
                    return new PromptResult(next.Status, next.StringResult);
            }
            return new PromptResult(samples > 0 ? PromptStatus.OK : PromptStatus.Cancel);
        }

        /// <summary>
        /// Empty body in this stub; in AutoCAD this writes the editor's current viewport settings
        /// into the database's viewport records.
        /// </summary>
        public void UpdateTiledViewportsInDatabase() { }

        /// <summary>A view built from the database's "*Active" viewport.</summary>
        public ViewTableRecord GetCurrentView()
        {
            var db = document.Database;
            var table = (ViewportTable)db.ViewportTableId.Resolve(false);
            var active = (ViewportTableRecord)table["*Active"].Resolve(false);
            return new ViewTableRecord
            {
                Height = active.Height,
                Width = active.Width,
                Target = active.Target,
                ViewDirection = active.ViewDirection,
                ViewTwist = active.ViewTwist,
            };
        }

        internal T Next<T>() where T : PromptResult
        {
            if (inputs.Count == 0) return null;
            PromptResult next = inputs.Peek();
            var result = next as T;
            if (result == null)
                throw new InvalidOperationException("The prompt asks for a " + typeof(T).Name + " but the next queued input is a " + next.GetType().Name + ".");
            inputs.Dequeue();
            return result;
        }

        private sealed class QueuedJigPrompts : JigPrompts
        {
            private readonly Editor editor;

            public QueuedJigPrompts(Editor editor) { this.editor = editor; }

            /// <summary>
            /// Ignores the options, so base point, message and UserInputControls have no effect on
            /// the answer; in AutoCAD they shape the prompt the user sees during the drag.
            /// </summary>
            public override PromptPointResult AcquirePoint(JigPromptPointOptions options)
            {
                return editor.Next<PromptPointResult>() ?? new PromptPointResult(PromptStatus.Cancel, new Point3d());
            }

            public override PromptDoubleResult AcquireAngle(JigPromptAngleOptions options)
            {
                return editor.Next<PromptDoubleResult>() ?? new PromptDoubleResult(PromptStatus.Cancel, 0.0);
            }
        }
    }
}
