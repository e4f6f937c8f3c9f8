/*
 * Gets this node's cloud instance ID by reading it over HTTP from a configured URL, with retries,
 * and stores it and an error flag in INIInstanceENV. RefreshNodeInstanceID_Amazon drives the flow:
 * doGetAmazonInstanceID loops over doAccess2Amazon, which makes one request per call, using the
 * URL, timeout, retry limit, retry interval and name pattern from INIInstanceConditionENV_Amazon.
 * Once the ID is settled, a change reported by UpdatedAttribute is logged and flagged. The ID is
 * then put into the configured pattern and passed to NodeInstanceID_Common to build the node
 * instance name.
 */
using System;
using System.Text;
using lorrevia.com.UCS.Common;
using lorrevia.com.Bridge.Common;
using System.Net;
using System.IO;

namespace lorrevia.com.UCS.CentralUnit
{
    public class NodeInstanceID_Amazon
    {
        public static void RefreshNodeInstanceID_Amazon(UCSLeadingSRVBase inUCSLeadingSRVBase)
        {
            // Taken before the ID can be overwritten so that warning 3038 can show the old and new
            // values together.
            string lastInstanceID = INIInstanceENV.AmazonInstanceID;
            string amazonInstanceID;
            string errMsg;
            if(doGetAmazonInstanceID(inUCSLeadingSRVBase, out amazonInstanceID, out errMsg))
            {
                INIInstanceENV.AmazonInstanceID = amazonInstanceID;
                INIInstanceENV.Attribute_Error = false;
            }
            else
            {
                // A failed refresh keeps any ID already held. Only when none exists is a
                // host-based fallback used, so a computer named NODE01 gives NODE01_InstanceID and
                // the name pattern still gets a non-empty value.
                if(string.IsNullOrEmpty(INIInstanceENV.AmazonInstanceID))
                {
                    INIInstanceENV.AmazonInstanceID = BRGEnvironments.ComputerName + "_InstanceID";
                }

                //異常を通知
                inUCSLeadingSRVBase.WriteErrorMessage(3039, new string[] { INIInstanceENV.AmazonInstanceID, errMsg });
                // A later successful refresh clears this flag again.
                INIInstanceENV.Attribute_Error = true;
            }

            //属性が更新されたら、ログを出力しておく
            if(INIInstanceENV.UpdatedAttribute == true)
            {
                // This check runs after both the success and the failure path, so a switch to the
                // fallback ID is also logged if UpdatedAttribute reports it.
                inUCSLeadingSRVBase.WriteWarningMessage(3038, new string[] { lastInstanceID, INIInstanceENV.AmazonInstanceID });

                //属性が更新されたことはタグに反映する
                INIInstanceENV.RefreshInstanceID = true;
            }

            //インスタンス名を作る
            INIInstanceENV.NodeInstanceName = doGetNodeInstanceName();
        }

        //Amazon Instance名の取得
        private static bool doGetAmazonInstanceID(UCSLeadingSRVBase inUCSLeadingSRVBase, out string outAmazonInstanceID, out string outErrorMessage)
        {
            outAmazonInstanceID = null;
            outErrorMessage = null;

            //リトライしながらAmazonのインスタンスIDを取得する
            int iRetryCount = 0;
            // Attempts total MaximumRetryCount + 1: the first request and at most MaximumRetryCount
            // retries. For example, a limit of 3 gives 4 requests and 3 sleeps, and a limit of 0
            // gives 1 request. Sleep blocks the calling thread, so the worst-case delay is about
            // the number of attempts times HttpTimeoutMilliseconds plus the sleeps.
            while(true)
            {
                // Each attempt overwrites both out values, so on final failure the caller sees
                // only the last attempt's error message.
                if(doAccess2Amazon(inUCSLeadingSRVBase, out outAmazonInstanceID, out outErrorMessage) == true)
                {
                    //取得成功
                    return true;
                }
                else
                {
                    //取得失敗
                    if(iRetryCount >= INIInstanceConditionENV_Amazon.MaximumRetryCount)
                    {
                        //リトライ失敗
                        return false;
                    }
                    else
                    {
                        //リトライ
                        iRetryCount++;
                        //リトライ間隔の休憩
                        System.Threading.Thread.Sleep(INIInstanceConditionENV_Amazon.RetryIntervalMilliseconds);
                    }
                }
            }
        }

        //Amazonにアクセスしてインスタンスの情報を取得する
        private static bool doAccess2Amazon(UCSLeadingSRVBase inUCSLeadingSRVBase, out string outAmazonInstanceID, out string outErrorMessage)
        {
            outAmazonInstanceID = null;
            outErrorMessage = null;

            try
            {
                //Amazonの基本属性情報を取得する.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(INIInstanceConditionENV_Amazon.URL2InstanceID);
                // Bounds the wait in GetResponse. On expiry a WebException is thrown and the catch
                // below turns it into message 3032.
                request.Timeout = INIInstanceConditionENV_Amazon.HttpTimeoutMilliseconds;
                using(WebResponse response = request.GetResponse())
                using(Stream stream = response.GetResponseStream())
                {
                    StreamReader sr = new StreamReader(stream, Encoding.ASCII);
                    // The whole body is taken as the ID as it stands, with no trimming or check
                    // beyond the empty test below.
                    outAmazonInstanceID = sr.ReadToEnd();
                    response.Close();

                    //instanceid属性がない
                    if(string.IsNullOrEmpty(outAmazonInstanceID))
                    {
                        // An empty body counts as a failure so that the retry loop tries again.
                        // The out ID is left as an empty string.
                        inUCSLeadingSRVBase.WriteWarningMessage(3031, new string[0]);
                        outErrorMessage = inUCSLeadingSRVBase.MyResource.GetMessage(3031, new string[0]);
                        return false;
                    }    
                }

                //Amazon_Instanceなどのクラウドノードのインスタンス属性情報を取得した.
                return true;
            }
            catch(Exception err)
            {
                // Any exception, including an HTTP error status or timeout thrown by GetResponse,
                // becomes a false result with message 3032, so the caller retries instead of the
                // exception propagating.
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
            return NodeInstanceID_Common.GetNodeInstanceName(INIInstanceConditionENV_Amazon.NodeInstanceNamePattern.Replace("%AmazonInstanceID%", INIInstanceENV.AmazonInstanceID));
        }
    }
}
