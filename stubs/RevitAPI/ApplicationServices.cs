// Stand-in for Revit's Autodesk.Revit.ApplicationServices: the application object and file opening.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        /// <summary>
        /// Both versions are fixed strings in this stub, while Revit reports the running
        /// installation's version and build.
        /// </summary>
        public string VersionNumber => "2025";
        public string VersionBuild => "stand-in";
        public Document OpenDocumentFile(string filePath) => ModelFile.Read(this, filePath);
    }

    public class ControlledApplication
    {
        private readonly Application _app;
        public ControlledApplication(Application app) { _app = app; }
        public string VersionNumber => _app.VersionNumber;
        public string VersionBuild => _app.VersionBuild;
    }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }
    public enum RegenerationOption { Manual }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class RegenerationAttribute : Attribute
    {
        public RegenerationAttribute(RegenerationOption option) { Option = option; }
        public RegenerationOption Option { get; }
    }
}
