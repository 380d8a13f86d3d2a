using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Timers;
using System.Windows.Forms;

namespace WindowsFormsApp1
{
    static class Program
    {
        /// <summary>
        /// Counts the seconds elapsed since the timer started, and is read by TimeOut.
        /// </summary>
        static int count = 0;
        static string jsonPath;
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main(String[] arg)
        {
            Application.EnableVisualStyles();
            // 该方法返回后，Application 类已初始化用于应用程序的默认外观（如果使用）
            Application.SetCompatibleTextRenderingDefault(false);

            #region
            // （目的上）只做一次解密操作，不再加载静态页面
            int argLen = arg.Length;
            // Exactly three arguments select headless mode. arg[0] is the archive and arg[2] is
            // the JSON output, while arg[1] is not read.
            if (argLen == 3)
            {
                jsonPath = arg[2];

                // The timer starts before decryption so that a hung unzip still produces a timeout
                // result.
                OwnTimer();
                
                Form1.UnSecurity(arg[0], arg[2]);
            }
            #endregion

            #region 使用窗口管理
            else {
                Application.Run(new Form1());
            }
            #endregion
        }

        //URLz转义（case:多字节转义）
        public static string UrlEncode(string str)
        {
            StringBuilder builder = new StringBuilder();
            byte[] bytes = Encoding.UTF8.GetBytes(str);
            for (int i = 0; i < bytes.Length; i++)
            {
                // Each byte gives two hex digits, for example "%0a".
                builder.Append("%" + bytes[i].ToString("x2"));
            }
            return builder.ToString();
        }

        public static void OwnTimer()
        {
            System.Timers.Timer timer = new System.Timers.Timer();   //实例化Timer类
            timer.Elapsed += new System.Timers.ElapsedEventHandler(TimeOut);   //到达时间的时候执行事件
            timer.AutoReset = true;   //设置是执行一次（false）还是一直执行(true)
            timer.Enabled = true;     //是否执行System.Timers.Timer.Elapsed事件
            // Ticks come every 1000 ms on a thread-pool thread. With TimeOut's threshold, this
            // gives a 120-second limit.
            timer.Interval = 1000;   //执行间隔时间,单位为毫秒; 这里实际间隔为1秒

            timer.Start();  //启动定时器
        }

        private static void TimeOut(object sender, System.Timers.ElapsedEventArgs e)
        {
            ++count;

            if (count >= 120)
            {
                count = 0;
                // The doubled braces make the remark come out as the literal "{Timeout}", and
                // error code 2001 marks a timeout.
                string outputcode = string.Format("{{ \"data\":{{ \"basescore\":\"0\",\"errorid\":2001,\"remark\":\"{{Timeout}}\"}}}}");

                File.WriteAllText(jsonPath, outputcode, Encoding.UTF8);

                // Exit only stops message loops, and in headless mode none is running, so the
                // process is ended as well, even while it is still blocked in the unzip.
                Application.Exit();
                Environment.Exit(0);
            }

        }
    }
}
