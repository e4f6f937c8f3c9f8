/**
 * @file   UCS.Leading.cs
 * @brief  スタンドイン: 製造元の共有ライブラリ lorrevia.com.UCS.Leading の代替。
 *         設定クラスはインストールフォルダの INI/<ClassName>.ini を読み書きする。本サービスが呼ぶメンバーのみ。
 */

using System;
using System.IO;
using System.Linq;

using lorrevia.com.UCS.Common;                   // UCSEnvironments, INISettings

namespace lorrevia.com.UCS.Leading
{
    /// <summary>
    /// UCSLeadingSRVサービス設定
    /// </summary>
    public static class INILeadingSRV
    {
        public static int ServiceCheckIntervalSeconds { get { return doGet(nameof(ServiceCheckIntervalSeconds), 60); } }
        public static int CloudSettingIntervalSeconds { get { return doGet(nameof(CloudSettingIntervalSeconds), 300); } }
        public static int ServiceRestartIntervalSeconds { get { return doGet(nameof(ServiceRestartIntervalSeconds), 60); } }
        public static int ServiceRestartShortIntervalSeconds { get { return doGet(nameof(ServiceRestartShortIntervalSeconds), 10); } }
        public static int ServiceMonitorSendIntervalSeconds { get { return doGet(nameof(ServiceMonitorSendIntervalSeconds), 300); } }
        public static int SaveExceptionRetryCount { get { return doGet(nameof(SaveExceptionRetryCount), 3); } }
        public static int SaveExceptionSleepMilliseconds { get { return doGet(nameof(SaveExceptionSleepMilliseconds), 1000); } }
        public static int ServiceStartPendingAlarm1Seconds { get { return doGet(nameof(ServiceStartPendingAlarm1Seconds), 60); } }
        public static int ServiceStartPendingAlarm2Seconds { get { return doGet(nameof(ServiceStartPendingAlarm2Seconds), 30); } }
        public static int ServiceStopPendingAlarm1Seconds { get { return doGet(nameof(ServiceStopPendingAlarm1Seconds), 60); } }
        public static int ServiceStopPendingAlarm2Seconds { get { return doGet(nameof(ServiceStopPendingAlarm2Seconds), 30); } }

        private static int doGet(string inKey, int inDefault)
        {
            return INISettings.Read(nameof(INILeadingSRV)).GetInt(inKey, inDefault);
        }
    }

    /// <summary>
    /// 通知設定
    /// </summary>
    public static class INILeadingNotification
    {
        public static bool UseServiceStart { get { return doGet(nameof(UseServiceStart)); } }
        public static bool ExceptQuickStart { get { return doGet(nameof(ExceptQuickStart)); } }
        public static bool UseServiceStop { get { return doGet(nameof(UseServiceStop)); } }
        public static bool UseServerShutdown { get { return doGet(nameof(UseServerShutdown)); } }
        public static bool UseCloudSetting { get { return doGet(nameof(UseCloudSetting)); } }

        private static bool doGet(string inKey)
        {
            return INISettings.Read(nameof(INILeadingNotification)).GetBool(inKey, true);
        }
    }

    /// <summary>
    /// 稼働準備完了(読み書き)
    /// </summary>
    public static class INILeadingReady
    {
        public static bool Ready
        {
            get { return INISettings.Kept(nameof(INILeadingReady)).GetBool(nameof(Ready), false); }
            set { INISettings.Kept(nameof(INILeadingReady)).Set(nameof(Ready), value.ToString()); }
        }

        public static void Save()
        {
            INISettings.Save(nameof(INILeadingReady));
        }
    }

