// Stand-in for AutoCAD's managed API, written from the plug-in's callers: only the members the
// plug-in uses. Namespaces Autodesk.AutoCAD.ApplicationServices and .Core: the document
// manager with its active document, document locks, queued command strings, system variables
// and partial menus. A test replaces the active document with
// Core.Application.DocumentManager.MdiActiveDocument = new Document().
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    /// <summary>The application object of acmgd: partial menus only.</summary>
    public static class Application
    {
        private static readonly List<string> partialMenus = new List<string>();

        /// <summary>Records the menu; loading a menu that is already loaded throws.</summary>
        public static void LoadPartialMenu(string cuixPath)
        {
            if (partialMenus.Exists(p => string.Equals(p, cuixPath, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("The menu " + cuixPath + " is already loaded.");
            partialMenus.Add(cuixPath);
        }

        public static void UnloadPartialMenu(string cuixPath)
        {
            partialMenus.RemoveAll(p => string.Equals(p, cuixPath, StringComparison.OrdinalIgnoreCase));
        }
    }

    public enum DocumentLockMode
    {
        ProtectedAutoWrite = 20,
    }

    public sealed class DocumentLock : IDisposable
    {
        internal DocumentLock() { }

        public void Dispose() { }
    }

    public class Document
    {
        private readonly List<string> sentStrings = new List<string>();

        /// <summary>A document with a new, empty database.</summary>
        public Document() : this(new Database(true, false)) { }

        public Document(Database database)
        {
            Database = database;
            Editor = new Editor(this);
            GraphicsManager = new Autodesk.AutoCAD.GraphicsSystem.Manager();
        }

        public Database Database { get; private set; }
        public Editor Editor { get; private set; }
        public Autodesk.AutoCAD.GraphicsSystem.Manager GraphicsManager { get; private set; }

        /// <summary>The database's transaction manager, so document and database share one transaction stack.</summary>
        public TransactionManager TransactionManager { get { return Database.TransactionManager; } }

        /// <summary>The strings given to SendStringToExecute, in order.</summary>
        public IList<string> SentStrings { get { return sentStrings.AsReadOnly(); } }

        public DocumentLock LockDocument() { return new DocumentLock(); }

        public DocumentLock LockDocument(DocumentLockMode mode, string globalCommandName, string localCommandName, bool promptIfFails)
        {
            return new DocumentLock();
        }

        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            sentStrings.Add(command);
        }
    }

    public sealed class DocumentCollection
    {
        internal DocumentCollection() { }

        /// <summary>The current document; set it to start from a fresh drawing.</summary>
        public Document MdiActiveDocument { get; set; }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    /// <summary>The application object of accoremgd.</summary>
    public static class Application
    {
        private static readonly DocumentCollection documentManager = new DocumentCollection { MdiActiveDocument = new Document() };
        private static readonly Dictionary<string, object> systemVariables =
            new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { { "ORTHOMODE", (short)0 } };
        private static readonly List<string> alerts = new List<string>();

        public static DocumentCollection DocumentManager { get { return documentManager; } }

        public static Version Version { get { return new Version(24, 0); } }

        /// <summary>The messages given to ShowAlertDialog, in order.</summary>
        public static IList<string> Alerts { get { return alerts.AsReadOnly(); } }

        public static object GetSystemVariable(string name)
        {
            object value;
            if (name == null || !systemVariables.TryGetValue(name, out value))
                throw new ArgumentException("Unknown system variable " + name + ".", "name");
            return value;
        }

        public static void ShowAlertDialog(string message)
        {
            alerts.Add(message);
        }
    }
}
