/*
 * Holds the helpers shared by the per-cloud instance ID code. GetNodeInstanceName turns any text
 * into a restricted name, and both the Azure and the other-cloud paths pass their names through
 * it. GetNodeInformation derives a machine identifier by hashing the computer name together with
 * the MAC addresses of the network interfaces.
 */
using System;
using System.Linq;
using System.Text;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using lorrevia.com.Bridge.Common;

namespace lorrevia.com.UCS.CentralUnit
{
    public class NodeInstanceID_Common
    {
        /// <summary>
        /// インスタンス名: 前後の空白を除き、英数字・'-'・'_'・'.'以外は'_'にする
        /// </summary>
        /// <param name="inName">名前</param>
        public static string GetNodeInstanceName(string inName)
        {
            // Example: " my node#1 " becomes "my_node_1". char.IsLetterOrDigit accepts Unicode
            // letters, so non-ASCII letters are kept. An empty or all-blank input gives an empty
            // string.
            return new string(inName.Trim().Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '.' ? c : '_').ToArray());
        }

        /// <summary>
        /// WindowsSIDの代わりの識別子: コンピュータ名とネットワークインタフェースのMACアドレス(整列)のSHA-256
        /// </summary>
        public static string GetNodeInformation()
        {
            // Sorting makes the hash independent of the order in which interfaces are listed.
            // Interfaces with no physical address contribute empty entries, which still count.
            string[] macAddresses = NetworkInterface.GetAllNetworkInterfaces().Select(n => n.GetPhysicalAddress().ToString()).OrderBy(m => m, StringComparer.Ordinal).ToArray();
            string information = BRGEnvironments.ComputerName + "," + string.Join(",", macAddresses);
            // Yields 64 uppercase hex characters. The value changes whenever the computer name or
            // the set of interface addresses changes.
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(information)));
        }
    }
}
