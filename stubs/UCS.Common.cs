/**
 * @file   UCS.Common.cs
 * @brief  スタンドイン: 製造元の共有ライブラリ lorrevia.com.UCS.Common の代替。
 *         設定クラスはインストールフォルダの INI/<ClassName>.ini を読み書きする。本サービスが呼ぶメンバーのみ。
 */

using System;
using System.Collections.Generic;
using System.IO;

using lorrevia.com.Bridge.Common;                // BRGEnvironments, INIFile

namespace lorrevia.com.UCS.Common
{
    /// <summary>
    /// UCS環境クラス
    /// </summary>
    public static class UCSEnvironments
    {
        public const string WatchServiceName = "UCSWatchService";
        public const string AgentServiceName = "UCSAgentService";
        public const string ConditionServiceName = "UCSConditionService";
        public const string LeadingServiceName = "UCSLeadingService";
        public const string UCSServiceStop_MutexString = "UCSServiceStop";

        /// <summary>
        /// インストールフォルダ(環境変数UCS_HOME、なければプログラムのフォルダ)の環境情報
        /// </summary>
        public static BRGEnvironments BRGEnvironments
        {
            get { return new BRGEnvironments(Environment.GetEnvironmentVariable("UCS_HOME") ?? AppContext.BaseDirectory); }
        }
    }

    /// <summary>
    /// ノード種別
    /// </summary>
    public enum AgentNodeTypeCode
    {
        Server,
        Cloud_AmazonWebService,
        Cloud_Azure,
        Cloud_Other
    }

    /// <summary>
    /// 設定ファイル INI/<ClassName>.ini の取得: 読込み専用は使うたびに読み、読み書きするものは保存まで保持する
    /// </summary>
    internal static class INISettings
    {
        private static Dictionary<string, INIFile> s_KeptFiles = new Dictionary<string, INIFile>();   // 保持中の設定

        public static INIFile Read(string inClassName)
        {
            return new INIFile(doGetPath(inClassName));
        }

        public static INIFile Kept(string inClassName)
        {
            string tPath = doGetPath(inClassName);
            lock (s_KeptFiles)
            {
                INIFile tINIFile;
                if (!s_KeptFiles.TryGetValue(tPath, out tINIFile)) s_KeptFiles[tPath] = tINIFile = new INIFile(tPath);
                return tINIFile;
            }
        }

        public static void Save(string inClassName)
        {
            string tPath = doGetPath(inClassName);
            lock (s_KeptFiles)
            {
                Kept(inClassName).Save();
                s_KeptFiles.Remove(tPath);
            }
        }

        private static string doGetPath(string inClassName)
        {
            return Path.Combine(UCSEnvironments.BRGEnvironments.INIFileFolderPath, inClassName + ".ini");
        }
    }

    /// <summary>
    /// エージェント設定
    /// </summary>
    public static class INIAgentENV
    {
        public static string OwnerCD { get { return INISettings.Read(nameof(INIAgentENV)).Get(nameof(OwnerCD), string.Empty); } }
        public static string OwnerID { get { return INISettings.Read(nameof(INIAgentENV)).Get(nameof(OwnerID), string.Empty); } }
        public static string NodeID { get { return INISettings.Read(nameof(INIAgentENV)).Get(nameof(NodeID), string.Empty); } }
        public static bool IsMultiInstanceNode { get { return INISettings.Read(nameof(INIAgentENV)).GetBool(nameof(IsMultiInstanceNode), false); } }
        public static AgentNodeTypeCode AgentNodeType { get { return INISettings.Read(nameof(INIAgentENV)).GetEnum(nameof(AgentNodeType), AgentNodeTypeCode.Server); } }
        public static bool UseIntelligence { get { return INISettings.Read(nameof(INIAgentENV)).GetBool(nameof(UseIntelligence), false); } }

        /// <summary>
        /// 集中管理装置スタンドインのフォルダ(インストールフォルダからの相対)
        /// </summary>
        public static string CentralFolderPath { get { return INISettings.Read(nameof(INIAgentENV)).Get(nameof(CentralFolderPath), "Central"); } }
    }

    /// <summary>
    /// ノードインスタンス設定(読み書き)
    /// </summary>
    public static class INIInstanceENV
    {
        public static string NodeID { get { return doGet(nameof(NodeID)); } set { doSet(nameof(NodeID), value); } }
        public static string NodeInstanceID { get { return doGet(nameof(NodeInstanceID)); } set { doSet(nameof(NodeInstanceID), value); } }
        public static string NodeInstanceName { get { return doGet(nameof(NodeInstanceName)); } set { doSet(nameof(NodeInstanceName), value); } }
        public static string WindowsSID { get { return doGet(nameof(WindowsSID)); } set { doSet(nameof(WindowsSID), value); } }
        public static bool WindowsSID_Error { get { return doGetBool(nameof(WindowsSID_Error)); } set { doSet(nameof(WindowsSID_Error), value.ToString()); } }
        public static bool RefreshInstanceID { get { return doGetBool(nameof(RefreshInstanceID)); } set { doSet(nameof(RefreshInstanceID), value.ToString()); } }
        public static string AmazonInstanceID { get { return doGet(nameof(AmazonInstanceID)); } set { doSet(nameof(AmazonInstanceID), value); } }
        public static string AzureInstanceID { get { return doGet(nameof(AzureInstanceID)); } set { doSet(nameof(AzureInstanceID), value); } }
        public static bool Attribute_Error { get { return doGetBool(nameof(Attribute_Error)); } set { doSet(nameof(Attribute_Error), value.ToString()); } }

