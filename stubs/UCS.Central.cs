/**
 * @file   UCS.Central.cs
 * @brief  スタンドイン: 集中管理装置(SQL Serverデータベース、Webゲートウェイ、監視センター)と、
 *         その製造元クライアントライブラリ lorrevia.com.UCS.{Central,WebGate,Agent,Monitor} の代替。
 *         集中管理装置はフォルダストア(INIAgentENV.CentralFolderPath)で置き換え、本サービスが呼ぶメンバーのみ。
 *         <OwnerCD>/Owner.ini (OwnerID=)、<OwnerCD>/ErrorCondition.txt, ErrorExcept.txt (オーナー共通)、
 *         <OwnerCD>/<NodeID>/ (あればノード登録済み) の ErrorCondition.txt, ErrorExcept.txt, INIFile/, NodeStop、
 *         <OwnerCD>/Monitor/<NodeID>.txt (直接送信された監視)。
 */

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;

using lorrevia.com.Bridge.Common;                // UserException, INIFile
using lorrevia.com.UCS.Common;                   // UCSEnvironments, INIAgentENV
using lorrevia.com.UCS.Central;                  // CentralStore
using lorrevia.com.UCS.Monitor;                  // MNTBase

namespace lorrevia.com.UCS.Central
{
    /// <summary>
    /// フォルダストアの読込み
    /// </summary>
    internal static class CentralStore
    {
        public static string RootPath
        {
            get { return Path.Combine(UCSEnvironments.BRGEnvironments.InstallFolderPath, INIAgentENV.CentralFolderPath); }
        }

        /// <summary>
        /// INIAgentENVのオーナーのストア
        /// </summary>
        public static string OwnerFolderPath
        {
            get { return Path.Combine(RootPath, INIAgentENV.OwnerCD); }
        }

        /// <summary>
        /// INIAgentENVのノードが登録済みかどうか
        /// </summary>
        public static bool IsNodeRegistered
        {
            get { return INIAgentENV.OwnerCD.Length > 0 && INIAgentENV.NodeID.Length > 0 && Directory.Exists(Path.Combine(OwnerFolderPath, INIAgentENV.NodeID)); }
        }

        /// <summary>
        /// 4つの定義の番号: ノードのエラー条件・エラー除外、オーナー共通のエラー条件・エラー除外
        /// </summary>
        public static void ReadDefineNumbers(string inOwnerFolderPath, string inNodeID, out int outNode_ErrorCondition, out int outNode_ErrorExcept, out int outOwner_ErrorCondition, out int outOwner_ErrorExcept)
        {
            outNode_ErrorCondition = ReadNumber(Path.Combine(inOwnerFolderPath, inNodeID, "ErrorCondition.txt"));
            outNode_ErrorExcept = ReadNumber(Path.Combine(inOwnerFolderPath, inNodeID, "ErrorExcept.txt"));
            outOwner_ErrorCondition = ReadNumber(Path.Combine(inOwnerFolderPath, "ErrorCondition.txt"));
            outOwner_ErrorExcept = ReadNumber(Path.Combine(inOwnerFolderPath, "ErrorExcept.txt"));
        }

        /// <summary>
        /// 定義の番号: 1行目(定義がなければ0)
        /// </summary>
        public static int ReadNumber(string inFilePath)
        {
            int tNumber;
            return File.Exists(inFilePath) && int.TryParse(File.ReadLines(inFilePath).FirstOrDefault(), out tNumber) ? tNumber : 0;
        }

        /// <summary>
        /// 定義の読込み: 1行目が番号、以降タブ区切りの行。ノードIDが空ならオーナー共通の定義
        /// </summary>
        /// <returns>null = 成功、それ以外は理由</returns>
        public static string ReadSet(string inOwnerFolderPath, string inNodeID, string inSetName, int inColumnCount, out int outNumber, out string[][] outColumns)
        {
            string tFilePath = Path.Combine(inOwnerFolderPath, inNodeID, inSetName + ".txt");
            outNumber = ReadNumber(tFilePath);
            string[][] tRows = File.Exists(tFilePath) ? File.ReadLines(tFilePath).Skip(1).Where(t => t.Length > 0).Select(t => t.Split('\t')).ToArray() : new string[0][];
            outColumns = Enumerable.Range(0, inColumnCount).Select(tColumn => tRows.Select(t => tColumn < t.Length ? t[tColumn] : null).ToArray()).ToArray();
            int tBadRow = Array.FindIndex(tRows, t => t.Length != inColumnCount);
            return tBadRow < 0 ? null : "Bad row " + (tBadRow + 2) + " in " + tFilePath;
        }

