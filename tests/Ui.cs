/*
 * Helpers shared by the UI tests: Dialogs answers Mono's modal dialogs and Archives writes the
 * test zip files. Test parallelization is turned off because these tests share
 * Application.OpenForms and the message loop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WindowsFormsApp1.Tests
{
    /// <summary>
    /// Answers the modal dialogs that the program opens under Mono, from a WinForms timer: a message
    /// box is recorded and closed, a file dialog gets the next file name and is confirmed.
    /// </summary>
    class Dialogs : IDisposable
    {
        public readonly List<string> Messages = new List<string>();
        /// <summary>
        /// Dequeue throws if more file dialogs open than names were given.
        /// </summary>
        readonly Queue<string> fileNames;
        /// <summary>
        /// A WinForms timer ticks on the UI thread, and the modal dialog's own message loop keeps
        /// it ticking.
        /// </summary>
        readonly Timer timer = new Timer { Interval = 100 };

        public Dialogs(params string[] fileNames)
        {
            this.fileNames = new Queue<string>(fileNames);
            timer.Tick += (sender, e) =>
            {
                // The open forms are copied first because closing a form changes
                // Application.OpenForms during the loop.
                foreach (Form form in new ArrayList(Application.OpenForms))
                {
                    // These form types are matched by name and read through private fields, since
                    // the types are not public.
                    if (form.GetType().Name == "MessageBoxForm")
                    {
                        Messages.Add((string)Field(form, "msgbox_text"));
                        form.Close();
                    }
                    else if (form.GetType().Name == "DialogForm")
                    {
                        // The dialog form's owner field holds the file dialog object, whose
                        // private name box and confirm button are then used.
                        object dialog = Field(form, "owner");
                        ((ComboBox)Field(dialog, "fileNameComboBox")).Text = this.fileNames.Dequeue();
                        ((Button)Field(dialog, "openSaveButton")).PerformClick();
                    }
                }
            };
            timer.Start();
        }

        /// <summary>
        /// GetField with NonPublic does not return private fields declared in base classes, so each
        /// base type is searched in turn.
        /// </summary>
        public static object Field(object target, string name)
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
                if (field != null)
                {
                    return field.GetValue(target);
                }
            }
            throw new MissingFieldException(target.GetType().Name, name);
        }

        public void Dispose()
        {
            timer.Dispose();
        }
    }

    /// <summary>Writes small evaluation archives into a fresh folder; entry names are GBK.</summary>
    class Archives
    {
        /// <summary>
        /// A GUID makes a new folder for each instance.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public Archives()
        {
            Directory.CreateDirectory(Folder);
        }

        /// <summary>
        /// Gives seven lines, one for each of the first seven column titles.
        /// </summary>
        public static string Info(string account)
        {
            return string.Join("\n", account, "张三", "男", "第一中学", "一队", "95", "30分钟");
        }

        // entries: name, content, name, content, ...
        public string Make(string fileName, params string[] entries)
        {
            // With no entries this writes an empty but valid zip, which the tests use as an
            // unreadable archive. An odd count runs past the end of entries.
            string path = Path.Combine(Folder, fileName);
            // Entry names are written in GBK; leaveOpen is false, so disposing the zip closes the
            // file.
            using (ZipArchive zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create, false, Encoding.GetEncoding("gbk")))
            {
                for (int i = 0; i < entries.Length; i += 2)
                {
                    using (StreamWriter writer = new StreamWriter(zip.CreateEntry(entries[i]).Open()))
                    {
                        writer.Write(entries[i + 1]);
                    }
                }
            }
            return path;
        }

        public string Student(string fileName, string account)
        {
            // A complete archive: student info, a report and a result JSON carrying the account.
            return Make(fileName, "学生信息.txt", Info(account), "实训报告.docx", "docx of " + account, "结果.json", "{\"account\":\"" + account + "\"}");
        }

        public string NotZip(string fileName)
        {
            string path = Path.Combine(Folder, fileName);
            // Plain text, so opening it as a zip fails.
            File.WriteAllText(path, "not a zip");
            return path;
        }
    }
}