        /// <summary>
        /// クラウドのインスタンスIDが読込み・保存時から変わったかどうか
        /// </summary>
        public static bool UpdatedAttribute
        {
            get { return INISettings.Kept(nameof(INIInstanceENV)).IsChanged(nameof(AmazonInstanceID)) || INISettings.Kept(nameof(INIInstanceENV)).IsChanged(nameof(AzureInstanceID)); }
        }

        public static void Save()
        {
            INISettings.Save(nameof(INIInstanceENV));
        }

        private static string doGet(string inKey)
        {
            return INISettings.Kept(nameof(INIInstanceENV)).Get(inKey, string.Empty);
        }

        private static bool doGetBool(string inKey)
        {
            return INISettings.Kept(nameof(INIInstanceENV)).GetBool(inKey, false);
        }

        private static void doSet(string inKey, string inValue)
        {
            INISettings.Kept(nameof(INIInstanceENV)).Set(inKey, inValue);
        }
    }

    /// <summary>
    /// Amazonインスタンス取得設定
    /// </summary>
    public static class INIInstanceConditionENV_Amazon
    {
        public static string URL2InstanceID { get { return INISettings.Read(nameof(INIInstanceConditionENV_Amazon)).Get(nameof(URL2InstanceID), "http://169.254.169.254/latest/meta-data/instance-id"); } }
        public static int HttpTimeoutMilliseconds { get { return INISettings.Read(nameof(INIInstanceConditionENV_Amazon)).GetInt(nameof(HttpTimeoutMilliseconds), 5000); } }
        public static int MaximumRetryCount { get { return INISettings.Read(nameof(INIInstanceConditionENV_Amazon)).GetInt(nameof(MaximumRetryCount), 3); } }
        public static int RetryIntervalMilliseconds { get { return INISettings.Read(nameof(INIInstanceConditionENV_Amazon)).GetInt(nameof(RetryIntervalMilliseconds), 1000); } }
        public static string NodeInstanceNamePattern { get { return INISettings.Read(nameof(INIInstanceConditionENV_Amazon)).Get(nameof(NodeInstanceNamePattern), "%AmazonInstanceID%"); } }
    }

    /// <summary>
    /// Azureインスタンス取得設定
    /// </summary>
    public static class INIInstanceConditionENV_Azure
    {
        public static string URL2InstanceID { get { return INISettings.Read(nameof(INIInstanceConditionENV_Azure)).Get(nameof(URL2InstanceID), "http://169.254.169.254/metadata/instance/compute/vmId?api-version=2021-02-01&format=text"); } }
        public static int HttpTimeoutMilliseconds { get { return INISettings.Read(nameof(INIInstanceConditionENV_Azure)).GetInt(nameof(HttpTimeoutMilliseconds), 5000); } }
        public static int MaximumRetryCount { get { return INISettings.Read(nameof(INIInstanceConditionENV_Azure)).GetInt(nameof(MaximumRetryCount), 3); } }
        public static int RetryIntervalMilliseconds { get { return INISettings.Read(nameof(INIInstanceConditionENV_Azure)).GetInt(nameof(RetryIntervalMilliseconds), 1000); } }
        public static string NodeInstanceNamePattern { get { return INISettings.Read(nameof(INIInstanceConditionENV_Azure)).Get(nameof(NodeInstanceNamePattern), "%AzureInstanceID%"); } }
    }

    /// <summary>
    /// INIファイル取込み結果
    /// </summary>
    public enum INIFileImportResult
    {
        Sucesssd,
        NotEqualSequence,
        Failed
    }

    /// <summary>
    /// エクスポートINIファイルクラス
    /// </summary>
    public static class INIExportFileBase
    {
        /// <summary>
        /// エクスポートINIファイル文字列の取込み: 各文字列は1行目が &lt;連番&gt;,&lt;件数&gt;,&lt;ファイル名&gt;、以降がファイルの内容
        /// </summary>
        /// <param name="inINIFileStrings">エクスポートINIファイル文字列</param>
        /// <returns>INIFileImportResult</returns>
        public static INIFileImportResult ImportINIFileStrings(string[] inINIFileStrings)
        {
            string[] tFileNames = new string[inINIFileStrings.Length];
            string[] tTexts = new string[inINIFileStrings.Length];
            bool tEqualSequence = true;
            for (int tIndex = 0; tIndex < inINIFileStrings.Length; tIndex++)
            {
                string tString = inINIFileStrings[tIndex];
                int tLineEnd = tString.IndexOf('\n');
                string[] tHeader = (tLineEnd < 0 ? tString : tString.Substring(0, tLineEnd)).TrimEnd('\r').Split(',');
                int tSequence;
                int tCount;
                // 解析できない1行目、パスを含むファイル名は失敗
                if (tHeader.Length != 3 || !int.TryParse(tHeader[0], out tSequence) || !int.TryParse(tHeader[1], out tCount)
                    || tHeader[2].Trim('.').Length == 0 || tHeader[2].IndexOfAny(new char[] { '/', '\\', ':' }) >= 0)
                {
                    return INIFileImportResult.Failed;
                }
                // 連番は1から順、件数は文字列の数
                if (tSequence != tIndex + 1 || tCount != inINIFileStrings.Length) tEqualSequence = false;
                tFileNames[tIndex] = tHeader[2];
                tTexts[tIndex] = tLineEnd < 0 ? string.Empty : tString.Substring(tLineEnd + 1);
            }
            if (!tEqualSequence) return INIFileImportResult.NotEqualSequence;

            string tFolderPath = UCSEnvironments.BRGEnvironments.INIFileFolderPath;
            Directory.CreateDirectory(tFolderPath);
            for (int tIndex = 0; tIndex < tFileNames.Length; tIndex++)
            {
                File.WriteAllText(Path.Combine(tFolderPath, tFileNames[tIndex]), tTexts[tIndex]);
            }
            return INIFileImportResult.Sucesssd;
        }
    }
}