        public static string ReadErrorConditions(string inOwnerFolderPath, string inNodeID, out int outNumber, out string[] outOptionType, out string[] outConditionKind, out string[] outLevelCondition,
            out string[] outConditionCode, out string[] outLevelUpper1, out string[] outLevelUpper2, out string[] outAUX1, out string[] outAUX2, out string[] outAUX3)
        {
            string[][] tColumns;
            string tResult = ReadSet(inOwnerFolderPath, inNodeID, "ErrorCondition", 9, out outNumber, out tColumns);
            outOptionType = tColumns[0];
            outConditionKind = tColumns[1];
            outLevelCondition = tColumns[2];
            outConditionCode = tColumns[3];
            outLevelUpper1 = tColumns[4];
            outLevelUpper2 = tColumns[5];
            outAUX1 = tColumns[6];
            outAUX2 = tColumns[7];
            outAUX3 = tColumns[8];
            return tResult;
        }

        public static string ReadErrorExcepts(string inOwnerFolderPath, string inNodeID, out int outNumber, out string[] outConditionKind, out string[] outConditionCode)
        {
            string[][] tColumns;
            string tResult = ReadSet(inOwnerFolderPath, inNodeID, "ErrorExcept", 2, out outNumber, out tColumns);
            outConditionKind = tColumns[0];
            outConditionCode = tColumns[1];
            return tResult;
        }
    }

    /// <summary>
    /// 共通データベース接続(ストアを開く)
    /// </summary>
    public class UCSDBConnectCommon : IDisposable
    {
        internal string m_FolderPath;                                       // ストア

        /// <exception cref="UserException">ストアがない場合</exception>
        public UCSDBConnectCommon(string inServiceName)
        {
            m_FolderPath = CentralStore.RootPath;
            if (!Directory.Exists(m_FolderPath)) throw new UserException(inServiceName + ": central store not found: " + m_FolderPath);
        }

        public void Dispose() { }
    }

    /// <summary>
    /// オーナー
    /// </summary>
    public class TBLOwner
    {
        internal string m_OwnerCD;                                          // オーナーコード

        /// <summary>
        /// Owner.iniのOwnerIDが一致するオーナー(なければnull)
        /// </summary>
        public static TBLOwner GetTBLOwner(UCSDBConnectCommon inUCSDBConnectCommon, string inOwnerID)
        {
            string tFolderPath = Directory.GetDirectories(inUCSDBConnectCommon.m_FolderPath).OrderBy(t => t, StringComparer.Ordinal)
                .FirstOrDefault(t => new INIFile(Path.Combine(t, "Owner.ini")).Get("OwnerID", null) == inOwnerID);
            return tFolderPath == null ? null : new TBLOwner { m_OwnerCD = Path.GetFileName(tFolderPath) };
        }
    }

    /// <summary>
    /// オーナーデータベース接続
    /// </summary>
    public class UCSDBConnectOwner : IDisposable
    {
        internal string m_FolderPath;                                       // オーナーのストア

        /// <exception cref="UserException">オーナーがないかストアがない場合</exception>
        public UCSDBConnectOwner(string inServiceName, TBLOwner inTBLOwner)
        {
            if (inTBLOwner == null) throw new UserException(inServiceName + ": owner not found: " + INIAgentENV.OwnerID);
            m_FolderPath = Path.Combine(new UCSDBConnectCommon(inServiceName).m_FolderPath, inTBLOwner.m_OwnerCD);
            if (!Directory.Exists(m_FolderPath)) throw new UserException(inServiceName + ": owner store not found: " + m_FolderPath);
        }

        public void Dispose() { }
    }

    /// <summary>
    /// オーナートランザクション: 開いている間オーナーのストアを排他する
    /// </summary>
    public class UCSDBTransactionOwner : IDisposable
    {
        internal UCSDBConnectOwner m_UCSDBConnectOwner;                     // 接続
        private FileStream m_LockStream;                                    // 排他

