/*
 * Tests the loader as a whole run and in its parts, against temporary folders and a local HTTP
 * server. Prepare points Logic.downloadUrl at one folder that stands for the update server and
 * Logic.basePath at another, so downloads go over file URLs. WaitForDownloads and ReadDownloaded
 * then wait for HtmlUtils' clients to finish and for the files to hold their text. The tests
 * overwrite Logic's static fields, so parallel runs are turned off for the assembly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using JavaLoaderF.src;
using Newtonsoft.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JavaLoaderF.Tests
{
    public class LoaderTests
    {
        /// <summary>
        /// Ends the path with a slash because callers join it to names by plain concatenation.
        /// </summary>
        static string NewFolder()
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()) + "/";
            Directory.CreateDirectory(path);
            return path;
        }

        static string Crc(string text)
        {
            // The "x2" format gives lowercase hex padded only to two digits, so a checksum of 0
            // becomes "00", not eight zeros.
            return new Crc32().ComputeChecksum(Encoding.UTF8.GetBytes(text)).ToString("x2");
        }

        static void WriteFiles(string root, Dictionary<string, string> files)
        {
            foreach (var file in files)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(root + file.Key));
                File.WriteAllText(root + file.Key, file.Value);
            }
        }

        /// <summary>
        /// A folder stands for the update server, another for basePath; both hold the given files.
        /// </summary>
        static string Prepare(Dictionary<string, string> serverFiles, Dictionary<string, string> localFiles)
        {
            string server = NewFolder();
            Logic.downloadUrl = new Uri(server).AbsoluteUri;
            Logic.basePath = NewFolder();
            WriteFiles(server, serverFiles);
            WriteFiles(Logic.basePath, localFiles);
            return server;
        }

        static void WaitForDownloads()
        {
            // Passes once every client reports 100 percent, and at once if no client is listed.
            // The lock keeps the list from changing during the loop.
            Logic.WaitBeforeTrue((object _) =>
            {
                lock (HtmlUtils.clients)
                {
                    foreach (ZWebClient client in HtmlUtils.clients)
                    {
                        if (client.percents != 100.0)
                        {
                            return false;
                        }
                    }
                    return true;
                }
            }, 100);
        }

        /// <summary>
        /// WebClient reports 100 percent a moment before it closes the file: read it once it holds the expected text.
        /// </summary>
        static string ReadDownloaded(string name, string expected)
        {
            string text = null;
            // Tries up to 50 times at 100 ms, about 5 seconds, and returns the last text read, or
            // null if the file could never be read.
            for (int i = 0; i < 50 && text != expected; i++)
            {
                Thread.Sleep(100);
                try { text = File.ReadAllText(Logic.basePath + name); } catch (IOException) { }
            }
            return text;
        }

        [Fact]
        public void LoaderSyncsJavaAndLauncherThenStartsIt()
        {
            string argsFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // A fake java that writes its command-line arguments to argsFile, so the test can
            // check how the loader started it.
            string java = "#!/bin/sh\necho \"$@\" > " + argsFile + "\n";
            var files = new Dictionary<string, string>
            {
                ["jre/bin/java"] = java, ["jre/lib/rt.jar"] = "runtime classes", ["launcher.jar"] = "launcher"
            };
            var jre = new Dictionary<string, string> { ["jre/bin/java"] = Crc(java), ["jre/lib/rt.jar"] = Crc("runtime classes") };
            // Only jre/bin/java is present locally and matches, so rt.jar and launcher.jar must be
            // downloaded.
            string server = Prepare(files, new Dictionary<string, string> { ["jre/bin/java"] = java });
            File.WriteAllText(server + "generated.json", JsonConvert.SerializeObject(new JsonConfig
            {
                version = "16", java64 = jre, java32 = jre, launcher = "launcher.jar@" + Crc("launcher")
            }));
            // WriteAllText does not set the execute bit, and the loader has to run this script.
            Process.Start("chmod", "+x " + Logic.basePath + "jre/bin/java").WaitForExit();
            // A stale copy next to the entry assembly. The loader is expected to delete it.
            string oldFile = Assembly.GetEntryAssembly().Location + "old";
            File.WriteAllText(oldFile, "stale loader");

            var backgrounds = new List<Image>();
            Logic.form = new MainForm();
            Logic.form.BackgroundImageChanged += (sender, e) => backgrounds.Add(Logic.form.BackgroundImage);
            // Application.Run blocks until the form closes, so the checks below run only after
            // that.
            Application.Run(Logic.form);

            Logic.WaitBeforeTrue((object _) => File.Exists(argsFile) && File.ReadAllText(argsFile).Length > 0, 100);
            Assert.Equal("-jar " + Logic.basePath + "launcher.jar\n", File.ReadAllText(argsFile));
            Assert.Equal("runtime classes", File.ReadAllText(Logic.basePath + "jre/lib/rt.jar"));
            Assert.Equal("launcher", File.ReadAllText(Logic.basePath + "launcher.jar"));
            Assert.False(File.Exists(oldFile));
            // The last image is still set as the form's background. Every earlier one must have
            // been disposed, because reading Width on a disposed Image throws ArgumentException.
            backgrounds.RemoveAt(backgrounds.Count - 1);
            Assert.All(backgrounds, old => Assert.Throws<ArgumentException>(() => old.Width));
        }

        [Fact]
        public void CheckCRC32ComparesLowercaseHex()
        {
            // cbf43926 is the standard CRC-32 check value of "123456789". Uppercase input must
            // match too.
            Assert.True(CRC32Utils.CheckCRC32(Encoding.ASCII.GetBytes("123456789"), "cbf43926"));
            Assert.True(CRC32Utils.CheckCRC32(Encoding.ASCII.GetBytes("123456789"), "CBF43926"));
            Assert.False(CRC32Utils.CheckCRC32(Encoding.ASCII.GetBytes("123456780"), "cbf43926"));
            // The empty input's checksum, 0, matches both "0" and "00".
            Assert.True(CRC32Utils.CheckCRC32(new byte[0], "0"));
            Assert.True(CRC32Utils.CheckCRC32(new byte[0], "00"));
            Assert.False(CRC32Utils.CheckCRC32(new byte[0], "cbf43926"));
        }

        [Fact]
        public void CheckFilesDownloadsOnlyMismatchedAndMissingFiles()
        {
            // "same" is expected with the local hash, so the local copy stays even though the
            // server's differs. "changed" expects the server's hash, so the old local copy is
            // replaced. "a/b/missing" also needs its folders created.
            Prepare(new Dictionary<string, string> { ["same"] = "server copy", ["changed"] = "new", ["a/b/missing"] = "added" },
                new Dictionary<string, string> { ["same"] = "local copy", ["changed"] = "old" });

            Logic.CheckFiles(new Dictionary<string, string>
            {
                ["same"] = Crc("local copy"), ["changed"] = Crc("new"), ["a/b/missing"] = Crc("added")
            }, "");
            WaitForDownloads();

            Assert.Equal("local copy", ReadDownloaded("same", "local copy"));
            Assert.Equal("new", ReadDownloaded("changed", "new"));
            Assert.Equal("added", ReadDownloaded("a/b/missing", "added"));
        }

        [Fact]
        public void GetLinksReturnsEveryLinkOfALine()
        {
            // Binding to port 0 gets a free port from the system. The listener is stopped so
            // HttpListener can use that port.
            TcpListener port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/";
            port.Stop();
            HttpListener server = new HttpListener();
            server.Prefixes.Add(url);
            server.Start();
            // Answers a single request with two links on one line. Both must be returned, not just
            // the first.
            server.BeginGetContext(result =>
            {
                HttpListenerResponse response = server.EndGetContext(result).Response;
                byte[] page = Encoding.UTF8.GetBytes("<a href=\"a.jar\">A</a> <a href=\"b.jar\">B</a>\n");
                response.OutputStream.Write(page, 0, page.Length);
                response.Close();
            }, null);
            Assert.Equal(new HashSet<string> { "a.jar", "b.jar" }, HtmlUtils.GetLinks(url));
            server.Stop();
        }

        [Fact]
        public void GetPathKeepsNamesInsideBasePath()
        {
            Logic.basePath = NewFolder();
            Assert.Equal(Logic.basePath + "jre/bin/java", Logic.GetPath("jre/bin/java"));
            // A name that climbs out of basePath is rejected.
            Assert.Throws<ArgumentException>(() => Logic.GetPath("../x"));
        }

        [Fact]
        public void RotateBackgroundKeepsSizeAndFillsCorners()
        {
            Bitmap picture = new Bitmap(40, 20);
            using (Graphics gfx = Graphics.FromImage(picture))
            {
                gfx.Clear(Color.Blue);
            }
            // Rotating a 40x20 picture by 45 degrees leaves its corners uncovered. They must keep
            // the original size and take the form's TransparencyKey colour, so they show through
            // on the window.
            Bitmap turned = (Bitmap)Logic.RotateBackground(picture, 45);
            Assert.Equal(picture.Size, turned.Size);
            Assert.Equal(Color.FromArgb(8, 255, 0).ToArgb(), turned.GetPixel(0, 0).ToArgb());
        }
    }
}
