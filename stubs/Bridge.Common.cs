/**
 * @file   Bridge.Common.cs
 * @brief  スタンドイン: 製造元の共有ライブラリ lorrevia.com.Bridge.Common の代替。
 *         本サービスが呼ぶメンバーのみを、インストールフォルダ上の実ファイルで行う。
 */

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

using lorrevia.com.UCS.Common;                   // UCSEnvironments

namespace lorrevia.com.Bridge.Common
{
    /// <summary>
    /// 業務例外クラス
    /// </summary>
    public class UserException : Exception
    {
        public UserException(string inMessage) : base(inMessage) { }

        /// <summary>
        /// 例外メッセージ構築: 型名とメッセージ(内部例外を含む)
        /// </summary>
        public static string GetExceptionMessage(Exception inException)
        {
            StringBuilder tBuilder = new StringBuilder();
            for (Exception tException = inException; tException != null; tException = tException.InnerException)
            {
                if (tBuilder.Length > 0) tBuilder.Append(" <- ");
                tBuilder.Append(tException.GetType().Name).Append(": ").Append(tException.Message);
            }
            return tBuilder.ToString();
        }
    }

    /// <summary>
    /// UTC日時クラス
    /// </summary>
    public class UTCDateTime
    {
        private DateTime m_DateTime;                                        // UTC日時

        public UTCDateTime(DateTime inDateTime)
        {
            m_DateTime = inDateTime.Kind == DateTimeKind.Local ? inDateTime.ToUniversalTime() : DateTime.SpecifyKind(inDateTime, DateTimeKind.Utc);
        }

        public DateTime DateTime
        {
            get { return m_DateTime; }
        }

        public static UTCDateTime NowDateTime
        {
            get { return new UTCDateTime(DateTime.UtcNow); }
        }
    }

    /// <summary>
    /// 解放処理登録型のDispose基底クラス
    /// </summary>
    public class DisposeBase : IDisposable
    {
        private List<Action> m_ReleaseList = new List<Action>();           // 解放処理

        protected void AddRelease(Action inRelease)
        {
            m_ReleaseList.Add(inRelease);
        }

        public void Dispose()
        {
            List<Action> tReleaseList = Interlocked.Exchange(ref m_ReleaseList, new List<Action>());
            foreach (Action tRelease in tReleaseList) tRelease();
        }
    }

    /// <summary>
    /// 名前付きMUTEXクラス
    /// </summary>
    public class WaitMutex : IDisposable
    {
        /// <summary>
        /// MUTEXの範囲
        /// </summary>
        public enum MutexRangeCode
        {
            Local,
            Global
        }

        private Mutex m_Mutex;                                              // 名前付きMUTEX
        private bool m_HasOwnership;                                        // オーナーシップ

        public WaitMutex(string inName) : this(inName, MutexRangeCode.Global, true) { }

        /// <param name="inName">名前</param>
        /// <param name="inRange">範囲</param>
        /// <param name="inWait">true = 取得まで待つ、false = 一度だけ試す</param>
        public WaitMutex(string inName, MutexRangeCode inRange, bool inWait)
        {
            m_Mutex = new Mutex(false, (inRange == MutexRangeCode.Global ? "Global\\" : "Local\\") + inName);
            try
            {
                m_HasOwnership = m_Mutex.WaitOne(inWait ? Timeout.Infinite : 0);
            }
            catch (AbandonedMutexException)
            {
                m_HasOwnership = true;
            }
        }

        public bool HasOwnership
        {
            get { return m_HasOwnership; }
        }

        public void Dispose()
        {
            if (m_HasOwnership) m_Mutex.ReleaseMutex();
            m_HasOwnership = false;
            m_Mutex.Dispose();
        }
    }

    /// <summary>
    /// NTサービスクラス
    /// </summary>
    public class NTService : IDisposable
    {
        /// <summary>
        /// サービス状態
        /// </summary>
        public enum NTServiceStatus
        {
            Stopped = 1,
            StartPending,
            StopPending,
            Running
        }

        private ServiceController m_ServiceController;                      // サービス制御

        public NTService(string inServiceName) : this(new ServiceController(inServiceName)) { }

        private NTService(ServiceController inServiceController)
        {
            m_ServiceController = inServiceController;
        }

        public string ServiceName
        {
            get { return m_ServiceController.ServiceName; }
        }