        public UCSDBTransactionOwner(UCSDBConnectOwner inUCSDBConnectOwner)
        {
            m_UCSDBConnectOwner = inUCSDBConnectOwner;
            m_LockStream = new FileStream(Path.Combine(inUCSDBConnectOwner.m_FolderPath, ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }

        public void Dispose()
        {
            m_LockStream.Dispose();
        }
    }

    /// <summary>
    /// ノード
    /// </summary>
    public class TBLNode
    {
        /// <summary>
        /// ノード(フォルダがなければnull)
        /// </summary>
        public static TBLNode GetTBLNode(UCSDBConnectOwner inUCSDBConnectOwner, string inNodeID)
        {
            return inNodeID.Length > 0 && Directory.Exists(Path.Combine(inUCSDBConnectOwner.m_FolderPath, inNodeID)) ? new TBLNode() : null;
        }
    }

    /// <summary>
    /// エラー条件定義のアクセス
    /// </summary>
    public static class ErrorConditionDBAccess
    {
        public static void GetDefineNumbers(UCSDBConnectOwner inUCSDBConnectOwner, string inNodeID, out int outNode_ErrorCondition, out int outNode_ErrorExcept, out int outOwner_ErrorCondition, out int outOwner_ErrorExcept)
        {
            CentralStore.ReadDefineNumbers(inUCSDBConnectOwner.m_FolderPath, inNodeID, out outNode_ErrorCondition, out outNode_ErrorExcept, out outOwner_ErrorCondition, out outOwner_ErrorExcept);
        }

        /// <exception cref="UserException">異常な行がある場合</exception>
        public static void GetErrorConditions(UCSDBTransactionOwner inUCSDBTransactionOwner, string inNodeID, TBLNode inTBLNode, out int outNumber, out string[] outOptionType, out string[] outConditionKind, out string[] outLevelCondition,
            out string[] outConditionCode, out string[] outLevelUpper1, out string[] outLevelUpper2, out string[] outAUX1, out string[] outAUX2, out string[] outAUX3)
        {
            doCheck(CentralStore.ReadErrorConditions(inUCSDBTransactionOwner.m_UCSDBConnectOwner.m_FolderPath, inNodeID, out outNumber, out outOptionType, out outConditionKind, out outLevelCondition,
                out outConditionCode, out outLevelUpper1, out outLevelUpper2, out outAUX1, out outAUX2, out outAUX3));
        }

        /// <exception cref="UserException">異常な行がある場合</exception>
        public static void GetErrorExcepts(UCSDBTransactionOwner inUCSDBTransactionOwner, string inNodeID, TBLNode inTBLNode, out int outNumber, out string[] outConditionKind, out string[] outConditionCode)
        {
            doCheck(CentralStore.ReadErrorExcepts(inUCSDBTransactionOwner.m_UCSDBConnectOwner.m_FolderPath, inNodeID, out outNumber, out outConditionKind, out outConditionCode));
        }

        private static void doCheck(string inResult)
        {
            if (inResult != null) throw new UserException(inResult);
        }
    }
}

namespace lorrevia.com.UCS.WebGate
{
    /// <summary>
    /// Webゲートウェイのプロキシ: INIAgentENVのオーナーとノードについて答える。失敗時はfalseとResultMessage
    /// </summary>
    public class UCSWebProxy : IDisposable
    {
        private string m_OwnerFolderPath;                                   // オーナーのストア
        private string m_NodeFolderPath;                                    // ノードのストア
        private string m_ResultMessage = string.Empty;                      // 結果メッセージ

        public UCSWebProxy()
        {
            m_OwnerFolderPath = CentralStore.OwnerFolderPath;
            m_NodeFolderPath = Path.Combine(m_OwnerFolderPath, INIAgentENV.NodeID);
        }

        public string ResultMessage
        {
            get { return m_ResultMessage; }
        }

        public bool GetDefineNumbers(out int outINIFileUploadNumber, out int outNode_ErrorCondition, out int outNode_ErrorExcept, out int outOwner_ErrorCondition, out int outOwner_ErrorExcept)
        {
            outINIFileUploadNumber = doReadUploadNumber();
            CentralStore.ReadDefineNumbers(m_OwnerFolderPath, INIAgentENV.NodeID, out outNode_ErrorCondition, out outNode_ErrorExcept, out outOwner_ErrorCondition, out outOwner_ErrorExcept);
            return doCheck(null);
        }

        public bool GetErrorConditions(string inNodeID, out int outNumber, out string[] outOptionType, out string[] outConditionKind, out string[] outLevelCondition,
            out string[] outConditionCode, out string[] outLevelUpper1, out string[] outLevelUpper2, out string[] outAUX1, out string[] outAUX2, out string[] outAUX3)
        {
            return doCheck(CentralStore.ReadErrorConditions(m_OwnerFolderPath, inNodeID, out outNumber, out outOptionType, out outConditionKind, out outLevelCondition,
                out outConditionCode, out outLevelUpper1, out outLevelUpper2, out outAUX1, out outAUX2, out outAUX3));
        }

        public bool GetErrorExcepts(string inNodeID, out int outNumber, out string[] outConditionKind, out string[] outConditionCode)
        {
            return doCheck(CentralStore.ReadErrorExcepts(m_OwnerFolderPath, inNodeID, out outNumber, out outConditionKind, out outConditionCode));
        }

        /// <summary>
        /// アップロードされたINIファイル: INIFile/UploadNumber.txtの番号と、他の*.txtの内容(名前順)。なければ-1
        /// </summary>
        public bool GetINIFile(out int outINIFileUploadNumber, out string[] outINIFileStrings)
        {
            outINIFileUploadNumber = doReadUploadNumber();
            string tFolderPath = Path.Combine(m_NodeFolderPath, "INIFile");
            outINIFileStrings = outINIFileUploadNumber == -1 ? new string[0] : Directory.GetFiles(tFolderPath, "*.txt")
                .Where(t => Path.GetFileName(t) != "UploadNumber.txt").OrderBy(t => t, StringComparer.Ordinal).Select(File.ReadAllText).ToArray();
            return doCheck(null);
        }

