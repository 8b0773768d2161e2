/*
 * Appends timestamped log lines to a daily file under a fixed directory, through a lazily created
 * singleton. Writing happens only if that directory existed when the instance was built; write
 * failures go to the console instead of throwing.
 */
using System;
using System.IO;

namespace ItronLibSahreLog
{
    // 注意，在这个类中使用的log方法不能包含Logger，否则会有递归调用
    public enum LogType
    {
        /// <summary>
        /// Written into each line by name, such as "INFO".
        /// </summary>
        INFO = 0,
        DEBUG = 1,
        ERROR = 2
    }

    class ZLogger
    {
        


        private static ZLogger _instance;
        private static Object logLock;

        private static String filePath;
        private static string baseFileName;
        /// <summary>
        /// Checked once at construction, so a directory created later is not used while this
        /// instance lives.
        /// </summary>
        private static bool filePathExists;

       public static ZLogger getInstance()
        {
            if (_instance == null)
            {
                _instance = new ZLogger();
                logLock = new object();
            }
            return _instance;
        }

        /// <summary>
        /// One file per day, named HCCLIB.&lt;yyyy-MM-dd&gt;.log inside filePath, so a new file
        /// starts when the date changes.
        /// </summary>
        private static string fileName
        {
            get {
                return filePath + baseFileName + "." + System.DateTime.Now.ToString("yyyy-MM-dd") + ".log";
            }
        }


        // 不允许域外初始化
        private ZLogger()
        {
            baseFileName = "HCCLIB";
            filePath = "C:/NORNERIX/PDC/log/";
            filePathExists = Directory.Exists(filePath);
        }


        public void writeLog(string context, LogType logType = LogType.INFO) {
            if (!filePathExists)
            {
                return;
            }

            // hh is the 12-hour clock without AM/PM, so a line reads like "03:15:07 INFO: text"
            // for both morning and afternoon.
            string[] lines = new string[] {  System.DateTime.Now.ToString("hh:mm:ss") + " " + logType.ToString() + ": " + context };
                try
                {
                    File.AppendAllLines(fileName, lines);
                } catch(Exception e)
                {
                    Console.WriteLine("write log failed." + e.ToString());
                } 
        }

    }


}