    /// <summary>
    /// 集中管理装置から取り込んだ定義の番号と内容(読み書き): 定義は INI/ErrorCondition_Node.txt などにタブ区切りで保存
    /// </summary>
    public static class INIDefineUp
    {
        public static int DefineNumber_Node_ErrorCondition { get { return doGet(nameof(DefineNumber_Node_ErrorCondition)); } }
        public static int DefineNumber_Node_ErrorExcept { get { return doGet(nameof(DefineNumber_Node_ErrorExcept)); } }
        public static int DefineNumber_Owner_ErrorCondition { get { return doGet(nameof(DefineNumber_Owner_ErrorCondition)); } }
        public static int DefineNumber_Owner_ErrorExcept { get { return doGet(nameof(DefineNumber_Owner_ErrorExcept)); } }
        public static int INIFileUploadNumber { get { return doGet(nameof(INIFileUploadNumber)); } }

        public static bool Save_ErrorCondition_Node(int inDefineNumber, string[] inOptionType, string[] inConditionKind, string[] inLevelCondition, string[] inConditionCode,
            string[] inLevelUpper1, string[] inLevelUpper2, string[] inAUX1, string[] inAUX2, string[] inAUX3)
        {
            return doSave("ErrorCondition_Node", nameof(DefineNumber_Node_ErrorCondition), inDefineNumber, inOptionType, inConditionKind, inLevelCondition, inConditionCode, inLevelUpper1, inLevelUpper2, inAUX1, inAUX2, inAUX3);
        }

        public static bool Save_ErrorCondition_Owner(int inDefineNumber, string[] inOptionType, string[] inConditionKind, string[] inLevelCondition, string[] inConditionCode,
            string[] inLevelUpper1, string[] inLevelUpper2, string[] inAUX1, string[] inAUX2, string[] inAUX3)
        {
            return doSave("ErrorCondition_Owner", nameof(DefineNumber_Owner_ErrorCondition), inDefineNumber, inOptionType, inConditionKind, inLevelCondition, inConditionCode, inLevelUpper1, inLevelUpper2, inAUX1, inAUX2, inAUX3);
        }

        public static bool Save_ErrorExcept_Node(int inDefineNumber, string[] inConditionKind, string[] inConditionCode)
        {
            return doSave("ErrorExcept_Node", nameof(DefineNumber_Node_ErrorExcept), inDefineNumber, inConditionKind, inConditionCode);
        }

        public static bool Save_ErrorExcept_Owner(int inDefineNumber, string[] inConditionKind, string[] inConditionCode)
        {
            return doSave("ErrorExcept_Owner", nameof(DefineNumber_Owner_ErrorExcept), inDefineNumber, inConditionKind, inConditionCode);
        }

        public static void Save_INIFileUploadNumber(int inINIFileUploadNumber)
        {
            INISettings.Kept(nameof(INIDefineUp)).Set(nameof(INIFileUploadNumber), inINIFileUploadNumber.ToString());
            INISettings.Save(nameof(INIDefineUp));
        }

        private static int doGet(string inKey)
        {
            return INISettings.Kept(nameof(INIDefineUp)).GetInt(inKey, 0);
        }

        /// <summary>
        /// 定義の保存: 列の長さが揃わないか書き込めない場合はfalse
        /// </summary>
        private static bool doSave(string inFileName, string inNumberKey, int inDefineNumber, params string[][] inColumns)
        {
            int tRowCount = inColumns[0].Length;
            if (inColumns.Any(t => t.Length != tRowCount)) return false;
            try
            {
                string tFolderPath = UCSEnvironments.BRGEnvironments.INIFileFolderPath;
                Directory.CreateDirectory(tFolderPath);
                File.WriteAllLines(Path.Combine(tFolderPath, inFileName + ".txt"), Enumerable.Range(0, tRowCount).Select(tRow => string.Join("\t", inColumns.Select(t => t[tRow]))));
                INISettings.Kept(nameof(INIDefineUp)).Set(inNumberKey, inDefineNumber.ToString());
                INISettings.Save(nameof(INIDefineUp));
                return true;
            }
            catch (Exception tException) when (tException is IOException || tException is UnauthorizedAccessException)
            {
                return false;
            }
        }
    }
}
