/**
 * @file   Event_Stop.cs
 * @brief  UCSLeadingSRVサービスイベントクラスソースファイル
 */

using lorrevia.com.Bridge.Common;                // DisposeBase
using lorrevia.com.UCS.Leading;                  // INILeadingNotification
using lorrevia.com.UCS.Agent;                    // AGTBase

namespace lorrevia.com.UCS.CentralUnit
{
    /// <summary>
    /// UCSLeadingSRVサービス停止イベントクラス
    /// </summary>
    public class Event_Stop : DisposeBase
    {
        // UCSLeadingSRVサービスベースクラス
        private UCSLeadingSRVBase m_UCSLeadingSRVBase;                      // UCSLeadingSRVサービスベースクラス

        /// <summary>
        /// UCSLeadingSRVサービス停止制御クラスコンストラクタ
        /// </summary>
        /// <param name="inUCSLeadingSRVBase">UCSLeadingSRVサービスベースクラス</param>
        public Event_Stop(UCSLeadingSRVBase inUCSLeadingSRVBase)
        {
            // Disposeの解放メソッドを設定
            AddRelease(doRelease);

            // 後始末
            try
            {
                // 引数退避
                m_UCSLeadingSRVBase = inUCSLeadingSRVBase;
            }
            catch
            {
                // AddRelease was called before this block, so doRelease runs both on this failure
                // path and on a later Dispose. Either way it leaves the base reference null.
                // SendStopMessage and SendShutdownMessage dereference that field, so they belong
                // before Dispose. Each of them does nothing when its notification setting is off,
                // and writes its info log only when WriteMonitorDirect returns Success.
                doRelease();
                // The original exception reaches the caller unchanged after the field has been
                // cleared.
                throw;
            }
        }

        /// <summary>
        /// 解放処理
        /// </summary>
        private void doRelease()
        {
            // フィールドクリア
            m_UCSLeadingSRVBase = null;
        }

        /// <summary>
        /// サービス停止通知処理
        /// </summary>
        /// <exception cref="Exceptions">ファイルの読込みに失敗しました。</exception>
        /// <exception cref="Exceptions">ファイルの作成位置に接続できないため、読込み・作成・上書きできませんでした。</exception>
        /// <exception cref="Exceptions">ファイルの設定データが異常です。</exception>
        public void SendStopMessage()
        {
            // サービス停止メッセージ送信オフの場合は何もしない
            if (!INILeadingNotification.UseServiceStop) return;

            // サービス停止の通知
            if (m_UCSLeadingSRVBase.WriteMonitorDirect(m_UCSLeadingSRVBase.BRGLogWriter.Resource.GetMessage(6980)) == AGTBase.MonitorResult.Success)
            {
                // Write_Info(6981, サービス停止通知の送信に成功しました。)
                m_UCSLeadingSRVBase.WriteInformationMessage(6981);
            }
        }

        /// <summary>
        /// サーバシャットダウン通知処理
        /// </summary>
        /// <exception cref="Exceptions">ファイルの作成位置に接続できないため、読込み・作成・上書きできませんでした。</exception>
        /// <exception cref="Exceptions">ファイルの設定データが異常です。</exception>
        public void SendShutdownMessage()
        {
            // サーバシャットダウンメッセージ送信オフの場合は何もしない
            if (!INILeadingNotification.UseServerShutdown) return;

            // シャットダウンの通知
            if (m_UCSLeadingSRVBase.WriteMonitorDirect(m_UCSLeadingSRVBase.BRGLogWriter.Resource.GetMessage(6990)) == AGTBase.MonitorResult.Success)
            {
                // Write_Info(6991, サーバシャットダウン通知の送信に成功しました。)
                m_UCSLeadingSRVBase.WriteInformationMessage(6991);
            }
        }
    }
}