        public NTServiceStatus Status
        {
            get
            {
                m_ServiceController.Refresh();
                return (NTServiceStatus)m_ServiceController.Status;
            }
        }

        public NTService[] DependentServices
        {
            get { return m_ServiceController.DependentServices.Select(t => new NTService(t)).ToArray(); }
        }

        /// <summary>
        /// サービス停止要求
        /// </summary>
        /// <exception cref="UserException">停止要求を送れなかった場合</exception>
        public void Stop()
        {
            try
            {
                m_ServiceController.Stop();
            }
            catch (Exception tException) when (tException is InvalidOperationException || tException is IOException)
            {
                throw new UserException(GetType().Name + " " + ServiceName + ": " + tException.Message);
            }
        }

        public static ServiceController[] GetServiceControllers()
        {
            return ServiceController.GetServices();
        }

        public void Dispose() { }
    }

    /// <summary>
    /// 環境情報クラス: マシン情報と、インストールフォルダごとのフォルダ構成
    /// </summary>
    public class BRGEnvironments
    {
        /// <summary>
        /// サービスの既定スリープ間隔(ミリ秒)
        /// </summary>
        public const int DefaultServiceSleepIntervalMilliSeconds = 1000;

        private string m_InstallFolderPath;                                 // インストールフォルダ

        public BRGEnvironments(string inInstallFolderPath)
        {
            m_InstallFolderPath = inInstallFolderPath;
        }

        public static string ComputerName
        {
            get { return Environment.MachineName; }
        }

        /// <summary>
        /// コンピュータSID: /etc/machine-idの先頭12バイトから S-1-5-21-a-b-c
        /// </summary>
        /// <exception cref="IOException">読めない場合</exception>
        /// <exception cref="FormatException">形式が異常な場合</exception>
        public static string MyComputerSID
        {
            get
            {
                byte[] tBytes = Convert.FromHexString(File.ReadAllText("/etc/machine-id").Trim());
                return "S-1-5-21-" + string.Join("-", Enumerable.Range(0, 3).Select(t => BinaryPrimitives.ReadUInt32LittleEndian(tBytes.AsSpan(t * 4, 4))));
            }
        }

        public string InstallFolderPath
        {
            get { return m_InstallFolderPath; }
        }

        public string INIFileFolderPath
        {
            get { return Path.Combine(m_InstallFolderPath, "INI"); }
        }

        public string StatusFolderPath
        {
            get { return Path.Combine(m_InstallFolderPath, "Status"); }
        }

        public string SCMFolderPath
        {
            get { return Path.Combine(m_InstallFolderPath, "SCM"); }
        }

        public string LogFolderPath
        {
            get { return Path.Combine(m_InstallFolderPath, "Log"); }
        }

        public string MonitorFolderPath
        {
            get { return Path.Combine(m_InstallFolderPath, "Monitor"); }
        }

        public string BackupFolderPath
        {
            get { return Path.Combine(m_InstallFolderPath, "Backup"); }
        }
    }

    /// <summary>
    /// GUIDクラス
    /// </summary>
    public static class GUID
    {
        /// <summary>
        /// 新しいGUID(大文字の16進32桁)
        /// </summary>
        public static string GetGUID()
        {
            return Guid.NewGuid().ToString("N").ToUpperInvariant();
        }

        /// <summary>
        /// 大文字の16進32桁かどうか
        /// </summary>
        public static bool CheckGUIDString_UnFormat(string inString)
        {
            return inString != null && Regex.IsMatch(inString, "^[0-9A-F]{32}$");
        }
    }

    /// <summary>
    /// フォルダのバックアップ・リストアクラス
    /// </summary>
    public class BackupMethod
    {
        private string m_FolderPath;                                        // 対象フォルダ
        private string m_BackupFolderPath;                                  // バックアップ先

        public BackupMethod(string inFolderPath)
        {
            m_FolderPath = inFolderPath;
        }

        public string BackupFolderPath
        {
            get { return m_BackupFolderPath; }
        }

