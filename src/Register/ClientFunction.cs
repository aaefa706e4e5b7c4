/*
 * Helper routines for a licensing client: an HTTP POST that never throws, a machine fingerprint
 * read from the network adapters through WMI, a short MD5-based key derived from that fingerprint,
 * and two small string checks used on form input.
 */
using System;
using System.Text;
using System.Net;
using System.Web;
using System.Management;
using System.Web.Security;
namespace regsiter
{
    public class ClientFunction
    {
        //向服务器提交资料并取得服务器返回资料，true为使用系统代理
        public string RequestPost(string PostData, string url, bool isProxy)
        {
            string reString = "";
            try
            {
                //要POST的数据
                byte[] postData = System.Text.Encoding.UTF8.GetBytes("s=" + HttpUtility.UrlEncode(PostData));

                //构造一个webclient 
                WebClient webClient = new WebClient();

                //添加POST的数据
                webClient.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
                webClient.Headers.Add("ContentLength", PostData.Length.ToString());
                if (isProxy)
                {
                    // With isProxy false the WebClient keeps its default proxy setting; true makes
                    // it use the system proxy explicitly.
                    webClient.Proxy = WebRequest.GetSystemWebProxy();
                }
                //POST数据  
                byte[] responseData = webClient.UploadData(url, "POST", postData);

                //返回内容
                reString = System.Text.Encoding.UTF8.GetString(responseData);

                webClient.Dispose();


                // Trimmed so callers can compare the reply exactly against codes such as Err1.
                return reString.Trim();
            }
            catch (Exception e)
            {
                // Any failure, including DNS errors, timeouts and the WebException thrown for an
                // HTTP error status, becomes "Err0", the same text callers treat as a server code,
                // so both land in one branch.
                reString = "Err0";
            }
            return reString;
        }

        //返回MAC地址和IP地址
        public string GetMAC()
        {
            string MAC = "";
            string IPName = "";



            // Appends the MAC of every IP-enabled adapter with no separator, while the IP is
            // overwritten so the last adapter with an address wins; with no such adapter the
            // result is just "|".
            ManagementClass mc = new ManagementClass("Win32_NetworkAdapterConfiguration");
            ManagementObjectCollection moc = mc.GetInstances();
            foreach (ManagementObject mo in moc)
            {
                if ((bool)mo["IPEnabled"])
                {
                    MAC += mo["MACAddress"].ToString();

                    string[] IPAddresses = (string[])mo["IPAddress"];
                    if (IPAddresses.Length > 0)
                    {
                        IPName = IPAddresses[0];
                    }
                }

            }

            return MAC + "|" + IPName;
        }


        public string GetMacCodeForKey(string InSysType, string str)
        {
            str = InSysType + str;
            // md5 with 16 keeps chars 8 to 23 of the 32-char hex digest; uppercased and prefixed,
            // SysType "A" gives "A" plus 16 hex digits, 17 chars.
            str = md5(str, 16).ToUpper();
            return InSysType + str;
        }

        public string md5(string str, int code)
        {
            if (code == 16)
            {
                return FormsAuthentication.HashPasswordForStoringInConfigFile(str, "MD5").ToLower().Substring(8, 16);
            }
            else
            {
                return FormsAuthentication.HashPasswordForStoringInConfigFile(str, "MD5").ToLower();
            }

        }


        /// <summary>
        /// Removes every single and double quote and turns null or empty into "", so O'Neil becomes
        /// ONeil and callers never get null back.
        /// </summary>
        public string InitString(string str)
        {
            if (!string.IsNullOrEmpty(str))
            {
                str = str.Replace("'", "");
                str = str.Replace("\"", "");
            }
            else
            {
                str = "";
            }
            return str;
        }

        //判断字符串是否为数字
        public bool IsNumeric(string str)
        {
            // Only ASCII 0 to 9 count, so a sign, space, decimal point or full-width digit makes
            // "12a"-style input fail; null and empty also fail.
            if (str == null || str == "")
            {
                return false;
            }
            char[] charArray = str.ToCharArray();
            for (int i = 0; i < charArray.Length; i++)
            {
                if (charArray[i] < '0' || charArray[i] > '9')
                {
                    return false;
                }
            }
            return true;
        }

    }

}
