/*
 * Reads and rewrites an existing shortcut's target, working directory and arguments through an
 * IShellLinkW object. Load reads the file into the link and caches the three values. The
 * properties expose or replace those values, and Save pushes them back into the link and saves it
 * with a null file name. Each getter throws InvalidOperationException while its value is null, so
 * calling Save before Load or the setters fails.
 */
using System;
using System.Text;

namespace zaldeRia.Setup.Shell
{
    public class ShellShortcut : IShellShortcut
    {
        /// <summary>
        /// Capacity, in characters, of each buffer handed to the native getters.
        /// </summary>
        private const int MaxPathLength = 259;

        private readonly IShellLinkW _shellLink;

        private string _arguments;
        private string _target;
        private string _workingDirectory;

        public ShellShortcut(IShellLinkW shellLink)
        {
            _shellLink = shellLink;
        }

        public string WorkingDirectory
        {
            get { return _workingDirectory ?? throw new InvalidOperationException(); }
            set { _workingDirectory = value; }
        }

        public string Target
        {
            get { return _target ?? throw new InvalidOperationException(); }
            set { _target = value; }
        }

        public string Arguments
        {
            get { return _arguments ?? throw new InvalidOperationException(); }
            set { _arguments = value; }
        }

        public void Save()
        {
            _shellLink.SetPath(Target);
            _shellLink.SetWorkingDirectory(WorkingDirectory);
            _shellLink.SetArguments(Arguments);
            _shellLink.Save(null, false);
        }

        public void Load(string path)
        {
            // STGM_READ asks for read access only while loading.
            _shellLink.Load(path, SafeNativeCompoundFileConstants.STGM_READ);

            _target = GetTarget();
            _workingDirectory = GetWorkingDirectory();
            _arguments = GetArguments();
        }

        private string GetTarget()
        {
            var stringBuilder = new StringBuilder(MaxPathLength);
            WIN32_FIND_DATA findData;
            // The find data is required by the call's signature but is not used.
            _shellLink.GetPath(stringBuilder, MaxPathLength, out findData, SLGP_FLAGS.SLGP_NONE);
            return stringBuilder.ToString();
        }

        private string GetWorkingDirectory()
        {
            var stringBuilder = new StringBuilder(MaxPathLength);
            _shellLink.GetWorkingDirectory(stringBuilder, MaxPathLength);
            return stringBuilder.ToString();
        }

        private string GetArguments()
        {
            var stringBuilder = new StringBuilder(MaxPathLength);
            _shellLink.GetArguments(stringBuilder, MaxPathLength);
            return stringBuilder.ToString();
        }
    }
}