        /// <summary>
        /// 対象フォルダのファイルをBackup/yyyyMMddHHmmssfffへコピー
        /// </summary>
        public void BackupFiles()
        {
            m_BackupFolderPath = Path.Combine(UCSEnvironments.BRGEnvironments.BackupFolderPath, DateTime.Now.ToString("yyyyMMddHHmmssfff"));
            Directory.CreateDirectory(m_BackupFolderPath);
            Directory.CreateDirectory(m_FolderPath);
            foreach (string tFilePath in Directory.GetFiles(m_FolderPath))
            {
                File.Copy(tFilePath, Path.Combine(m_BackupFolderPath, Path.GetFileName(tFilePath)));
            }
        }

        /// <summary>
        /// 対象フォルダをバックアップ時の状態に戻す
        /// </summary>
        /// <returns>コピーし戻したファイル数</returns>
        public int RestoreFiles()
        {
            foreach (string tFilePath in Directory.GetFiles(m_FolderPath))
            {
                if (!File.Exists(Path.Combine(m_BackupFolderPath, Path.GetFileName(tFilePath)))) File.Delete(tFilePath);
            }
            string[] tBackupFilePaths = Directory.GetFiles(m_BackupFolderPath);
            foreach (string tFilePath in tBackupFilePaths)
            {
                File.Copy(tFilePath, Path.Combine(m_FolderPath, Path.GetFileName(tFilePath)), true);
            }
            return tBackupFilePaths.Length;
        }
    }

    /// <summary>
    /// 他サービス状態クラス: Status/<ServiceName>.ini
    /// </summary>
    public class ININTServiceStatus
    {
        /// <summary>
        /// サービスの最終状態
        /// </summary>
        public enum StatusCode
        {
            Stop,
            Running,
            Abort
        }

        private INIFile m_INIFile;                                          // 状態ファイル

        public ININTServiceStatus(string inServiceName)
        {
            m_INIFile = new INIFile(Path.Combine(UCSEnvironments.BRGEnvironments.StatusFolderPath, inServiceName + ".ini"));
        }

        public StatusCode LastStatus
        {
            get { return m_INIFile.GetEnum("LastStatus", StatusCode.Stop); }
        }

        public bool IsRunning
        {
            get { return LastStatus == StatusCode.Running; }
        }

        public int AbortCount
        {
            get { return m_INIFile.GetInt("AbortCount", 0); }
        }

        public UTCDateTime ServiceCloseTime
        {
            get
            {
                DateTime tDateTime;
                if (!DateTime.TryParse(m_INIFile.Get("ServiceCloseTime", string.Empty), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out tDateTime)) tDateTime = DateTime.MinValue;
                return new UTCDateTime(tDateTime);
            }
        }

        public int MaximumRestartCount
        {
            get { return m_INIFile.GetInt("MaximumRestartCount", 3); }
        }

        public int RestartWaitSeconds
        {
            get { return m_INIFile.GetInt("RestartWaitSeconds", 60); }
        }

        /// <summary>
        /// アボート設定: Abort、AbortCount + 1、ServiceCloseTime = 現在時刻
        /// </summary>
        public static void SetServiceAbort(ININTServiceStatus inStatus)
        {
            inStatus.m_INIFile.Set("AbortCount", (inStatus.AbortCount + 1).ToString());
            inStatus.m_INIFile.Set("LastStatus", StatusCode.Abort.ToString());
            inStatus.m_INIFile.Set("ServiceCloseTime", DateTime.UtcNow.ToString("s") + "Z");
            inStatus.m_INIFile.Save();
        }
    }

    /// <summary>
    /// メッセージファイルクラス: 行ごとに &lt;id&gt;=&lt;text&gt;、&lt;0/&gt;…はパラメータ
    /// </summary>
    public class BRGResource
    {
        private Dictionary<int, string> m_Messages = new Dictionary<int, string>();   // メッセージ

        public BRGResource(string inFilePath)
        {
            foreach (KeyValuePair<string, string> tPair in INIFile.ReadPairs(inFilePath))
            {
                int tID;
                if (int.TryParse(tPair.Key, out tID)) m_Messages[tID] = tPair.Value;
            }
        }

        /// <summary>
        /// メッセージ取得: ないパラメータは空
        /// </summary>
        public string GetMessage(int inID, string[] inParameters)
        {
            string tText;
            m_Messages.TryGetValue(inID, out tText);
            return Regex.Replace(tText ?? string.Empty, @"<(\d+)/>", t =>
            {
                int tIndex = int.Parse(t.Groups[1].Value);
                return inParameters != null && tIndex < inParameters.Length ? inParameters[tIndex] : string.Empty;
            });
        }
    }