        public void Dispose() { }

        private int doReadUploadNumber()
        {
            string tFilePath = Path.Combine(m_NodeFolderPath, "INIFile", "UploadNumber.txt");
            return File.Exists(tFilePath) ? CentralStore.ReadNumber(tFilePath) : -1;
        }

        private bool doCheck(string inResult)
        {
            if (!Directory.Exists(CentralStore.RootPath)) inResult = "Central store not found: " + CentralStore.RootPath;
            else if (!CentralStore.IsNodeRegistered) inResult = "Node not registered: " + INIAgentENV.OwnerCD + "/" + INIAgentENV.NodeID;
            m_ResultMessage = inResult ?? string.Empty;
            return inResult == null;
        }
    }
}

namespace lorrevia.com.UCS.Monitor
{
    /// <summary>
    /// 監視種別
    /// </summary>
    public enum WatcherTypeCode
    {
        Service
    }

    /// <summary>
    /// 監視メッセージ基底クラス
    /// </summary>
    public abstract class MNTBase
    {
        private UTCDateTime m_Time = UTCDateTime.NowDateTime;               // 監視時刻

        /// <summary>
        /// 監視メッセージファイル保存: Monitor/<ownerCD>_<時刻>.txt に1件1行
        /// </summary>
        public static void SaveUCSMonitorFiles(string inOwnerCD, MNTBase[] inMNTBases)
        {
            string tFolderPath = UCSEnvironments.BRGEnvironments.MonitorFolderPath;
            Directory.CreateDirectory(tFolderPath);
            File.AppendAllLines(Path.Combine(tFolderPath, inOwnerCD + "_" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + ".txt"), inMNTBases.Select(t => t.ToString()));
        }

        protected abstract IEnumerable<string> GetItems();

        public override string ToString()
        {
            return m_Time.DateTime.ToString("s") + "Z\t" + string.Join("\t", GetItems());
        }
    }

    /// <summary>
    /// サービス監視メッセージ
    /// </summary>
    public class MNTService : MNTBase
    {
        private WatcherTypeCode m_WatcherType;                              // 監視種別
        private string m_ServiceName;                                       // サービス名
        private ServiceControllerStatus m_Status;                           // サービス状態

        public MNTService(WatcherTypeCode inWatcherType, ServiceController inServiceController)
        {
            m_WatcherType = inWatcherType;
            m_ServiceName = inServiceController.ServiceName;
            m_Status = inServiceController.Status;
        }

        protected override IEnumerable<string> GetItems()
        {
            return new string[] { m_WatcherType.ToString(), m_ServiceName, m_Status.ToString() };
        }
    }
}

namespace lorrevia.com.UCS.Agent
{
    /// <summary>
    /// エージェント基底クラス: 監視センターへの直接送信
    /// </summary>
    public static class AGTBase
    {
        /// <summary>
        /// 送信結果
        /// </summary>
        public enum MonitorResult
        {
            Success,
            Final_ERROR_NodeStop,
            CentralServiceStopComplete,
            Error
        }

        public static MonitorResult WriteMonitorDirect(MNTBase[] inMNTBases)
        {
            return doWrite(inMNTBases.Select(t => t.ToString()));
        }

        /// <param name="inMessage">{ id, text }</param>
        public static MonitorResult WriteMonitorDirect(string[] inMessage)
        {
            return doWrite(new string[] { DateTime.UtcNow.ToString("s") + "Z\tMessage\t" + string.Join("\t", inMessage) });
        }

        /// <summary>
        /// <OwnerCD>/Monitor/<NodeID>.txt へ追記: ノード未登録・書き込み失敗はError、停止指示があればFinal_ERROR_NodeStop
        /// </summary>
        private static MonitorResult doWrite(IEnumerable<string> inLines)
        {
            string tOwnerFolderPath = CentralStore.OwnerFolderPath;
            if (!CentralStore.IsNodeRegistered) return MonitorResult.Error;
            try
            {
                Directory.CreateDirectory(Path.Combine(tOwnerFolderPath, "Monitor"));
                File.AppendAllLines(Path.Combine(tOwnerFolderPath, "Monitor", INIAgentENV.NodeID + ".txt"), inLines);
            }
            catch (Exception tException) when (tException is IOException || tException is UnauthorizedAccessException)
            {
                return MonitorResult.Error;
            }
            return File.Exists(Path.Combine(tOwnerFolderPath, INIAgentENV.NodeID, "NodeStop")) ? MonitorResult.Final_ERROR_NodeStop : MonitorResult.Success;
        }
    }
}
