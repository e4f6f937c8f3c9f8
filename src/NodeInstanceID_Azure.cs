/*
 * Determines this node's Azure instance ID and builds the node instance name from it.
 * RefreshNodeInstanceID_Azure calls doGetAzureInstanceID, which repeats doAccess2Azure (an HTTP
 * request to the configured metadata URL) until one attempt succeeds or the retries run out. On
 * success the ID goes into INIInstanceENV. On failure the ID already held is kept, or one is made
 * from the computer name, and an error is logged; either way the Attribute_Error flag is set. All
 * results are shared through the static INIInstanceENV properties, and the caller's thread blocks
 * during every attempt and retry pause.
 */
using System;
using System.Text;
using lorrevia.com.UCS.Common;
using lorrevia.com.Bridge.Common;
using System.Net;
using System.IO;

namespace lorrevia.com.UCS.CentralUnit
{
    public class NodeInstanceID_Azure
    {
        /// <summary>
        /// AzureのインスタンスIDとインスタンス名のリフレッシュ
        /// </summary>
        /// <param name="inUCSLeadingSRVBase">UCSLeadingSRVサービスベースクラス</param>
        public static void RefreshNodeInstanceID_Azure(UCSLeadingSRVBase inUCSLeadingSRVBase)
        {
            // Taken before any update so that warning 3038 can report the old ID next to the new
            // one.
            string lastInstanceID = INIInstanceENV.AzureInstanceID;
            string azureInstanceID;
            string errMsg;
            // Each attempt can block for up to HttpTimeoutMilliseconds waiting for the response,
            // and there is a pause between attempts, so a long outage stalls this call for several
            // timeouts.
            if(doGetAzureInstanceID(inUCSLeadingSRVBase, out azureInstanceID, out errMsg))
            {
                // The whole response body becomes the ID exactly as received, with no trimming or
                // parsing.
                INIInstanceENV.AzureInstanceID = azureInstanceID;
                INIInstanceENV.Attribute_Error = false;
            }
            else
            {
                //取得できたことがなければコンピュータ名から作る
                if(string.IsNullOrEmpty(INIInstanceENV.AzureInstanceID))
                {
                    // The fallback applies only when no ID has ever been held, so an ID fetched
                    // earlier survives later failures. For example, computer name NODE01 gives
                    // NODE01_InstanceID.
                    INIInstanceENV.AzureInstanceID = BRGEnvironments.ComputerName + "_InstanceID";
                }

                //異常を通知
                inUCSLeadingSRVBase.WriteErrorMessage(3039, new string[] { INIInstanceENV.AzureInstanceID, errMsg });
                // The error flag is set even when a fallback ID is in use, so a made-up ID is
                // still marked as an error.
                INIInstanceENV.Attribute_Error = true;
            }

            //属性が更新されたら、ログを出力しておく
            if(INIInstanceENV.UpdatedAttribute == true)
            {
                // Parameters are ordered {previous ID, current ID}.
                inUCSLeadingSRVBase.WriteWarningMessage(3038, new string[] { lastInstanceID, INIInstanceENV.AzureInstanceID });

                //属性が更新されたことはタグに反映する
                INIInstanceENV.RefreshInstanceID = true;
            }

            //インスタンス名を作る
            INIInstanceENV.NodeInstanceName = doGetNodeInstanceName();
        }

        //Azure Instance名の取得
        private static bool doGetAzureInstanceID(UCSLeadingSRVBase inUCSLeadingSRVBase, out string outAzureInstanceID, out string outErrorMessage)
        {
            //リトライしながらAzureのインスタンスIDを取得する(最初の1回とMaximumRetryCount回のリトライ)
            int iRetryCount = 0;
            // Retry trace with MaximumRetryCount = 2: fail, 0 < 2 so the count becomes 1 and it
            // sleeps; fail, the count becomes 2 and it sleeps; fail, 2 >= 2 so it returns false.
            // That is three attempts and two pauses. A value of 0 or less gives a single attempt.
            while(true)
            {
                // The out values of the last attempt are the ones returned, so errMsg always
                // describes the final failure.
                if(doAccess2Azure(inUCSLeadingSRVBase, out outAzureInstanceID, out outErrorMessage) == true)
                {
                    //取得成功
                    return true;
                }
                else if(iRetryCount >= INIInstanceConditionENV_Azure.MaximumRetryCount)
                {
                    //リトライ失敗
                    return false;
                }
                else
                {
                    //リトライ
                    iRetryCount++;
                    //リトライ間隔の休憩
                    System.Threading.Thread.Sleep(INIInstanceConditionENV_Azure.RetryIntervalMilliseconds);
                }
            }
        }

        //Azureにアクセスしてインスタンスの情報を取得する
        private static bool doAccess2Azure(UCSLeadingSRVBase inUCSLeadingSRVBase, out string outAzureInstanceID, out string outErrorMessage)
        {
            // Both outs are set first, so every return path, including the catch, leaves them
            // defined.
            outAzureInstanceID = null;
            outErrorMessage = null;

            try
            {
                //Azureのメタデータサービスはヘッダ Metadata: true を求める
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(INIInstanceConditionENV_Azure.URL2InstanceID);
                // Applies to getting the response from GetResponse.
                request.Timeout = INIInstanceConditionENV_Azure.HttpTimeoutMilliseconds;
                request.Headers.Add("Metadata", "true");
                // GetResponse throws a WebException on a connection failure or an error HTTP
                // status. That lands in the catch below and is treated as a failed attempt.
                using(WebResponse response = request.GetResponse())
                using(Stream stream = response.GetResponseStream())
                {
                    // The body is decoded as ASCII, so any byte outside ASCII becomes '?' in the
                    // ID.
                    StreamReader sr = new StreamReader(stream, Encoding.ASCII);
                    // The configured URL must therefore return the bare ID as plain text; a JSON
                    // or other structured body would be stored whole.
                    outAzureInstanceID = sr.ReadToEnd();

                    //instanceid属性がない
                    if(string.IsNullOrEmpty(outAzureInstanceID))
                    {
                        // An empty body counts as a failure. It is logged per attempt and also
                        // returned as text, so the caller's error 3039 can include it.
                        inUCSLeadingSRVBase.WriteWarningMessage(3031, new string[0]);
                        outErrorMessage = inUCSLeadingSRVBase.MyResource.GetMessage(3031, new string[0]);
                        return false;
                    }
                }

                //Azure_Instanceのインスタンス属性情報を取得した.
                return true;
            }
            catch(Exception err)
            {
                // Every failed attempt logs its own warning, so one refresh that runs out of
                // retries writes one 3031 or 3032 warning per attempt plus a single 3039 error.
                string strErrorMsg = UserException.GetExceptionMessage(err);
                inUCSLeadingSRVBase.WriteWarningMessage(3032, new string[] { strErrorMsg });
                outErrorMessage = inUCSLeadingSRVBase.MyResource.GetMessage(3032, new string[] { strErrorMsg });
                return false;
            }
        }

        //インスタンス名の取得
        private static string doGetNodeInstanceName()
        {
            //Common関数を呼んで、名前付にしてもらう
            return NodeInstanceID_Common.GetNodeInstanceName(INIInstanceConditionENV_Azure.NodeInstanceNamePattern.Replace("%AzureInstanceID%", INIInstanceENV.AzureInstanceID));
        }
    }
}
