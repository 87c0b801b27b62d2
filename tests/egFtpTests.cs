/*
 * Integration tests that drive egFtp against the two local servers from the FtpServers fixture and
 * check the results directly in the servers' root folders on disk. Each test gets a fresh
 * temporary local folder with a sub folder, removed in Dispose. Every LogEvent message is
 * collected in _log so tests can assert on what was logged. Remote files are seeded by writing
 * straight into a server root with a chosen modification time and optional size, which sets up
 * what the server lists for the download and age-based deletion tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Xunit;

namespace egFtp.Tests {
    /// <summary>
    /// xUnit creates one FtpServers per test class but a new instance of this class per test, so
    /// _localDirectory and _log are per test while the servers and their roots persist across
    /// tests.
    /// </summary>
    public class egFtpTests : IClassFixture<FtpServers>, IDisposable {
        private FtpServers _servers;
        private string _localDirectory;
        private List<string> _log = new List<string>();

        public egFtpTests(FtpServers servers) {
            _servers = servers;
            _localDirectory = Path.Combine(Path.GetTempPath(), "egFtpLocal_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(_localDirectory, "sub"));
        }
        public void Dispose() {
            Directory.Delete(_localDirectory, true);
        }

        private egFtp _connect(string host, bool enableSsl) {
            egFtp lFtp = new egFtp(host, "user", "pass", enableSsl);
            lFtp.LogEvent += (sender, e) => _log.Add(e.Message);
            return lFtp;
        }
        private string _writeLocal(string relativePath, string content) {
            string lPath = Path.Combine(_localDirectory, relativePath);
            File.WriteAllText(lPath, content);
            return lPath;
        }
        /// <summary>
        /// The file's content is its own relative path, so a downloaded copy can be checked by
        /// reading it back.
        /// </summary>
        private string _writeRemote(FtpServer server, string relativePath, DateTime lastWriteUtc, long length = 0) {
            string lPath = Path.Combine(server.Root, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(lPath));
            File.WriteAllText(lPath, relativePath);
            if (length > 0)
                using (FileStream lStream = File.OpenWrite(lPath))
                    lStream.SetLength(length);
            // The time is set last because writing the content and changing the length would both
            // update it.
            File.SetLastWriteTimeUtc(lPath, lastWriteUtc);
            return lPath;
        }

        [Fact]
        public void UploadFileMakesMissingFoldersAndLogs() {
            string lFile = _writeLocal("a.txt", "alpha");
            _connect(_servers.Iis.Host, false).UploadFile("/one/two/three", lFile);
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(_servers.Iis.Root, "one/two/three/a.txt")));
            Assert.Contains(_log, l => l.StartsWith("Upload file: ") && l.EndsWith("/one/two/three/a.txt"));
        }

        [Fact]
        public void UploadFilesKeepsSubfoldersAndPattern() {
            _writeLocal("a.txt", "a");
            _writeLocal("sub/b.txt", "b");
            _writeLocal("sub/c.dat", "c");
            Directory.SetCurrentDirectory(Path.GetDirectoryName(_localDirectory));
            _connect("ftp://" + _servers.Iis.Host, false).UploadFiles("many", Path.GetFileName(_localDirectory), "*.txt", SearchOption.AllDirectories);
            string lRemote = Path.Combine(_servers.Iis.Root, "many");
            Assert.Equal("a", File.ReadAllText(Path.Combine(lRemote, "a.txt")));
            Assert.Equal("b", File.ReadAllText(Path.Combine(lRemote, "sub/b.txt")));
            Assert.False(File.Exists(Path.Combine(lRemote, "sub/c.dat")));
        }

        [Fact]
        public void LocalDeleteFilesDeletesMatchingOnly() {
            _writeLocal("a.log", "a");
            _writeLocal("sub/b.log", "b");
            _writeLocal("sub/c.txt", "c");
            _connect(_servers.Iis.Host, false).LocalDeleteFiles(_localDirectory, "*.log", SearchOption.AllDirectories);
            Assert.Equal(new[] { "c.txt" }, Directory.GetFiles(_localDirectory, "*", SearchOption.AllDirectories).Select(Path.GetFileName));
        }

        [Fact]
        public void UploadNewFilesSendsOnlyWhatIsNew() {
            _writeLocal("a.txt", "a");
            _writeLocal("sub/b.txt", "b");
            egFtp lFtp = _connect(_servers.Iis.Host, false);
            lFtp.UploadNewFiles("/full", "/inc", _localDirectory, "*", SearchOption.AllDirectories);
            string lFull = Path.Combine(_servers.Iis.Root, "full");
            Assert.Equal("b", File.ReadAllText(Path.Combine(lFull, "sub/b.txt")));
            Assert.True(File.Exists(Path.Combine(lFull, "_egFtp.txt")));
            string lIncremental = Assert.Single(Directory.GetDirectories(Path.Combine(_servers.Iis.Root, "inc")));
            Assert.Matches(@"/\d{8}_\d{6}$", lIncremental);
            Assert.Equal("a", File.ReadAllText(Path.Combine(lIncremental, "a.txt")));
            Assert.Equal("b", File.ReadAllText(Path.Combine(lIncremental, "sub/b.txt")));

            // A second run over unchanged files must upload nothing and must not add another
            // folder under /inc.
            _log.Clear();
            lFtp.UploadNewFiles("/full", "/inc", _localDirectory, "*", SearchOption.AllDirectories);
            Assert.DoesNotContain(_log, l => l.StartsWith("Upload file: "));
            Assert.Single(Directory.GetDirectories(Path.Combine(_servers.Iis.Root, "inc")));
        }

        [Fact]
        public void DownloadNewFilesMirrorsTreeOnce() {
            // The two files get modification times an hour apart, and one has a non-ASCII name
            // with a space, so the name must survive both listing and download.
            _writeRemote(_servers.Iis, "down/a.txt", DateTime.UtcNow.AddHours(-2));
            _writeRemote(_servers.Iis, "down/sub/Привет мир.txt", DateTime.UtcNow.AddHours(-1));
            egFtp lFtp = _connect(_servers.Iis.Host, false);
            lFtp.DownloadNewFiles("/down", _localDirectory);
            Assert.Equal("down/a.txt", File.ReadAllText(Path.Combine(_localDirectory, "down/a.txt")));
            Assert.Equal("down/sub/Привет мир.txt", File.ReadAllText(Path.Combine(_localDirectory, "down/sub/Привет мир.txt")));
            Assert.True(File.Exists(Path.Combine(_localDirectory, "_egFtp.txt")));

            _log.Clear();
            // Repeating the download with nothing changed on the server must log "New files: 0"
            // and fetch nothing.
            lFtp.DownloadNewFiles("/down", _localDirectory);
            Assert.Contains("New files: 0", _log);
            Assert.DoesNotContain(_log, l => l.StartsWith("Download file: "));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void FtpDeleteOldFilesDeletesOlderThanCutoff(bool unixListing) {
            FtpServer lServer = unixListing ? _servers.Unix : _servers.Iis;
            // 3L << 30 is 3 × 2^30 = 3,221,225,472 bytes, so the listing carries a size larger
            // than Int32.MaxValue.
            string lOld = _writeRemote(lServer, "old/old.txt", DateTime.UtcNow.AddDays(-10), 3L << 30);
            string lYearOld = _writeRemote(lServer, "old/year.txt", DateTime.UtcNow.AddDays(-400));
            string lNew = _writeRemote(lServer, "old/new.txt", DateTime.UtcNow.AddDays(-1));
            string lSubOld = _writeRemote(lServer, "old/sub/old.txt", DateTime.UtcNow.AddDays(-10));
            egFtp lFtp = _connect(lServer.Host, false);

            // With false as the last argument only /old itself is pruned: files older than the
            // cutoff of 5 days ago go, while the 1-day-old file and the file in sub stay.
            lFtp.FtpDeleteOldFiles("/old", DateTime.UtcNow.AddDays(-5), false);
            Assert.False(File.Exists(lOld));
            Assert.False(File.Exists(lYearOld));
            Assert.True(File.Exists(lNew));
            Assert.True(File.Exists(lSubOld));

            // With 5 days and true the same cutoff applies and subfolders are visited as well, as
            // the "List directory: /old/sub" log line shows.
            lFtp.FtpDeleteOldFilesByDays("/old", 5, true);
            Assert.False(File.Exists(lSubOld));
            Assert.True(File.Exists(lNew));
            Assert.Contains("List directory: /old/sub", _log);

            string lRootOld = _writeRemote(lServer, "root-old.txt", DateTime.UtcNow.AddDays(-10));
            // The root path "/" must also work as the starting folder.
            lFtp.FtpDeleteOldFiles("/", DateTime.UtcNow.AddDays(-5), false);
            Assert.False(File.Exists(lRootOld));
        }

        [Fact]
        public void FtpsUploadChecksCertificateName() {
            string lFile = _writeLocal("a.txt", "secret");
            _connect("localhost:" + _servers.Iis.Port, true).UploadFile("/tls", lFile);
            Assert.Equal("secret", File.ReadAllText(Path.Combine(_servers.Iis.Root, "tls/a.txt")));

            Assert.ThrowsAny<Exception>(() => _connect(_servers.Iis.Host, true).UploadFile("/tls-refused", lFile));
            Assert.False(Directory.Exists(Path.Combine(_servers.Iis.Root, "tls-refused")));
        }

        [Fact]
        public void WrongPasswordFailsWith530() {
            string lFile = _writeLocal("a.txt", "a");
            // A failed login surfaces as a WebException whose FtpWebResponse status is
            // NotLoggedIn, code 530.
            WebException lException = Assert.Throws<WebException>(() => new egFtp(_servers.Iis.Host, "user", "wrong", false).UploadFile("/denied", lFile));
            Assert.Equal(FtpStatusCode.NotLoggedIn, ((FtpWebResponse)lException.Response).StatusCode);
        }

        [Fact]
        public void egUriSplitsRootAndPath() {
            // Root keeps the scheme, host and port, while AbsolutePath drops the leading slash; a
            // URI with no path must throw.
            egUri lUri = new egUri("ftp://host:21/dir/file.txt");
            Assert.Equal("ftp://host:21", lUri.Root);
            Assert.Equal("dir/file.txt", lUri.AbsolutePath);
            Assert.ThrowsAny<Exception>(() => new egUri("ftp://host:21"));
        }
    }
}