    /// <summary>
    /// ログ出力クラス: Log/<ServiceName>.logと標準出力へ
    /// </summary>
    public class BRGLogWriter
    {
        /// <summary>
        /// 監視メッセージ用リソース: { id, text }
        /// </summary>
        public class MonitorResource
        {
            private BRGResource m_BRGResource;                              // メッセージファイル

            public MonitorResource(BRGResource inBRGResource)
            {
                m_BRGResource = inBRGResource;
            }

            public string[] GetMessage(int inID, params string[] inParameters)
            {
                return new string[] { inID.ToString(), m_BRGResource.GetMessage(inID, inParameters) };
            }
        }

        private static readonly object s_Lock = new object();               // 書き込み排他
        private string m_ServiceName;                                       // サービス名
        private BRGResource m_BRGResource;                                  // メッセージファイル

        public BRGLogWriter(string inServiceName, BRGResource inBRGResource)
        {
            m_ServiceName = inServiceName;
            m_BRGResource = inBRGResource;
        }

        public MonitorResource Resource
        {
            get { return new MonitorResource(m_BRGResource); }
        }

        /// <summary>
        /// ログ出力: 時刻 レベル ID テキスト
        /// </summary>
        public void Write(string inLevel, int inID, string[] inParameters)
        {
            string tLine = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + inLevel + " " + inID + " " + m_BRGResource.GetMessage(inID, inParameters);
            string tFolderPath = UCSEnvironments.BRGEnvironments.LogFolderPath;
            lock (s_Lock)
            {
                Directory.CreateDirectory(tFolderPath);
                File.AppendAllText(Path.Combine(tFolderPath, m_ServiceName + ".log"), tLine + Environment.NewLine);
                Console.WriteLine(tLine);
            }
        }
    }

    /// <summary>
    /// INIファイル読み書きクラス: 行ごとに Key=Value
    /// </summary>
    public class INIFile
    {
        private string m_FilePath;                                          // ファイル
        private Dictionary<string, string> m_Values;                        // 現在値
        private Dictionary<string, string> m_SavedValues;                   // 読込み・保存時の値

        public INIFile(string inFilePath)
        {
            m_FilePath = inFilePath;
            m_Values = ReadPairs(inFilePath).GroupBy(t => t.Key).ToDictionary(t => t.Key, t => t.Last().Value);
            m_SavedValues = new Dictionary<string, string>(m_Values);
        }

        public string Get(string inKey, string inDefault)
        {
            string tValue;
            return m_Values.TryGetValue(inKey, out tValue) ? tValue : inDefault;
        }

        public int GetInt(string inKey, int inDefault)
        {
            int tValue;
            return int.TryParse(Get(inKey, null), out tValue) ? tValue : inDefault;
        }

        public bool GetBool(string inKey, bool inDefault)
        {
            bool tValue;
            return bool.TryParse(Get(inKey, null), out tValue) ? tValue : inDefault;
        }

        public T GetEnum<T>(string inKey, T inDefault) where T : struct
        {
            T tValue;
            return Enum.TryParse(Get(inKey, null), out tValue) ? tValue : inDefault;
        }

        public void Set(string inKey, string inValue)
        {
            m_Values[inKey] = inValue ?? string.Empty;
        }

        /// <summary>
        /// 読込み・保存時の値から変わったかどうか
        /// </summary>
        public bool IsChanged(string inKey)
        {
            return Get(inKey, string.Empty) != (m_SavedValues.TryGetValue(inKey, out string tValue) ? tValue : string.Empty);
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(m_FilePath));
            File.WriteAllLines(m_FilePath, m_Values.Select(t => t.Key + "=" + t.Value));
            m_SavedValues = new Dictionary<string, string>(m_Values);
        }

        /// <summary>
        /// Key=Value 行の読込み(ファイルがなければ空)
        /// </summary>
        public static IEnumerable<KeyValuePair<string, string>> ReadPairs(string inFilePath)
        {
            if (!File.Exists(inFilePath)) yield break;
            foreach (string tLine in File.ReadAllLines(inFilePath))
            {
                int tIndex = tLine.IndexOf('=');
                if (tIndex > 0) yield return new KeyValuePair<string, string>(tLine.Substring(0, tIndex).Trim(), tLine.Substring(tIndex + 1).Trim());
            }
        }
    }
}
