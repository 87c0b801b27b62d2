using System;

namespace egFtp {
    /// <summary>
    /// Help class for uri navigation
    /// </summary>
    public class egUri {
        private string _uri;
        private string _root;
        private string _absolutePath;
        public egUri(string fullUrl) {
            _uri = fullUrl;
            int rootStart = _uri.IndexOf("/", _uri.IndexOf("//") + 2);
            if (rootStart > 0) {
                _root = _uri.Substring(0, rootStart);
                _absolutePath = _uri.Substring(rootStart + 1);
            } else {
                throw new Exception("Unknown format of URL: " + _uri);
            }
        }
        /// <summary>
        /// Returns Root path of full URI
        /// </summary>
        public string Root {
            get {
                return _root;
            }
        }
        /// <summary>
        /// Returns relative path of full URI
        /// </summary>
        public string AbsolutePath {
            get {
                return _absolutePath;
            }
        }
    }
}
