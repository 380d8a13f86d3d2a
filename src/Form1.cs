/*
 * Imports evaluation archives, shows one row per student and exports the list to Excel. Archives
 * come from the open dialog or by dropping files on the list, and each one goes through the
 * instance UnSecurity. It unzips the archive with IOUtil.UnZip into a folder next to it, fills a
 * row from the extracted .txt, and adds a button that opens the extracted .docx. For each row it
 * keeps the archive's extracted paths in unSecPaths, and it records archives that fail in
 * failDataList. button2 and button3 write these to .xlsx files with NPOI. The static UnSecurity,
 * reached through the two-argument constructor, extracts to a temp folder, moves the extracted
 * .json to a given path and writes error JSON on failure.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows.Forms;
using ICSharpCode.SharpZipLib.Zip;

using NPOI.HSSF.UserModel;
using NPOI.HSSF.Util;

using NPOI.XSSF.UserModel;
using NPOI.SS.UserModel;

namespace WindowsFormsApp1
{
    public class Form1 : Form
    {
        /// <summary>
        /// One entry per archive that produced a row, in row order. DoExport reads entry i for list
        /// row i, so an entry is removed whenever its archive adds no row.
        /// </summary>
        List<List<string>> unSecPaths = new List<List<string>>(); // 接收list文件
        /// <summary>
        /// Filled only by the static UnSecurity, both after a normal unzip and after the retry that
        /// follows an exception.
        /// </summary>
        static List<List<string>> unSecPathsStatic = new List<List<string>>(); // 接收list文件
        /// <summary>
        /// Folder of the last file picked in the open dialog. While it is null the dialog starts on
        /// the Desktop.
        /// </summary>
        private string prevPath;
        /// <summary>
        /// Source archive paths that extracted nothing or had no .txt. button3 exports them.
        /// </summary>
        List<string> failDataList = new List<string>();

        public Form1()
        {
            InitializeComponent();
            this.listView1.AllowDrop = true;
        }
        /// <summary>
        /// Skips InitializeComponent, so no controls exist. Building the form only runs the static
        /// extract-and-write-JSON path.
        /// </summary>
        public Form1(String path, string jsonPath)
        {
            UnSecurity(path, jsonPath);
        }


        /// <summary>
        /// Adds an eight-column row whose last cell is left empty and covered by a button. Each
        /// button captures its own docxPath, so it opens that archive's report through the shell's
        /// default handler.
        /// </summary>
        private void Add2ListBox(string Account, string Name, string Sex, string School, string Team, string Score, string TimeLength, string docxPath)
        {
            ListViewItem lvi = new ListViewItem(new string[] {
                                               Account,
                                               Name,
                                               Sex,
                                               School,
                                               Team,
                                               Score,
                                               TimeLength,
                                               ""
                                               });
            this.listView1.Items.Add(lvi);

            // 添加按钮
            Button btn = new Button();
            //数据展示的按钮
            btn.Visible = true;
            btn.Text = "生成实训报告";
            btn.Click += (sender, e) => //'匿名委托
            {
                Process.Start(docxPath);
            };
            this.listView1.Controls.Add(btn);
            // Subitem bounds are read after the item is in listView1, so the button lands on the
            // report column of this row.
            btn.Size = new Size(lvi.SubItems[7].Bounds.Width, lvi.SubItems[7].Bounds.Height);
            btn.Location = lvi.SubItems[7].Bounds.Location;
        }


        private void listBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            ImageList imlist = new ImageList();
            // In Details view the small image list's height sets the row height, so 20-pixel rows
            // leave room for the per-row buttons.
            imlist.ImageSize = new Size(10, 20);
            this.listView1.SmallImageList = imlist;
        }

        private void button_Click(object sender, EventArgs e)
        {
        }

        private void listView1_DragDrop(object sender, DragEventArgs e)
        {
            // FileDrop yields full paths. Unlike the open dialog, no .bfd filter applies here, so
            // any dropped file is tried.
            var files = (string[])e.Data.GetData(DataFormats.FileDrop);
            foreach (var path in files)
            {
                UnSecurity(path);
            }
        }

        private void listView1_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // File drops are accepted with the Link effect. Anything else gets None, so
                // DragDrop does not fire for it.
                e.Effect = DragDropEffects.Link;
            }
            else
            {
                e.Effect = DragDropEffects.None;
            }
        }


        private void button1_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                String desk = System.Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                ofd.InitialDirectory = (prevPath==null)?desk:prevPath;

                ofd.Filter = "评测文件|*.bfd";
                ofd.Multiselect = true;
                if (ofd.ShowDialog() == DialogResult.OK)
                {
                    var paths = ofd.FileNames;
                    // FileName is the first selected file. All files picked in one dialog share
                    // its folder.
                    prevPath = Path.GetDirectoryName(ofd.FileName);
                    for (int i = 0; i < paths.Length; i++)
                    {
                        UnSecurity(paths[i]);
                    }

                }
            }
        }

        private void UnSecurity(string pathItem)
        {
            string txtPath = null;
            string docxPath = null;
            // ChangeExtension with "" leaves a trailing dot, which Substring cuts off. For
            // example, "C:\a\x.bfd" becomes "C:\a\x." and then "C:\a\x".
            string destPath = Path.ChangeExtension(pathItem, "").Substring(0, Path.ChangeExtension(pathItem, "").Length - 1);
            List<string> tempPathList = new List<string>();
            // Sets SharpZipLib's process-wide default code page to GBK, so entry names are decoded
            // as GBK for this and every later unzip.
            ZipConstants.DefaultCodePage = Encoding.GetEncoding("gbk").CodePage;
            try
            {
                tempPathList = IOUtil.UnZip(pathItem, destPath, true);
                if (tempPathList.Count == 0)
                {
                    // The "0" prefix marks an archive that extracted nothing. The "1" prefix below
                    // marks one with no .txt.
                    MessageBox.Show("0" + destPath + "文件损坏,解密失败");
                    failDataList.Add(pathItem);
                    return;
                }

                unSecPaths.Add(tempPathList); // 应该记录之前的路径
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            // 获取文件分析，决定后续的行为
            foreach (string path in tempPathList)
            {
                // Plain substring tests, where the last match wins. For example, "a.txt.bak" would
                // also count as the .txt.
                if (path.Contains(".txt"))
                {
                    txtPath = path;
                }

                if (path.Contains(".docx"))
                {
                    docxPath = path;
                }
            }
            if (txtPath == null)
            {
                MessageBox.Show("1" + destPath + "文件损坏,解密失败");
                unSecPaths.Remove(tempPathList);
                failDataList.Add(pathItem);
                return;
            }

            // 插入列表内
            if (txtPath != null && docxPath != null)
            {
                // The first seven lines fill, in order: account, name, sex, school, team, score
                // and time length.
                string[] infos = File.ReadAllLines(txtPath);
                Add2ListBox(infos[0], infos[1], infos[2], infos[3], infos[4], infos[5], infos[6], docxPath);
            }
            else
            {
                // No docx, no row: the archive leaves unSecPaths as well.
                unSecPaths.Remove(tempPathList);
            }
        }


        // 静态方法
        public static void UnSecurity(string pathItem, string jsonDestPath)
        {
            // 创建临时目录保持解密结果
            string tempDest = Path.Combine(Path.GetTempPath(), System.Guid.NewGuid().ToString());
            // Each call extracts into a new GUID-named folder under the temp path, so repeated
            // runs never share files.
            List<string> tempPathList = new List<string>(); // 解密后文件的路径

            ZipConstants.DefaultCodePage = Encoding.GetEncoding("gbk").CodePage;

            try
            {
                // If the unzip with true throws, ErrorToJson writes the error JSON, and the unzip
                // is retried with false. Processing then continues, because Application.Exit
                // returns to the caller.
                tempPathList = IOUtil.UnZip(pathItem, tempDest, true);
                unSecPathsStatic.Add(tempPathList); // 应该记录之前的路径
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                ErrorToJson(jsonDestPath, ex);

                // 忽略异常，继续获取文件
                tempPathList = IOUtil.UnZip(pathItem, tempDest, false);
                unSecPathsStatic.Add(tempPathList);
            }

            // 获取json文件的路径
            string jsonSourcePath = null;
            // 写入code
            if (tempPathList.Count == 0)
            {
                // An empty extraction writes error 1007 and returns at once, before the
                // temp-folder cleanup and exit at the end.
                string outputcode = "{ \"data\":{ \"basescore\":\"0\",\"errorid\":1007,\"remark\":\"待评分工程文件不识别\"}}";

                File.WriteAllText(jsonDestPath, outputcode, Encoding.UTF8);
                return;
            }

            // Files whose path contains ".json" are kept and all others are deleted. If several
            // match, the last one is the one moved.
            foreach (string path in tempPathList)
            {
                if (path.Contains(".json"))
                {
                    jsonSourcePath = path;
                }
                // 维护json,docx文档中的删除
                else
                {
                    File.Delete(path);
                }
            }

            // 覆盖或者copy后update.
            try
            {
                // File.Move throws when the destination exists, so an old result is deleted first.
                if (File.Exists(jsonDestPath))
                {
                    File.Delete(jsonDestPath);
                    File.Move(jsonSourcePath, jsonDestPath);
                }
                else
                {
                    File.Move(jsonSourcePath,jsonDestPath);
                }
            } catch (Exception ex)
            {
                // With no .json extracted, jsonSourcePath is null and File.Move throws. The error
                // JSON written next then takes the place of the deleted old result.
                Console.WriteLine("The process failed: {0}", ex.ToString());

                // 保存解密错误信息
                ErrorToJson(jsonDestPath, ex);
            }
            // 为了解决进程不结束的问题，需要主动结束资源.
            Directory.Delete(tempDest, true);

            Application.Exit();

        }


        /// <summary>
        /// Overwrites jsonDestPath with error 1007 and the exception message as remark.
        /// Application.Exit returns, so each caller keeps running after this.
        /// </summary>
        private static void ErrorToJson(string jsonDestPath, Exception ex)
        {
            // The exception message is escaped as a JSON string.
            string outputcode = string.Format("{{ \"data\":{{ \"basescore\":\"0\",\"errorid\":1007,\"remark\":\"{0}\"}}}}", System.Web.HttpUtility.JavaScriptStringEncode(ex.Message));

            File.WriteAllText(jsonDestPath, outputcode, Encoding.UTF8);

            Application.Exit();
        }


        private void listView1_SelectedIndexChanged(object sender, EventArgs e)
        {
        }


        /// <summary>
        /// 导出列表
        /// </summary>
        /// <param name="listView"></param>
        /// <param name="strFileName"></param>
        private void DoExport(ListView listView, string strFileName)
        {
            // 失败时资源的释放～
            int rowNum = listView.Items.Count;
            // Taken from the first row. Rows from Add2ListBox have eight subitems.
            int columnNum = rowNum > 0 ? listView.Items[0].SubItems.Count : 0;
            int rowIndex = 0;
            if (rowNum == 0 || string.IsNullOrEmpty(strFileName))
            {
                return;
            }
            if (rowNum > 0)
            {
                XSSFWorkbook workbook = new XSSFWorkbook();
                XSSFSheet sheet = (XSSFSheet)workbook.CreateSheet();

                //添加标题
                IRow row = sheet.CreateRow(0);
                // The header row copies the ListView column captions, one cell per column.
                foreach (ColumnHeader column in listView.Columns)
                {
                    row.CreateCell(rowIndex).SetCellValue(column.Text);
                    rowIndex++;
                }

                //添加列表中的数据
                for (int i = 0; i < rowNum; i++) // i行数
                {
                    // Data rows start at sheet row 1, below the header.
                    IRow row_1 = sheet.CreateRow(i + 1);
                    
                    for (int j = 0; j < columnNum; j++)
                    {
                        // Column 7 holds only the overlaid button, and its text is empty. The
                        // sheet gets a "打开报告" cell linking to the .docx instead.
                        if (j == 7)
                        {
                            ICell cell = row_1.CreateCell(j);
                            cell.SetCellValue("打开报告");
                            XSSFHyperlink link = new XSSFHyperlink(HyperlinkType.Unknown);

                            // The link points to the row's docx, picked as UnSecurity picks it. A
                            // row with no paths gets no link and no style.
                            if (unSecPaths[i].Count > 0){
                                // If no path contains ".docx", FindLast returns null and the link
                                // has no address.
                                link.Address = unSecPaths[i].FindLast(path => path.Contains(".docx"));
                            } else
                            {
                                // The index shown is zero-based. continue skips only this cell's
                                // link and style, and the cell keeps its text.
                                MessageBox.Show("第" + i.ToString() + "条数据不合法");
                                continue;
                            }
                            

                            cell.Hyperlink = link;

                            //样式
                            IFont font = workbook.CreateFont();
                            font.IsItalic = true;
                            font.IsBold = true;
                            font.Underline = FontUnderlineType.Single;
                            // NPOI font height is in twentieths of a point, so 0xbe (190) is 9.5
                            // points.
                            font.FontHeight = 0xbe;
                            font.Color = HSSFColor.Blue.Index;
                            ICellStyle cs = workbook.CreateCellStyle();
                            cs.SetFont(font);
                            cell.CellStyle = cs;
                        }
                        else
                        {
                            row_1.CreateCell(j).SetCellValue(listView.Items[i].SubItems[j].Text);
                        }
                    }
                }

                try
                {
                    //写入流
                    using (FileStream stream = new FileStream(strFileName, FileMode.Create, FileAccess.Write))
                    {
                        // The workbook is written and closed while the stream is open. The using
                        // block then disposes the stream.
                        workbook.Write(stream);
                        workbook.Close();
                    }
                    MessageBox.Show("导出成功");
                }
                catch (Exception)
                {
                    workbook.Close(); // 文件打开时导出文档异常，不影响执行代码，最好关闭即可，不反馈信息
                }
            }
        }
        /// <summary>
        /// Opens a save dialog with a default name and .xlsx type, then exports listView1 to the
        /// chosen path.
        /// </summary>
        private void button2_Click(object sender, EventArgs e)
        {
            string file = string.Empty;
            SaveFileDialog sfd = new SaveFileDialog();
            sfd.Filter = "导出excel表格|*.xlsx";
            sfd.FileName = "实训报告汇总表格";
            sfd.DefaultExt = "xlsx";
            if (sfd.ShowDialog() == DialogResult.OK)
            {
                file = sfd.FileName;
                DoExport(this.listView1, file);
            }
        }

        private void button3_Click(object sender, EventArgs e)
        {
            // Returns with a message when nothing has failed. The save dialog opens only when
            // there are entries.
            if (failDataList.Count == 0 || failDataList == null)
            {
                MessageBox.Show("没有解密失败文件");
                return;
            }   

            string file = string.Empty;
            SaveFileDialog sfd = new SaveFileDialog();
            sfd.Filter = "解密失败文件列表|*.xlsx";
            sfd.FileName = "解密失败文件表";
            sfd.DefaultExt = "xlsx";
            if (sfd.ShowDialog() == DialogResult.OK)
            {
                file = sfd.FileName;
            } else
            {
                return;
            }


            // rowNum is at least 1 here, because the empty case returned above.
            int rowNum = failDataList.Count;
            if (rowNum > 0)
            {
                XSSFWorkbook workbook = new XSSFWorkbook();
                XSSFSheet sheet = (XSSFSheet)workbook.CreateSheet();
                //添加标题
                IRow row = sheet.CreateRow(0);
                row.CreateCell(0).SetCellValue("失败文件");
                for (int i = 0; i < rowNum; i++) // i行数
                {
                    // One row per failed path, placed under the "失败文件" header in column 0.
                    IRow row_1 = sheet.CreateRow(i + 1);
                    row_1.CreateCell(0).SetCellValue(failDataList[i]);
                }

                try
                {
                    //写入流
                    using (FileStream stream = new FileStream(file, FileMode.Create, FileAccess.Write))
                    {
                        workbook.Write(stream);
                        workbook.Close();
                    }
                    MessageBox.Show("生成成功,请自行打开");
                }
                catch (Exception)
                {
                    workbook.Close(); // 文件打开时导出文档异常，不影响执行代码，最好关闭即可，不反馈信息
                }
            }
        }



        /// <summary>
        /// Disposes the designer container when there is one, then the form itself.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region 窗体设计器生成的代码

        /// <summary>
        /// 设计器支持所需的方法 - 不要
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.listView1 = new System.Windows.Forms.ListView();
            this.account = new System.Windows.Forms.ColumnHeader();
            this.name = new System.Windows.Forms.ColumnHeader();
            this.sex = new System.Windows.Forms.ColumnHeader();
            this.school = new System.Windows.Forms.ColumnHeader();
            this.team = new System.Windows.Forms.ColumnHeader();
            this.score = new System.Windows.Forms.ColumnHeader();
            this.timelenght = new System.Windows.Forms.ColumnHeader();
            this.report = new System.Windows.Forms.ColumnHeader();
            this.button1 = new System.Windows.Forms.Button();
            this.button2 = new System.Windows.Forms.Button();
            this.button3 = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // listView1
            // 
            this.listView1.AllowDrop = true;
            this.listView1.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.account,
            this.name,
            this.sex,
            this.school,
            this.team,
            this.score,
            this.timelenght,
            this.report});
            this.listView1.HideSelection = false;
            this.listView1.Location = new System.Drawing.Point(12, 74);
            this.listView1.Name = "listView1";
            this.listView1.Size = new System.Drawing.Size(776, 364);
            this.listView1.TabIndex = 0;
            this.listView1.UseCompatibleStateImageBehavior = false;
            this.listView1.View = System.Windows.Forms.View.Details;
            this.listView1.SelectedIndexChanged += new System.EventHandler(this.listView1_SelectedIndexChanged);
            this.listView1.DragDrop += new System.Windows.Forms.DragEventHandler(this.listView1_DragDrop);
            this.listView1.DragEnter += new System.Windows.Forms.DragEventHandler(this.listView1_DragEnter);
            // 
            // account
            // 
            this.account.Text = "账号";
            this.account.Width = 111;
            // 
            // name
            // 
            this.name.Text = "姓名";
            // 
            // sex
            // 
            this.sex.Text = "性别";
            // 
            // school
            // 
            this.school.Text = "学校";
            this.school.Width = 146;
            // 
            // team
            // 
            this.team.Text = "团队";
            this.team.Width = 159;
            // 
            // score
            // 
            this.score.Text = "成绩";
            // 
            // timelenght
            // 
            this.timelenght.Text = "时长";
            // 
            // report
            // 
            this.report.Text = "实训报告";
            this.report.Width = 116;
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(44, 13);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(75, 23);
            this.button1.TabIndex = 1;
            this.button1.Text = "打开";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // button2
            // 
            this.button2.Location = new System.Drawing.Point(164, 13);
            this.button2.Name = "button2";
            this.button2.Size = new System.Drawing.Size(107, 23);
            this.button2.TabIndex = 2;
            this.button2.Text = "导出Excel表格";
            this.button2.UseVisualStyleBackColor = true;
            this.button2.Click += new System.EventHandler(this.button2_Click);
            // 
            // button3
            // 
            this.button3.Location = new System.Drawing.Point(318, 13);
            this.button3.Name = "button3";
            this.button3.Size = new System.Drawing.Size(107, 23);
            this.button3.TabIndex = 3;
            this.button3.Text = "生成解密失败表";
            this.button3.UseVisualStyleBackColor = true;
            this.button3.Click += new System.EventHandler(this.button3_Click);
            // 
            // Form1
            // 
            this.AllowDrop = true;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Controls.Add(this.button3);
            this.Controls.Add(this.button2);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.listView1);
            this.Name = "Form1";
            this.Text = "BFEvaluateKey";
            this.Load += new System.EventHandler(this.Form1_Load);
            this.ResumeLayout(false);
        }



        #endregion

        /// <summary>
        /// InitializeComponent never assigns this, so it stays null and Dispose skips it.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.ListView listView1;
        private System.Windows.Forms.ColumnHeader account;
        private System.Windows.Forms.ColumnHeader name;
        private System.Windows.Forms.ColumnHeader sex;
        private System.Windows.Forms.ColumnHeader school;
        private System.Windows.Forms.ColumnHeader team;
        private System.Windows.Forms.ColumnHeader score;
        private System.Windows.Forms.ColumnHeader timelenght;
        private System.Windows.Forms.ColumnHeader report;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.Button button2;
        private System.Windows.Forms.Button button3;
    }
}
