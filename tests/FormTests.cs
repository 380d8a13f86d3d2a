/*
 * Drives the main window in-process through its buttons and its drop handler, and checks the list
 * view rows and the spreadsheets the program writes, read back with NPOI. Archives supplies the
 * zip files and Dialogs answers each message box and file dialog the program opens. Dialogs is
 * created after the form is shown, and its queue must list file names in the order the clicks open
 * file dialogs. xUnit makes a new class instance for each test, so every test writes into its own
 * archive folder.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Xunit;

namespace WindowsFormsApp1.Tests
{
    public class FormTests
    {
        /// <summary>
        /// These titles are expected twice: as the list view's column headers and as the first row
        /// of the exported sheet.
        /// </summary>
        static readonly string[] Titles = new[] { "账号", "姓名", "性别", "学校", "团队", "成绩", "时长", "实训报告" };
        readonly Archives archives = new Archives();

        /// <summary>
        /// The form is shown, not only constructed, so its buttons are visible when PerformClick is
        /// called on them.
        /// </summary>
        static Form1 Show()
        {
            Form1 form = new Form1();
            form.Show();
            return form;
        }

        static ListView List(Form1 form)
        {
            return (ListView)form.Controls["listView1"];
        }

        static void Click(Form1 form, string button)
        {
            ((Button)form.Controls[button]).PerformClick();
        }

        /// <summary>
        /// Joins paths the way a multi-select file name box takes them: Quoted("a", "b") gives "a"
        /// and "b", each in double quotes, with one space between them.
        /// </summary>
        static string Quoted(params string[] paths)
        {
            return string.Join(" ", paths.Select(path => "\"" + path + "\""));
        }

        /// <summary>
        /// XSSFWorkbook reads the whole stream into memory, so the sheet stays usable after the
        /// file is closed.
        /// </summary>
        static ISheet ReadSheet(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            {
                return new XSSFWorkbook(stream).GetSheetAt(0);
            }
        }

        /// <summary>
        /// The real entry point runs the message loop and blocks. The timer is started first so it
        /// can inspect the window and close it, which lets Invoke return.
        /// </summary>
        [Fact]
        public void StartWithoutArgumentsShowsTheMainWindow()
        {
            string title = null;
            List<string> columns = null, buttons = null;
            using (Timer timer = new Timer { Interval = 200 })
            {
                timer.Tick += (sender, e) =>
                {
                    // Stopping first makes the handler run only once.
                    timer.Stop();
                    // Single also checks that exactly one Form1 is open.
                    Form form = Application.OpenForms.Cast<Form>().Single(f => f is Form1);
                    title = form.Text;
                    columns = List((Form1)form).Columns.Cast<ColumnHeader>().Select(c => c.Text).ToList();
                    buttons = form.Controls.OfType<Button>().Select(b => b.Text).OrderBy(t => t).ToList();
                    form.Close();
                };
                timer.Start();
                typeof(Form1).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] });
            }

            Assert.Equal("BFEvaluateKey", title);
            Assert.Equal(Titles, columns);
            Assert.Equal(new[] { "打开", "导出Excel表格", "生成解密失败表" }.OrderBy(t => t), buttons);
        }

        /// <summary>
        /// Two readable archives are mixed with three bad ones: plain text, an empty zip, and a zip
        /// holding only the report.
        /// </summary>
        [Fact]
        public void OpenAddsARowPerGoodArchiveAndReportsTheBadOnes()
        {
            string first = archives.Student("a.bfd", "stu001");
            string second = archives.Student("b.bfd", "stu002");
            string notZip = archives.NotZip("bad.bfd");
            string empty = archives.Make("empty.bfd");
            string noTxt = archives.Make("notxt.bfd", "实训报告.docx", "x");

            // All five paths go into one file name, so a single open dialog selects them all.
            using (Form1 form = Show())
            using (Dialogs dialogs = new Dialogs(Quoted(first, notZip, second, empty, noTxt)))
            {
                Click(form, "button1");

                ListView list = List(form);
                // Only the two good archives produce rows, and they keep their selection order
                // even with bad archives between them.
                Assert.Equal(2, list.Items.Count);
                Assert.Equal(new[] { "stu001", "张三", "男", "第一中学", "一队", "95", "30分钟", "" },
                    list.Items[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text));
                Assert.Equal("stu002", list.Items[1].Text);
                Assert.Equal(2, list.Controls.OfType<Button>().Count());
                // Each archive is extracted beside it into a folder named after it without the
                // extension, so a.bfd becomes folder a.
                Assert.True(File.Exists(Path.Combine(archives.Folder, "a", "实训报告.docx")));
                // Failure messages use that same folder path. An empty zip gets prefix "0"; the
                // other two failures get "1".
                Assert.Contains("0" + Path.Combine(archives.Folder, "empty") + "文件损坏,解密失败", dialogs.Messages);
                Assert.Contains("1" + Path.Combine(archives.Folder, "notxt") + "文件损坏,解密失败", dialogs.Messages);
                Assert.Contains("1" + Path.Combine(archives.Folder, "bad") + "文件损坏,解密失败", dialogs.Messages);
            }
        }

        /// <summary>
        /// listView1_DragDrop is private, so it is called through reflection with a FileDrop
        /// payload holding one path.
        /// </summary>
        [Fact]
        public void DroppedArchiveAddsItsRow()
        {
            string path = archives.Student("d.bfd", "stu003");
            using (Form1 form = Show())
            {
                DragEventArgs drop = new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { path }), 0, 0, 0, DragDropEffects.Link, DragDropEffects.Link);
                typeof(Form1).GetMethod("listView1_DragDrop", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .Invoke(form, new object[] { List(form), drop });

                Assert.Equal("stu003", List(form).Items.Cast<ListViewItem>().Single().Text);
            }
        }

        [Fact]
        public void ExportListWritesTitlesRowsAndLinksToEachRowsReport()
        {
            // This archive has student info but no report, and the sheet must not show it.
            string noDocx = archives.Make("nodocx.bfd", "学生信息.txt", Archives.Info("stu000"));
            string first = archives.Student("s1.bfd", "stu001");
            string second = archives.Student("g.bfd", "stu002");
            string emptyList = Path.Combine(archives.Folder, "empty.xlsx");
            string xlsx = Path.Combine(archives.Folder, "list.xlsx");

            using (Form1 form = Show())
            using (Dialogs dialogs = new Dialogs(emptyList, Quoted(noDocx, first, second), xlsx))
            {
                Click(form, "button2");
                Assert.False(File.Exists(emptyList));

                Click(form, "button1");
                Click(form, "button2");
                Assert.Equal("导出成功", dialogs.Messages.Last());
            }

            ISheet sheet = ReadSheet(xlsx);
            Assert.Equal(Titles,
                sheet.GetRow(0).Cells.Select(c => c.StringCellValue));
            // LastRowNum is zero-based, so 2 means the title row plus the two student rows.
            Assert.Equal(2, sheet.LastRowNum);
            string[] accounts = { "stu001", "stu002" };
            string[] folders = { "s1", "g" };
            for (int i = 0; i < 2; i++)
            {
                IRow row = sheet.GetRow(i + 1);
                Assert.Equal(new[] { accounts[i], "张三", "男", "第一中学", "一队", "95", "30分钟", "打开报告" },
                    row.Cells.Select(c => c.StringCellValue));
                // The report cell links to the docx extracted into the folder named after each
                // archive.
                Assert.Equal(Path.Combine(archives.Folder, folders[i], "实训报告.docx"), row.GetCell(7).Hyperlink.Address);
            }
        }

        /// <summary>
        /// A check on the failure sheet, made before and after two bad archives are opened.
        /// </summary>
        [Fact]
        public void FailedListSaysNoneOrListsTheFailedArchives()
        {
            string notZip = archives.NotZip("bad.bfd");
            string noTxt = archives.Make("notxt.bfd", "实训报告.docx", "x");
            string xlsx = Path.Combine(archives.Folder, "failed.xlsx");

            using (Form1 form = Show())
            using (Dialogs dialogs = new Dialogs(Quoted(notZip, noTxt), xlsx))
            {
                // With nothing failed, only a message appears and no save dialog opens, so the
                // first queued name stays for the open dialog.
                Click(form, "button3");
                Assert.Equal("没有解密失败文件", dialogs.Messages.Single());

                Click(form, "button1");
                Click(form, "button3");
                Assert.Equal("生成成功,请自行打开", dialogs.Messages.Last());
            }

            ISheet sheet = ReadSheet(xlsx);
            // The sheet holds a header cell, then each failed archive's full path in selection
            // order.
            Assert.Equal(new[] { "失败文件", notZip, noTxt },
                Enumerable.Range(0, 3).Select(i => sheet.GetRow(i).GetCell(0).StringCellValue));
        }
    }
}
