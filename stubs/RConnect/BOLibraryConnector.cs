// Stand-in for the DORRINEX accounting system's RConnect interface, which can't be had here:
// only the members that BuImporter calls.
using RConnect.Definitions;
using System;
using System.Collections.Generic;
using System.Threading;

namespace rconnect
{
    /// <summary>
    /// Opens libraries and closes those still open when it is disposed.
    /// </summary>
    public class BOLibraryConnector : IDisposable
    {
        private readonly List<BOLibrary> _libraries = new List<BOLibrary>();

        public IBOLibrary GetLibrary(string user, string password)
        {
            return GetLibrary(user, password, null);
        }

        public IBOLibrary GetLibrary(string user, string password, DatabaseInformation info)
        {
            var library = new BOLibrary();
            _libraries.Add(library);
            return library;
        }

        public void Dispose()
        {
            foreach (var library in _libraries)
            {
                if (library.IsOpen())
                {
                    library.Close();
                }
            }
            _libraries.Clear();
        }

        private class BOLibrary : IBOLibrary
        {
            private bool _open = true;

            public IDisposable Lock()
            {
                return new LibraryLock(this);
            }

            public bool IsOpen()
            {
                return _open;
            }

            public void Close()
            {
                _open = false;
            }
        }

        private class LibraryLock : IDisposable
        {
            private readonly object _library;

            public LibraryLock(object library)
            {
                _library = library;
                Monitor.Enter(_library);
            }

            public void Dispose()
            {
                Monitor.Exit(_library);
            }
        }
    }
}
