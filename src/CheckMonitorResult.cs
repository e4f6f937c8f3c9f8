/**
 * @file   CheckMonitorResult.cs
 * @brief  UCSLeadingSRVサービス死活監視判定結果ソースファイル
 */

namespace lorrevia.com.UCS.CentralUnit
{
    /// <summary>
    /// サービス死活監視の判定結果
    /// </summary>
    public enum CheckMonitorResult
    {
        NoSend,                                                             // 送信対象なし
        ChangedStatus,                                                      // 状態変更あり
        Timeout                                                             // 監視送信時間経過
    }
}
