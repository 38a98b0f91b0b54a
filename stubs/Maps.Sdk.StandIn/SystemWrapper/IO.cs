// Stand-in for the SystemWrapper library (file system wrappers): only the members the plug-in calls.
namespace SystemInterface.IO
{
    public interface IFile
    {
        bool Exists(string path);
    }

    public interface IPath
    {
        string GetExtension(string path);
    }
}

namespace SystemWrapper.IO
{
    public class FileWrap : SystemInterface.IO.IFile
    {
        public bool Exists(string path) => System.IO.File.Exists(path);
    }

    public class PathWrap : SystemInterface.IO.IPath
    {
        public string GetExtension(string path) => System.IO.Path.GetExtension(path);
    }
}
