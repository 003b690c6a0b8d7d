/*
 * Runs at form load as a hidden helper. After a one-second pause it opens two logs and kills every
 * running process named like the updater. It then moves staged copies of two zip library DLLs and
 * the updater from the config folder into the working directory, waiting until each staged file
 * can be opened exclusively before copying and deleting it. Next it reads the main program name
 * from SystemSet.ini and launches that program only when NeedStart in the temporary version INI is
 * "1". Finally it blanks NeedStart and closes the form, and copy failures go through DoFileCopyEx.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace Update2
{
    public partial class Form1:Form
    {
        #region dllimport
        /// <summary>
        /// Win32 profile calls for INI files; here only the NeedStart key of the temporary version
        /// file goes through them, while SystemSet.ini is read through CommonFunction.
        /// </summary>
        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);
        #endregion

        //是否启动客户端
        public bool needStartClient = false;
        //系统参数设置
        public Dictionary<string, Dictionary<string, string>> serversetConfig = new Dictionary<string, Dictionary<string, string>>();
        /// <summary>
        /// Both INI paths come from the working directory at construction time, so they follow the
        /// directory the process was started in, not where the executable lives.
        /// </summary>
        public string ServerSetFile = Directory.GetCurrentDirectory() + "\\config\\SystemSet.ini";
        //临时更新文件
        public string TmpVersionFile = Directory.GetCurrentDirectory() + "\\config\\tmpversion.ini";
        //主程序名称
        public string mainExeName = "CybeRaV2.exe";
        /// <summary>
        /// Only its name without extension is used, to find running updater processes to kill.
        /// </summary>
        public string updExeName = "Update.exe";
        //异常
        private WriteLog exceptionLog;
        //运行
        private WriteLog operationLog;

        public Form1() {
            InitializeComponent();
        }

        private void Form1_Load(object sender, EventArgs e) {
            try {
                
                Thread.Sleep(1000);
                //设置日志保存
                string logpath = System.IO.Directory.GetCurrentDirectory() + "\\Log\\";
                if (!Directory.Exists(logpath)) {
                    Directory.CreateDirectory(logpath);
                }
                string logExceptionFileName = logpath + "\\exceptionLogUpdate2.txt";
                string logOperationFileName = logpath + "\\operationFileUpdate2.txt";
                exceptionLog = new WriteLog(logExceptionFileName, 11);
                operationLog = new WriteLog(logOperationFileName, 11);

                //首先关闭升级程序
                Process[] progs = Process.GetProcesses();
                if (progs != null && progs.Length != 0) {
                    // A Kill that throws is logged, and the remaining processes are still checked.
                    for (int p = progs.Length - 1; p >= 0; p--) {
                        try {
                            // Both sides are upper-cased without the extension, so "update" and
                            // "UPDATE" both match "Update.exe", and every matching instance is
                            // killed.
                            if (progs[p].ProcessName.ToUpper() == Path.GetFileNameWithoutExtension(updExeName).ToUpper())
                            {
                                progs[p].Kill();
                            }
                        }
                        catch (Exception ex)
                        {
                            logOperation("更新程序关闭错误：" + ex.Message);
                        }
                    }
                }
                

                this.Visible = false;
                string s = Directory.GetCurrentDirectory() ;//目录
                #region 复制sharpziplib的dll文件

                #region 替换ICSharpCode.SharpZipLib.dll
                string sourceFile = s + "\\config\\ICSharpCode.SharpZipLib.dll";//文件
                // Each swap has its own try, so a failed DLL swap is logged and the next swap
                // still runs.
                try {
                    if (File.Exists(sourceFile) == true)
                    {
                        logOperation("准备ICSharpCode.SharpZipLib.dll文件");
                        // FileCopy blocks until the staged file is free; deleting it afterwards
                        // means a later run finds nothing in config and skips this swap.
                        FileCopy(sourceFile, s + "\\ICSharpCode.SharpZipLib.dll", true);
                        File.Delete(sourceFile);
                    }
                } catch (Exception ex) {
                    // false means the failure is only logged, with no message box.
                    DoFileCopyEx(sourceFile, ex, false);
                }
                #endregion

                #region  替换SharpZipLib.dll
                try {
                    sourceFile = s + "\\config\\SharpZipLib.dll";
                    if (File.Exists(sourceFile) == true)
                    {
                        logOperation("准备SharpZipLib.dll文件");
                        FileCopy(sourceFile, s + "\\SharpZipLib.dll", true);
                        File.Delete(sourceFile);
                    }
                } catch (Exception ex) {
                    DoFileCopyEx(sourceFile, ex, false);
                }
                #endregion

                #region 替换Update.exe
                try {
                    sourceFile = s + "\\config\\Update.exe";
                    if (File.Exists(sourceFile) == true)
                    {
                        logOperation("准备Update.exe文件");
                        FileCopy(sourceFile, s + "\\Update.exe", true);
                        File.Delete(sourceFile);
                    }
                } catch (Exception ex) {
                    // Only a failed Update.exe swap shows a message box. The form closes, and the
                    // return skips reading settings, the restart and the NeedStart reset.
                    DoFileCopyEx(sourceFile, ex, true);
                    this.Close();
                    return;
                }
                #endregion

                #endregion
                //文件替换完之后就得读取"SystemSet.ini"文件的"VersionType"下的"MainExeName"的值

                //获取主执行程序的名称
                logOperation("读取系统配置文件");
                // Settings are read only after the swaps, so a failed DLL swap does not stop the
                // main program name from being read.
                serversetConfig = CommonFunction.getIniFileContentToDic(ServerSetFile, false);
                //主程序名称
                string mExeName = CommonFunction.getIniValueFromDic("VersionType", "MainExeName", serversetConfig);
                // A missing or empty MainExeName keeps the default "CybeRaV2.exe".
                if (!string.IsNullOrEmpty(mExeName)) {
                    mainExeName = mExeName;
                }
                // The check ignores case: "CybeRaV2" becomes "CybeRaV2.exe", and "Main.EXE"
                // stays as it is.
                if (mainExeName.ToUpper().IndexOf(".EXE") < 0) {
                    mainExeName += ".exe";
                }
                logOperation("启动程序名称：" + mainExeName);

                // The default passed to the read is "", so a missing key reads as ""; any value
                // other than exactly "1" leaves needStartClient false.
                string needStart = IniReadValue("Version", "NeedStart",  TmpVersionFile);
                if (needStart == "1") {
                    needStartClient = true;
                    logOperation("确认启动");
                }
                if (needStartClient) {
                    // If the program is not in the working directory nothing is started and
                    // nothing is logged.
                    if (File.Exists(Directory.GetCurrentDirectory() + "\\" + mainExeName))
                    {
                        logOperation("启动程序" + Directory.GetCurrentDirectory() + "\\" + mainExeName);
                        Process.Start(Directory.GetCurrentDirectory() + "\\" + mainExeName);
                    }
                }
                // The key stays but its value is emptied, so the next run reads "" and does not
                // start the client unless NeedStart is set to "1" again.
                WritePrivateProfileString("Version", "NeedStart", "", TmpVersionFile);
                this.Close();
            }
            catch (Exception ex)
            {
                // An exception here also skips the NeedStart reset.
                this.logException(ex);
                this.Close();
            }
        }

        /// <summary>
        /// Polls every 100 ms with no time limit until isFileUsed reports the source free, then
        /// copies; the callers check File.Exists first.
        /// </summary>
        private void FileCopy(string sourceFile, string destFile, bool isOverWrite) {
            while (isFileUsed(sourceFile))
            {
                Thread.Sleep(100);
            }
            File.Copy(sourceFile, destFile, isOverWrite);
        }

        /// <summary>
        /// An IOException on opening, such as a sharing lock or a missing file, counts as in use.
        /// Denied access throws to the caller.
        /// </summary>
        private bool isFileUsed(string targetFile) {
            // Starts as true so that any IOException leaves the file counted as in use; only a
            // successful exclusive open sets false, and the finally block closes the stream so the
            // check itself holds no lock.
            bool result = true;
            FileStream fileStream = null;
            try {
                fileStream = File.Open(targetFile, FileMode.Open, FileAccess.Read, FileShare.None);
                result = false;
            }
            catch (IOException) { }
            finally {
                if (fileStream != null)
                {
                    fileStream.Close();
                }
            }
            return result;
        }

        /// <summary>
        /// 读Ini文件
        /// </summary>
        /// <param name="Section"></param>
        /// <param name="Key"></param>
        /// <returns></returns>
        public static string IniReadValue(string Section, string Key, string filePath) {
            try {
                // The buffer holds 255 characters, so a longer INI value comes back cut short.
                StringBuilder temp = new StringBuilder(255);
                GetPrivateProfileString(Section, Key, "", temp, 255, filePath);
                return temp.ToString();
            }
            catch (Exception) {
                return "";
            }
        }

        public void logException(Exception ex)
        {
            // The logs are created inside Form1_Load, so anything logged before that point is
            // dropped instead of throwing.
            if (exceptionLog != null)
            {
                exceptionLog.log(LogLevel.SYSTEMERROR, ex.Message);
                exceptionLog.log(LogLevel.SYSTEMERROR, ex.StackTrace);
            }
        }

        public void logOperation(string msg)
        {
            if (operationLog != null)
            {
                // Operation messages are written at the same SYSTEMERROR level as exceptions.
                operationLog.log(LogLevel.SYSTEMERROR, msg);
            }
        }

        /// <summary>
        /// Logs the original exception first, then gathers the names of running processes called
        /// Update or CybeRaV2; these names are fixed here and are not taken from mainExeName.
        /// </summary>
        private void DoFileCopyEx(string fileName, Exception ex, bool isShowMsg) {
            logException(ex);
            //查找哪些进程在占用文件，显示进程名
            string str = string.Empty;
            Process[] progs = Process.GetProcesses();
            if (progs != null && progs.Length != 0) {
                try
                {
                    for (int p = progs.Length - 1; p >= 0; p--)
                    {
                        if (progs[p].ProcessName.ToUpper() == Path.GetFileNameWithoutExtension("Update.exe").ToUpper() ||
                            progs[p].ProcessName.ToUpper() == Path.GetFileNameWithoutExtension("CybeRaV2.exe").ToUpper())
                        {
                            // Two Update processes build "Update,Update,", which the trim below
                            // turns into "Update,Update".
                            str = str + progs[p].ProcessName + ",";
                        }
                    }
                }
                catch { }
            }
            str = str.TrimEnd(new char[] { ',' }).Trim();
            // With no matching process, only the original exception is logged and no message box
            // appears, even when isShowMsg is true.
            if (!string.IsNullOrEmpty(str))
            {
                string msg = string.Format("文件[{0}]被进程[{1}]占用中", fileName, str);
                if (isShowMsg)
                {
                    MessageBox.Show(msg);
                }
                logException(new Exception(msg));
            }
        }
    }
}
