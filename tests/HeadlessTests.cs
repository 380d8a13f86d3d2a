/*
 * Runs the built executable under mono as a separate process with three arguments, then checks its
 * exit code and the JSON file written to the third argument. TMPDIR points at a per-test folder,
 * so each run can be checked for leftover temporary files. UrlEncode is tested directly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Web.Script.Serialization;
using Xunit;

namespace WindowsFormsApp1.Tests
{
    public class HeadlessTests
    {
        readonly Archives archives = new Archives();
        readonly string tempFolder;

        public HeadlessTests()
        {
            tempFolder = Path.Combine(archives.Folder, "tmp");
            Directory.CreateDirectory(tempFolder);
        }

        // Runs the built program with three arguments, as a calling program does.
        int Run(string archive, string json, int seconds = 60)
        {
            // The second argument is a literal placeholder; only the first and third are checked
            // by these tests.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BFEvaluateKey.exe") + "\" \"" + archive + "\" unused \"" + json + "\"");
            start.UseShellExecute = false;
            start.EnvironmentVariables["TMPDIR"] = tempFolder;
            using (Process process = Process.Start(start))
            {
                // A process that hangs is killed before the assertion fails, so it does not
                // outlive the test.
                bool exited = process.WaitForExit(seconds * 1000);
                if (!exited)
                {
                    process.Kill();
                }
                Assert.True(exited);
                return process.ExitCode;
            }
        }

        /// <summary>
        /// JavaScriptSerializer yields small JSON integers as int, so the error ids can be compared
        /// with int literals.
        /// </summary>
        static Dictionary<string, object> Data(string json)
        {
            var result = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(json));
            return (Dictionary<string, object>)result["data"];
        }

        [Fact]
        public void ThreeArgumentsMoveTheArchivesJsonToTheGivenPath()
        {
            string json = Path.Combine(archives.Folder, "result.json");
            // Content placed there beforehand shows that the file is replaced, not appended to.
            File.WriteAllText(json, "earlier result");

            Assert.Equal(0, Run(archives.Student("s.bfd", "stu001"), json));

            // The output is exactly the archive's 结果.json entry, and the temp folder must be empty
            // afterwards.
            Assert.Equal("{\"account\":\"stu001\"}", File.ReadAllText(json));
            Assert.Empty(Directory.GetFileSystemEntries(tempFolder));
        }

        [Fact]
        public void UnreadableArchiveOrMissingJsonGivesErrorResult()
        {
            string json = Path.Combine(archives.Folder, "result.json");

            // An empty zip still exits with code 0 but reports error 1007.
            Assert.Equal(0, Run(archives.Make("empty.bfd"), json));
            Assert.Equal(1007, Data(json)["errorid"]);
            Assert.Equal("待评分工程文件不识别", Data(json)["remark"]);

            // An archive with info and a report but no 结果.json also gives 1007, with basescore
            // written as the string "0".
            Assert.Equal(0, Run(archives.Make("nojson.bfd", "学生信息.txt", Archives.Info("stu001"), "r.docx", "x"), json));
            Assert.Equal(1007, Data(json)["errorid"]);
            Assert.Equal("0", Data(json)["basescore"]);

            // Here nothing closes the error box of an archive that is no zip, so the run lasts
            // until the 120-s timeout, which must write its result and end the process.
            Assert.Equal(0, Run(archives.NotZip("bad.bfd"), json, 180));
            Assert.Equal(2001, Data(json)["errorid"]);
            Assert.Empty(Directory.GetFileSystemEntries(tempFolder));
        }

        [Fact]
        public void UrlEncodeGivesTwoHexDigitsForEveryUtf8Byte()
        {
            // Every byte is escaped, ASCII included, in lowercase hex: 'a' is 0x61, the newline is
            // 0x0a, and 中 is e4 b8 ad in UTF-8.
            Assert.Equal("%61%0a%e4%b8%ad", Program.UrlEncode("a\n中"));
        }
    }
}
