/*
 * Sets the node instance name from the computer name alone, passed through
 * NodeInstanceID_Common.GetNodeInstanceName, with no network lookup, retries, error flag or
 * logging.
 */
using lorrevia.com.UCS.Common;
using lorrevia.com.Bridge.Common;

namespace lorrevia.com.UCS.CentralUnit
{
    public class NodeInstanceID_OtherCloud
    {
        /// <summary>
        /// その他のノードのインスタンス名設定
        /// </summary>
        /// <param name="inUCSLeadingSRVBase">UCSLeadingSRVサービスベースクラス</param>
        public static void RefreshNodeInstanceID_OtherCloud(UCSLeadingSRVBase inUCSLeadingSRVBase)
        {
            //メタデータサービスがないため、コンピュータ名からインスタンス名を作る
            INIInstanceENV.NodeInstanceName = NodeInstanceID_Common.GetNodeInstanceName(BRGEnvironments.ComputerName);
        }
    }
}
