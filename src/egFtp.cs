using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Web;

namespace egFtp {
    public class egFtp {

        /// <summary>
        /// File transfer buffer size, in bytes
        /// </summary>
        private const int _bufferSize = 100000;
        private string _host;
        /// <summary>
        /// The same credential object is given to every request this instance creates.
        /// </summary>
        private NetworkCredential _networkCredential;
        private bool _enableSsl;

        #region events


        public event LogEventHandler LogEvent;
        /// <summary>
        /// Each Log call ends here; with no subscribers the message is dropped.
        /// </summary>
        protected virtual void OnLog(LogEventArgs e) {
            if (LogEvent != null)
                LogEvent(this, e);
        }
        #endregion

        public egFtp(string host, string userName, string password, bool enableSsl) {
            if (host.StartsWith("ftp://"))
                _host = host;
            else
                _host = string.Format("ftp://{0}", host);
            _networkCredential = new NetworkCredential(userName, password);
            _enableSsl = enableSsl;
            if (_enableSsl) {
                ServicePointManager.ServerCertificateValidationCallback = OnValidateCertificate;
                ServicePointManager.Expect100Continue = true;
            }
        }

        /// <summary>
        /// Valides ssl connections
        /// </summary>
        private bool OnValidateCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors) {
            // A certificate is accepted only when the platform reports no policy error of any
            // kind.
            return sslPolicyErrors == SslPolicyErrors.None;
        }
        public string Host {
            get {
                return _host;
            }
        }
        /// <summary>
        /// Only the file name is kept remotely, so ("data", @"C:\x\a.txt") uploads to Host +
        /// "/data/a.txt".
        /// </summary>
        public void UploadFile(string ftpDirectoryPath, string localFilePath) {
            _uploadFile(_createFileFtpPath(ftpDirectoryPath, localFilePath), localFilePath);
        }
        /// <summary>
        /// Unlike UploadFile, this keeps the subfolder structure under localDirectoryPath, and each
        /// file gets its own request.
        /// </summary>
        public void UploadFiles(string ftpDirectoryPath, string localDirectoryPath, string localPathSearchPattern, SearchOption localSearchOption) {
            List<string> lFilesForUpload = System.IO.Directory.EnumerateFiles(localDirectoryPath, localPathSearchPattern, localSearchOption).ToList();
            foreach (string lFile in lFilesForUpload) {
                _uploadFile(_createFileFtpPath(ftpDirectoryPath, localDirectoryPath, lFile), lFile);
            }
        }
        /// <summary>
        /// Works only on the local disk; no FTP request is made.
        /// </summary>
        public void LocalDeleteFiles(string localDirectoryPath, string localPathSearchPattern, SearchOption localSearchOption) {
            List<string> lFilesForDelete = System.IO.Directory.EnumerateFiles(localDirectoryPath, localPathSearchPattern, localSearchOption).ToList();
            foreach (string lFile in lFilesForDelete) {
                File.Delete(lFile);
            }
        }
        #region path methods
        /// <summary>
        /// Gives a rooted path with a trailing slash: "data" becomes "/data/", "/data/" is
        /// unchanged, and "" becomes "/".
        /// </summary>
        private static string _fixFtpDirectoryPath(string path) {
            string lResult = path;
            if (!lResult.StartsWith("/"))
                lResult = "/" + lResult;
            if (!lResult.EndsWith("/"))
                lResult += "/";
            return lResult;
        }
        /// <summary>
        /// A trailing separator of either kind is kept, so the result can be joined to a relative
        /// name by plain concatenation.
        /// </summary>
        private static string _fixLocalDirectoryPath(string path) {
            string lResult = path;
            if (!lResult.EndsWith(@"\") && !lResult.EndsWith("/"))
                lResult += @"\";
            return lResult;
        }
        private string _createFileFtpPath(string ftpDirectoryPath, string localDirectoryPath, string localFilePath) {
            string lResult = _createDirectoryFtpPath(ftpDirectoryPath);
            // Both paths are taken in full form, so a relative localDirectoryPath is removed too.
            // For example, "C:\data" and "C:\data\sub\a.txt" give "sub/a.txt".
            string lFileName = Path.GetFullPath(localFilePath).Replace(Path.GetFullPath(localDirectoryPath), "").Replace(@"\", "/").Replace(@"//", "/");
            // Removes the leading slash so it does not double the trailing "/" that the directory
            // prefix already has.
            if (lFileName.StartsWith("/"))
                lFileName = lFileName.Substring(1, lFileName.Length - 1);
            lResult += lFileName;
            return lResult;
        }
        /// <summary>
        /// The flat variant drops any local folder structure and keeps only the file name.
        /// </summary>
        private string _createFileFtpPath(string ftpDirectoryPath, string localFilePath) {
            string lResult = _createDirectoryFtpPath(ftpDirectoryPath);
            lResult += Path.GetFileName(localFilePath);
            return lResult;
        }
        /// <summary>
        /// A relative path is appended to Host without adding a slash, so it must start with "/".
        /// The Path values built by _listDirectoryDetails do.
        /// </summary>
        private string _fixFtpFilePath(string ftpFilePath) {
            string lResult = ftpFilePath;
            if (!lResult.StartsWith("ftp://"))
                lResult = string.Format("{0}{1}", this.Host, ftpFilePath);
            return lResult;
        }
        /// <summary>
        /// Full URLs pass through untouched, with no trailing slash added; relative ones are
        /// normalized, so "data" becomes Host + "/data/".
        /// </summary>
        private string _createDirectoryFtpPath(string ftpDirectoryPath) {
            string lResult = ftpDirectoryPath;
            if (!lResult.StartsWith("ftp://"))
                lResult = string.Format("{0}{1}", this.Host, _fixFtpDirectoryPath(ftpDirectoryPath));
            return lResult;
        }
        #endregion
        /// <summary>
        /// Encodes Russian characters in full URL
        /// </summary>
        private string _encodeUrl(string url) {
            egUri lUri = new egUri(url);
            string lpath = lUri.AbsolutePath;
            // Only the path is encoded; the scheme and host in Root are kept literally.
            string lResult = lUri.Root + "/" + HttpUtility.UrlEncode(lpath);
            lResult = lResult.Replace("+", " "); // It is character for white space, and must be replaced visaversa
            return lResult;
        }
        /// <summary>
        /// Creates a request using URL and FTP settings of current object
        /// </summary>
        private FtpWebRequest _createRequest(string requestUriString) {
            // Every FTP operation builds its request here, so encoding and connection settings are
            // the same for all of them.
            string lEncodedRequestUriString = _encodeUrl(requestUriString);
            Uri lRequestUri = new Uri(lEncodedRequestUriString);
            FtpWebRequest lResult = (FtpWebRequest)WebRequest.Create(lRequestUri);
            lResult.Credentials = _networkCredential;
            lResult.UseBinary = true;
            lResult.UsePassive = true;
            lResult.KeepAlive = true;
            lResult.EnableSsl = this._enableSsl;
            // Requests share one named connection group with keep-alive, and the service point
            // allows at most 4 connections.
            lResult.ConnectionGroupName = "egFtpConnection";
            lResult.ServicePoint.ConnectionLimit = 4;
            return lResult;
        }
        /// <summary>
        /// Creates directory recursively ignores existing folders
        /// </summary>
        private void _makeDirectory(string ftpDirectoryPath) {
            egUri lUri = new egUri(ftpDirectoryPath);
            string lpath = lUri.AbsolutePath;
            string lHost = lUri.Root;

            List<string> lFolders = new List<string>(lpath.Split("/".ToCharArray(), StringSplitOptions.RemoveEmptyEntries));
            string ldirectory = "";
            foreach (string lFolder in lFolders) {
                ldirectory += "/" + lFolder;
                _makeDirectorySingle(lHost + ldirectory);
            }
        }
        /// <summary>
        /// Creates one directory level if not exist, if directory already exist ignores exception
        /// </summary>
        private void _makeDirectorySingle(string ftpDirectoryPath) {
            // Any success reply other than PathnameCreated is turned into an exception. The status
            // code is still readable after Close.
            try {
                FtpWebRequest lFtpWebRequest = _createRequest(ftpDirectoryPath);
                lFtpWebRequest.Method = WebRequestMethods.Ftp.MakeDirectory;
                FtpWebResponse lFtpWebResponse = (FtpWebResponse)lFtpWebRequest.GetResponse();
                lFtpWebResponse.Close();
                if (lFtpWebResponse.StatusCode != FtpStatusCode.PathnameCreated)
                    throw new Exception(string.Format("Error, StatusCode: {0}, FtpDirectoryPath: {1}", lFtpWebResponse.StatusCode.ToString(), ftpDirectoryPath));
            } catch (WebException ex) when (ex.Response != null) {
                FtpWebResponse lFtpWebResponse = (FtpWebResponse)ex.Response;
                // A 550 reply is taken to mean the directory exists. Any other status is rethrown.
                // A WebException that has no response, such as a timeout, propagates as it is.
                if (lFtpWebResponse.StatusCode == FtpStatusCode.ActionNotTakenFileUnavailable) {
                    // Directory already exist
                    lFtpWebResponse.Close();
                    // Ignoring exception
                } else {
                    lFtpWebResponse.Close();
                    throw ex;
                }
            }
        }

        #region path convertion methods
        private string _ftpFilePath2FtpDirectoryPath(string ftpFilePath) {
            string lFileName = Path.GetFileName(ftpFilePath);
            if (ftpFilePath.EndsWith(lFileName)) {
                string lResult = ftpFilePath.Substring(0, ftpFilePath.Length - lFileName.Length);
                return lResult;
            } else {
                throw new Exception("File name not found in path: " + ftpFilePath);
            }
        }
        /// <summary>
        /// Converts the remote separators to Windows ones, so "/a/b.txt" becomes @"\a\b.txt".
        /// </summary>
        private string _ftpFilePath2FtpLocalPath(string ftpFilePath) {
            string lResult = ftpFilePath.Replace("/", @"\");
            return lResult;
        }
        /// <summary>
        /// Joins the local directory with the remote relative path: "/a/b.txt" under @"C:\dl" gives
        /// @"C:\dl\a\b.txt".
        /// </summary>
        private string _ftpFilePath2FtpLocalPath(string ftpFilePath, string localDirectoryPath) {
            string lFtpLocalPath = _ftpFilePath2FtpLocalPath(ftpFilePath);
            if (lFtpLocalPath.StartsWith(@"\"))
                lFtpLocalPath = lFtpLocalPath.Substring(1);
            string lResult = string.Format(@"{0}{1}", _fixLocalDirectoryPath(localDirectoryPath), lFtpLocalPath);
            // Both sides are resolved to full paths, with a trailing separator on the base. A
            // remote path whose ".." segments climb above the base therefore fails the prefix
            // check (which ignores case) and throws.
            string lBasePath = _fixLocalDirectoryPath(Path.GetFullPath(_fixLocalDirectoryPath(localDirectoryPath)));
            string lFullPath = Path.GetFullPath(lResult);
            if (!lFullPath.StartsWith(lBasePath, StringComparison.OrdinalIgnoreCase))
                throw new Exception("Local path is outside of local directory: " + ftpFilePath);
            return lResult;
        }
        #endregion

        /// <summary>
        /// The local file is closed in the finally block even when the transfer throws. The status
        /// check runs only after the stream is closed.
        /// </summary>
        private void _uploadFile(string ftpFilePath, string localFilePath) {
            Log(string.Format("Upload file: {0} > {1}", localFilePath, ftpFilePath));
            FileStream lFileStream = File.OpenRead(localFilePath);
            FtpStatusCode lStatusCode;
            try {
                lStatusCode = _uploadFile(ftpFilePath, lFileStream);
            } finally {
                lFileStream.Close();
            }
            if (lStatusCode != FtpStatusCode.ClosingData)
                throw new Exception(string.Format("Error, StatusCode: {0}, LocalFilePath: {1}", lStatusCode.ToString(), localFilePath));
        }
        private FtpStatusCode _uploadFile(string ftpFilePath, Stream data) {
            // Creates every parent level before sending data, so uploads into new remote folders
            // succeed. This costs one MKD request per level for each file.
            _makeDirectory(this._ftpFilePath2FtpDirectoryPath(ftpFilePath));
            FtpWebRequest lFtpWebRequest = _createRequest(ftpFilePath);
            lFtpWebRequest.Method = WebRequestMethods.Ftp.UploadFile;
            // Uses data.Length as the content length, so the stream must support Length. CopyTo
            // sends from the stream's current position.
            lFtpWebRequest.ContentLength = data.Length;
            Stream lStream = lFtpWebRequest.GetRequestStream();
            data.CopyTo(lStream, _bufferSize);
            lStream.Close();
            FtpWebResponse lFtpWebResponse = (FtpWebResponse)lFtpWebRequest.GetResponse();
            lFtpWebResponse.Close();
            // The upload counts as successful only when the caller sees ClosingData (226), which
            // the caller checks.
            return lFtpWebResponse.StatusCode;
        }
        /// <summary>
        /// Retries once after any exception; a second failure propagates. Because _downloadFile
        /// uses File.Create, the retry starts again from an empty local file.
        /// </summary>
        private void _downloadFile_x2(string ftpFilePath, string localFilePath) {
            try {
                _downloadFile(ftpFilePath, localFilePath);
            } catch {
                _downloadFile(ftpFilePath, localFilePath);
            }
        }
        private void _downloadFile(string ftpFilePath, string localFilePath) {
            Log(string.Format("Download file: {0} > {1}", ftpFilePath, localFilePath));
            // File.Create overwrites an existing local file of the same name before the transfer
            // starts.
            FileStream lFileStream = File.Create(localFilePath);
            try {
                Stream lData = lFileStream;
                FtpStatusCode lStatusCode = _downloadFile(ftpFilePath, ref lData);
                if (lStatusCode != FtpStatusCode.ClosingData)
                    throw new Exception(string.Format("Error, StatusCode: {0}, LocalFilePath: {1}", lStatusCode.ToString(), localFilePath));
            } catch (Exception ex) {
                // Wraps any failure with both paths in the message and keeps the original as the
                // inner exception.
                throw new Exception(string.Format("Error, _downloadFile, ftpFilePath: {0}, localFilePath: {1}, Details: {2}", ftpFilePath, localFilePath, ex.Message), ex);
            } finally {
                lFileStream.Close();
            }
        }
        /// <summary>
        /// Resets data to position 0, so a caller holding a MemoryStream can read the content from
        /// the start, as _getFtpDirectoryLastUpdateDateUtc does.
        /// </summary>
        private FtpStatusCode _downloadFile(string ftpFilePath, ref Stream data) {
            FtpWebRequest lFtpWebRequest = _createRequest(_fixFtpFilePath(ftpFilePath));
            lFtpWebRequest.Method = WebRequestMethods.Ftp.DownloadFile;

            FtpWebResponse lFtpWebResponse = (FtpWebResponse)lFtpWebRequest.GetResponse();
            Stream lStream = lFtpWebResponse.GetResponseStream();
            lStream.CopyTo(data, _bufferSize);
            lStream.Close();
            lFtpWebResponse.Close();

            data.Position = 0;
            return lFtpWebResponse.StatusCode;
        }
        /// <summary>
        /// Unlike download and delete, this does not run _fixFtpFilePath, so it needs a full URL;
        /// _egFtpInfoFilePath supplies one.
        /// </summary>
        private DateTime _getDateTimestamp(string ftpFilePath) {
            FtpWebRequest lFtpWebRequest = _createRequest(ftpFilePath);
            lFtpWebRequest.Method = WebRequestMethods.Ftp.GetDateTimestamp;
            FtpWebResponse lFtpWebResponse = (FtpWebResponse)lFtpWebRequest.GetResponse();
            DateTime lResult = lFtpWebResponse.LastModified;
            lFtpWebResponse.Close();
            return lResult;
        }
        /// <summary>
        /// A relative path starting with "/" is completed with Host. Only FileActionOK (250) counts
        /// as success.
        /// </summary>
        private void _deleteFile(string ftpFilePath) {
            FtpWebRequest lFtpWebRequest = _createRequest(_fixFtpFilePath(ftpFilePath));
            lFtpWebRequest.Method = WebRequestMethods.Ftp.DeleteFile;
            FtpWebResponse lFtpWebResponse = (FtpWebResponse)lFtpWebRequest.GetResponse();
            FtpStatusCode lStatusCode = lFtpWebResponse.StatusCode;
            lFtpWebResponse.Close();
            if (lStatusCode != FtpStatusCode.FileActionOK)
                throw new Exception(string.Format("Error, StatusCode: {0}, FtpFilePath: {1}", lStatusCode.ToString(), ftpFilePath));
        }

        /// <summary>
        /// Fast parser of result string from FTP.ListDirectoryDetails 
        /// </summary>
        private static FtpListItem _string2FtpListItem(string response) {
            // Tries three listing layouts in turn: an IIS-style directory line, an IIS-style file
            // line and a Unix ls-style line. For example, "12-02-13  06:59PM  <DIR>  logs" becomes
            // a directory named "logs", with its date read through the "MM-dd-yy  hh:mmtt"
            // pattern.
            FtpListItem lResult = new FtpListItem();

            const string lDateTimeFormatDayYear = "MMM dd  yyyy";
            const string lDateTimeFormatDayTime = "MMM dd HH:mm";
            const string lDateTimeFormatCustom = "MM-dd-yy  hh:mmtt";
            CultureInfo lInvariantCulture = System.Globalization.CultureInfo.InvariantCulture;
            // example: 12-02-13  06:59PM

            Match lIisDirectoryMatch = Regex.Match(response, @"^(\d{2}-\d{2}-\d{2}\s{2}\d{2}:\d{2}[AP][M])\s+<DIR>\s+(.+)$");

            Match lIisFileMatch = Regex.Match(response, @"^(\d{2}-\d{2}-\d{2}\s{2}\d{2}:\d{2}[AP][M])\s+([\d]+)\s+(.+)$");

            // Group 1 is everything up to " ftp ftp" (permissions, link count, owner, group),
            // group 2 the size, group 3 the date text and group 4 the name. Lines whose owner and
            // group are not both "ftp" do not match this pattern.
            Match lUnixMatch = Regex.Match(response, @"^(.+\sftp\sftp)\s+([\d]+)\s+(.+\s\d{2}\s+.+\d{2})\s+(.+)$");
            string lString;
            string lFileType;

            if (lIisDirectoryMatch.Success) {
                lResult.Date = DateTime.ParseExact(lIisDirectoryMatch.Groups[1].Value, lDateTimeFormatCustom, lInvariantCulture);
                lResult.Directory = true;
                lResult.Name = lIisDirectoryMatch.Groups[2].Value;
            } else if (lIisFileMatch.Success) {
                lString = lIisFileMatch.Groups[1].Value;
                try {
                    lResult.Date = DateTime.ParseExact(lString, lDateTimeFormatCustom, lInvariantCulture);
                } catch {
                    throw new Exception("String was not recognized as a valid DateTime: " + lString);
                }
                lResult.Directory = false;
                lResult.Size = Convert.ToInt64(lIisFileMatch.Groups[2].Value);
                lResult.Name = lIisFileMatch.Groups[3].Value;
            } else if (lUnixMatch.Success) {
                lFileType = lUnixMatch.Groups[1].Value.ToLower();

                // Only a leading "d" marks a directory; every other entry type is treated as a
                // file.
                lResult.Directory = lFileType.StartsWith("d");
                lResult.Size = Convert.ToInt64(lUnixMatch.Groups[2].Value);
                lString = lUnixMatch.Groups[3].Value;
                // Recent Unix entries show a time instead of a year, so the year is inferred from
                // the local clock. If the month is later than the current month, the previous year
                // is used. For example, a run in March reading "Nov 05 10:00" dates the entry to
                // November of last year.
                if (lString.Contains(":")) {
                    DateTime lParsedDate;
                    try {
                        lParsedDate = DateTime.ParseExact(lString, lDateTimeFormatDayTime, lInvariantCulture);
                    } catch {
                        throw new Exception("String was not recognized as a valid DateTime: " + lString);
                    }
                    int lYear;
                    if (lParsedDate.Month > DateTime.Now.Month) {
                        lYear = DateTime.Now.Year - 1;
                    } else {
                        lYear = DateTime.Now.Year;
                    }
                    lResult.Date = new DateTime(lYear, lParsedDate.Month, lParsedDate.Day, lParsedDate.Hour, lParsedDate.Minute, lParsedDate.Second);
                } else {
                    try {
                        lResult.Date = DateTime.ParseExact(lString, lDateTimeFormatDayYear, lInvariantCulture);
                    } catch {
                        throw new Exception("String was not recognized as a valid DateTime: " + lString);
                    }
                }
                lResult.Name = lUnixMatch.Groups[4].Value;
            } else {
                // A line matching none of the three patterns throws here, which aborts the whole
                // listing.
                throw new Exception("Uknown format of ListDirectoryDetails: " + response);
            }
            return lResult;
        }
        /// <summary>
        /// Split with a char array breaks on each '\r' and '\n' separately, and RemoveEmptyEntries
        /// drops the empty pieces between them. A null or empty response gives an empty list. A
        /// non-empty response with no CRLF throws.
        /// </summary>
        private List<FtpListItem> _parseListDirectoryDetails(string response) {
            List<FtpListItem> lResult = new List<FtpListItem>();
            if (!string.IsNullOrEmpty(response)) {
                if (response.Contains("\r\n")) {
                    List<string> lListDirectoryDetails = new List<string>(response.Split("\r\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries));
                    lResult = lListDirectoryDetails.ConvertAll(_string2FtpListItem);
                } else
                    throw new Exception("Uknown format of ListDirectoryDetails: " + response);
            }
            return lResult;
        }
        /// <summary>
        /// Reads the entire LIST reply as one string before any parsing.
        /// </summary>
        private string _listDirectoryDetails_String(string ftpDirectoryPath) {
            FtpWebRequest lFtpWebRequest = _createRequest(_createDirectoryFtpPath(ftpDirectoryPath));
            lFtpWebRequest.Method = WebRequestMethods.Ftp.ListDirectoryDetails;
            FtpWebResponse lFtpWebResponse = (FtpWebResponse)lFtpWebRequest.GetResponse();
            Stream lStream = lFtpWebResponse.GetResponseStream();
            StreamReader lStreamReader = new StreamReader(lStream);
            string lResponse = lStreamReader.ReadToEnd();
            lStreamReader.Close();
            lFtpWebResponse.Close();
            return lResponse;
        }
        /// <summary>
        /// One retry after any exception; a second failure propagates to the caller.
        /// </summary>
        private string _listDirectoryDetails_String_x2(string ftpDirectoryPath) {
            try {
                return _listDirectoryDetails_String(ftpDirectoryPath);
            } catch {
                return _listDirectoryDetails_String(ftpDirectoryPath);
            }
        }
        /// <summary>
        /// Each Path is the normalized relative directory plus the name, for example "/data/a.txt".
        /// It is not a full URL, so later steps complete it with Host.
        /// </summary>
        private List<FtpListItem> _listDirectoryDetails(string ftpDirectoryPath, bool recursive) {
            Log(string.Format("List directory: {0}", ftpDirectoryPath));
            string lResponse = _listDirectoryDetails_String_x2(ftpDirectoryPath);
            List<FtpListItem> lResult = _parseListDirectoryDetails(lResponse);

            for (int i = 0; i < lResult.Count; i++) {
                FtpListItem lItem = lResult[i];
                lItem.Path = string.Format("{0}{1}", _fixFtpDirectoryPath(ftpDirectoryPath), lItem.Name);
                // FtpListItem is a struct, so the modified copy must be written back into the
                // list.
                lResult[i] = lItem;
            }

            if (recursive) {
                // Directories are collected before recursing, so subtree entries appended by
                // AddRange are not walked again by this loop. The result lists the parent's
                // entries first, followed by each subtree in turn.
                List<FtpListItem> lDirectoryItems = lResult.Where(l => l.Directory).ToList();
                foreach (FtpListItem lDirectoryItem in lDirectoryItems) {
                    string lCurrentDirectoryPath = _fixFtpDirectoryPath(ftpDirectoryPath) + lDirectoryItem.Name;
                    lResult.AddRange(_listDirectoryDetails(lCurrentDirectoryPath, true));
                }
            }
            return lResult;
        }

        #region Directory lastUpdate flag methods
        /// <summary>
        /// The same marker name is used for the remote full-copy folder and for the local download
        /// folder.
        /// </summary>
        private string _egFtpInfoFileName {
            get {
                return "_egFtp.txt";
            }
        }
        /// <summary>
        /// For example, "data" gives Host + "/data/_egFtp.txt".
        /// </summary>
        private string _egFtpInfoFilePath(string ftpDirectoryPath) {
            string lResult = string.Format("{0}{1}{2}", Host, _fixFtpDirectoryPath(ftpDirectoryPath), _egFtpInfoFileName);
            return lResult;
        }
        /// <summary>
        /// Uses the server's modification time of the marker rather than its content. Any failure,
        /// such as a missing marker, gives DateTime.MinValue.
        /// </summary>
        private DateTime _getFtpDirectoryLastUpdateDateLocal(string ftpDirectoryPath) {
            try {
                string lPath = _egFtpInfoFilePath(ftpDirectoryPath);
                return _getDateTimestamp(lPath);
            } catch {
                return DateTime.MinValue;
            }
        }
        /// <summary>
        /// Reads the marker content written by _setFtpDirectoryLastUpdateDate. A missing file or
        /// unparsable text gives DateTime.MinValue, so every local file counts as new.
        /// </summary>
        private DateTime _getFtpDirectoryLastUpdateDateUtc(string ftpDirectoryPath) {
            try {
                string lPath = _egFtpInfoFilePath(ftpDirectoryPath);
                string lResponse = null;
                Stream lstream = new MemoryStream();
                _downloadFile(lPath, ref lstream);
                StreamReader lReader = new StreamReader(lstream);
                lResponse = lReader.ReadToEnd();
                lstream.Close();
                lReader.Close();
                DateTime lResult = DateTime.FromBinary(Convert.ToInt64(lResponse));
                return lResult;
            } catch {
                return DateTime.MinValue;
            }
        }
        /// <summary>
        /// Stores the time as DateTime.ToBinary text in ASCII. The stream overload of _uploadFile
        /// creates the folder if needed, and its returned status is not checked here.
        /// </summary>
        private void _setFtpDirectoryLastUpdateDate(string ftpDirectoryPath, DateTime lastUpdateDateUtc) {
            string lPath = _egFtpInfoFilePath(ftpDirectoryPath);
            Stream lstream = new MemoryStream(Encoding.ASCII.GetBytes(lastUpdateDateUtc.ToBinary().ToString()));
            _uploadFile(lPath, lstream);
            lstream.Close();
        }
        /// <summary>
        /// Takes the later of the write and creation times. A file copied in with an old write time
        /// but a fresh creation time therefore still counts as new.
        /// </summary>
        private DateTime _getLocalFileLastUpdateDateUtc(string file) {
            DateTime lLastWriteTimeUtc = System.IO.File.GetLastWriteTimeUtc(file);
            DateTime lCreationTimeUtc = System.IO.File.GetCreationTimeUtc(file);
            DateTime lResult = lLastWriteTimeUtc;
            if (lCreationTimeUtc > lLastWriteTimeUtc)
                lResult = lCreationTimeUtc;
            return lResult;
        }
        /// <summary>
        /// Every new file is uploaded twice: into the full-copy mirror and into a folder under the
        /// incremental path. That folder is named after the newest file time.
        /// </summary>
        public void UploadNewFiles(string ftpFullCopyDirectoryPath, string ftpIncrementalDirectoryPath, string localDirectoryPath, string localPathSearchPattern, SearchOption localSearchOption) {
            DateTime lLocalLastUpdateDateFtp = _getFtpDirectoryLastUpdateDateUtc(ftpFullCopyDirectoryPath);
            DateTime lMostRecentFilesUpdateDate = lLocalLastUpdateDateFtp;
            Log(string.Format("FTP last update date: " + lLocalLastUpdateDateFtp.ToString()));

            Log(string.Format("Get all files from local: " + localDirectoryPath));
            List<string> lAllLocalFiles = System.IO.Directory.EnumerateFiles(localDirectoryPath, localPathSearchPattern, localSearchOption).ToList();
            List<string> lUpdatedLocalFiles = new List<string>();
            foreach (string lFile in lAllLocalFiles) {
                DateTime lLastFileUpdateDateUtc = _getLocalFileLastUpdateDateUtc(lFile);
                if (lLastFileUpdateDateUtc > lLocalLastUpdateDateFtp) {
                    if (lLastFileUpdateDateUtc > lMostRecentFilesUpdateDate)
                        lMostRecentFilesUpdateDate = lLastFileUpdateDateUtc;

                    lUpdatedLocalFiles.Add(lFile);
                }
            }
            Log("New files: " + lUpdatedLocalFiles.Count);

            Log("Full copy");
            foreach (string lFile in lUpdatedLocalFiles) {
                _uploadFile(_createFileFtpPath(ftpFullCopyDirectoryPath, localDirectoryPath, lFile), lFile);
            }

            Log("Incremental copy");
            // The folder name follows the "yyyyMMdd_HHmmss" pattern. When no files are new, no
            // upload runs, so no folder is created.
            string lIncrementalDirectoryPath = string.Format("{0}{1}/", _fixFtpDirectoryPath(ftpIncrementalDirectoryPath), lMostRecentFilesUpdateDate.ToString("yyyyMMdd_HHmmss"));
            foreach (string lFile in lUpdatedLocalFiles) {
                _uploadFile(_createFileFtpPath(lIncrementalDirectoryPath, localDirectoryPath, lFile), lFile);
            }

            // The marker is written last. If an upload throws, it is not advanced, and the next
            // run picks up the same files again.
            if (lMostRecentFilesUpdateDate > lLocalLastUpdateDateFtp) {
                _setFtpDirectoryLastUpdateDate(ftpFullCopyDirectoryPath, lMostRecentFilesUpdateDate);
            }
        }
        /// <summary>
        /// Reads only the first line of the local marker. A missing marker gives MinValue, so every
        /// listed file qualifies.
        /// </summary>
        private DateTime _getLocalDirectoryLastUpdateDate(string localDirectoryPath) {
            DateTime lResult = DateTime.MinValue;
            string lFile = string.Format(@"{0}\{1}", localDirectoryPath, _egFtpInfoFileName);
            if (File.Exists(lFile)) {
                StreamReader lTextFile = File.OpenText(lFile);
                string lResponse = lTextFile.ReadLine();
                lResult = DateTime.FromBinary(Convert.ToInt64(lResponse));
                lTextFile.Close();
            }
            return lResult;
        }
        /// <summary>
        /// File.CreateText replaces any earlier marker content.
        /// </summary>
        private void _setLocalDirectoryLastUpdateDate(string localDirectoryPath, DateTime lastUpdate) {
            string lFile = string.Format(@"{0}\{1}", localDirectoryPath, _egFtpInfoFileName);
            StreamWriter lLogFile = File.CreateText(lFile);
            lLogFile.WriteLine(lastUpdate.ToBinary().ToString());
            lLogFile.Close();
        }
        #endregion

        /// <summary>
        /// Runs when the remote marker's timestamp is newer than the local marker, or when that
        /// timestamp cannot be read at all.
        /// </summary>
        public void DownloadNewFiles(string ftpDirectoryPath, string localDirectoryPath) {
            DateTime lLocalLastUpdateDateFtp = _getLocalDirectoryLastUpdateDate(localDirectoryPath);
            DateTime lFtpLastUpdateDateUtc = _getFtpDirectoryLastUpdateDateLocal(ftpDirectoryPath);
            Log(string.Format("Local last update date: " + lLocalLastUpdateDateFtp.ToString()));
            Log(string.Format("FTP last update date: " + lFtpLastUpdateDateUtc.ToString()));
            if (lLocalLastUpdateDateFtp < lFtpLastUpdateDateUtc || lFtpLastUpdateDateUtc == DateTime.MinValue) {
                List<FtpListItem> lListDirectoryDetails = _listDirectoryDetails(ftpDirectoryPath, true);
                // Selects files dated at or after the local marker, using the dates parsed from
                // the listing text.
                List<FtpListItem> lFilesForDownload = lListDirectoryDetails.Where(f => f.File && f.Date >= lLocalLastUpdateDateFtp).ToList();
                Log(string.Format("New files: " + lFilesForDownload.Count));

                if (lFilesForDownload.Count > 0) {
                    foreach (var lFile in lFilesForDownload) {
                        // Throws if the remote path would resolve outside localDirectoryPath.
                        string lLocalFilePath = _ftpFilePath2FtpLocalPath(lFile.Path, localDirectoryPath);
                        string lLocalDirectoryPath = Path.GetDirectoryName(lLocalFilePath);
                        if (!Directory.Exists(lLocalDirectoryPath)) {
                            Directory.CreateDirectory(lLocalDirectoryPath);
                        }
                        _downloadFile_x2(lFile.Path, lLocalFilePath);
                    }
                    // Without a remote timestamp, the marker becomes the newest listed date plus 1
                    // ms. For example, a newest file at 10:00:00.000 gives 10:00:00.001, so the >=
                    // filter skips that file on the next run. The marker is written only when at
                    // least one file was downloaded and none threw.
                    DateTime lLastUpdateDate = lFtpLastUpdateDateUtc;
                    if (lLastUpdateDate == DateTime.MinValue)
                        lLastUpdateDate = lFilesForDownload.Max(f => f.Date).AddMilliseconds(1);
                    _setLocalDirectoryLastUpdateDate(localDirectoryPath, lLastUpdateDate);
                }
            }
        }
        public void FtpDeleteOldFilesByDays(string ftpDirectoryPath, int days, bool recursive) {
            // For example, days = 30 sets the cutoff to 30 days before the current UTC time. A
            // negative value puts the cutoff in the future.
            DateTime lLastModifiedUtc = DateTime.UtcNow.AddDays(-days);
            FtpDeleteOldFiles(ftpDirectoryPath, lLastModifiedUtc, recursive);
        }
        /// <summary>
        /// The cutoff is compared with the dates parsed from the listing, with no time-zone
        /// conversion. Only files are deleted; directories remain even when emptied.
        /// </summary>
        public void FtpDeleteOldFiles(string ftpDirectoryPath, DateTime lastModifiedUtc, bool recursive) {
            List<FtpListItem> lListDirectoryDetails = _listDirectoryDetails(ftpDirectoryPath, recursive);
            List<FtpListItem> lOldFiles = lListDirectoryDetails.Where(f => f.File && f.Date < lastModifiedUtc).ToList();
            foreach (var lOldFile in lOldFiles) {
                _deleteFile(lOldFile.Path);
            }
        }
        #region Classes and methods

        /// <summary>
        /// Every progress message goes through LogEvent.
        /// </summary>
        private void Log(string message) {
            OnLog(new LogEventArgs(message));
        }
        #endregion

        /// <summary>
        /// One parsed listing entry. Size stays 0 for IIS directory lines, and Path is set by
        /// _listDirectoryDetails.
        /// </summary>
        public struct FtpListItem {
            public string Path;
            public string Name;
            public bool Directory;
            public long Size;
            public DateTime Date;
            /// <summary>
            /// This is simply the negation of Directory, so anything not marked as a directory
            /// counts as a file.
            /// </summary>
            public bool File {
                get {
                    return !Directory;
                }
            }
        }
    }
    /// <summary>
    /// Signature of LogEvent handlers; the sender is the client instance that logged the message.
    /// </summary>
    public delegate void LogEventHandler(object sender, LogEventArgs e);
}
