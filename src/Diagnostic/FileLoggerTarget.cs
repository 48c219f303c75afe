/*
 * Writes each log message as a line appended to one file, and creates that file's folder when the
 * target is built so later appends need only the file.
 */
using System;
using System.IO;

namespace zaldeRia.Setup.Diagnostic
{
    public class FileLoggerTarget : ISetupLoggerTarget
    {
        private readonly string _filePath;

        public FileLoggerTarget(string filePath)
        {
            _filePath = filePath;
            var folder = Path.GetDirectoryName(Path.GetFullPath(filePath));
            Directory.CreateDirectory(folder);
        }

        public void Push(string message)
        {
            try
            {
                // Each message opens, appends to and closes the file; an IOException drops that
                // message instead of failing setup.
                File.AppendAllText(_filePath, message + Environment.NewLine);
            }
            catch (IOException)
            {
            }
        }
    }
}
