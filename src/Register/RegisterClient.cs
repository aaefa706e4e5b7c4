/*
 * Checks and obtains a per-machine software license stored as a binary-serialized RegisterInfo in
 * info.key at the site root. Each check fingerprints the machine through ClientFunction, reads the
 * file through a binder that admits only RegisterInfo, asks the licensing server for the expiry
 * date, and writes the refreshed object back. RegisterServer validates the applicant's details,
 * submits them, and on success writes the first file from the server's comma-separated reply. All
 * methods report through an out message and share the info field, which a successful read replaces
 * with the file's contents.
 */
using System;
using System.Web;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace regsiter
{
    public class RegisterClient
    {
        ClientFunction cf = new ClientFunction();
        /// <summary>
        /// Holds only the constructor's SysType until a file read replaces it; after that, later
        /// calls on this instance use the stored SysType, MACCode and HIDCode.
        /// </summary>
        RegisterInfo info = new RegisterInfo();
        string filepath = "";
        public RegisterClient(string SysType)
        {
            // Needs a live HTTP request, since HttpContext.Current supplies the mapping of the
            // site root.
            filepath = HttpContext.Current.Server.MapPath("/") + "/info.key";
            info.SysType = SysType;
        }

        //客户端在线检查，并需要将客户码返回用于公司管理
        public bool CheckKeyOnline(out string ErrMsg)
        {
            // Only the MAC part is used; with no IP-enabled adapter it is an empty string and the
            // check still proceeds.
            string[] MAC = cf.GetMAC().Split('|');

            // Computed from the constructor's SysType before the file is read, while the URL below
            // sends the SysType taken from the file.
            string MacCode = cf.GetMacCodeForKey(info.SysType, MAC[0]);
            try
            {

                

                if (!File.Exists(filepath))//检查授权是否存在
                {
                    ErrMsg = "本软件未授权";
                    return false;
                }

                FileStream RdFs;
                try
                {
                    RdFs = new FileStream(filepath, FileMode.Open);
                    BinaryFormatter bft = new BinaryFormatter();
                    bft.Binder = new RegisterInfoBinder();
                    // A type the binder rejects or a truncated file throws here and is reported by
                    // the catch below as a bad license file.
                    info = bft.Deserialize(RdFs) as RegisterInfo;
                    RdFs.Close();
                }
                catch (Exception ex)
                {
                    ErrMsg = "授权文件异常";
                    return false;

                }
                // Values are joined into the query string without URL encoding; HIDCode comes from
                // the file written at registration.
                string webReq = "http://reg.licensing.example/RegisterServerCheck.ashx?SysType=" + info.SysType + "&MAC=" + MAC[0] + "&MACCode=" + MacCode + "&HIDCode=" + info.HIDCode;
                string PostData = "test";
                string Val = cf.RequestPost(PostData, webReq, true);

                // The server answers with Err1 to Err3 or a date string; Err0 can also come from
                // RequestPost itself after a local failure.
                switch (Val)
                {
                    case "Err0":
                        ErrMsg = "连接服务器异常";
                        return false;
                    case "Err1":
                        ErrMsg = "提交验证的资料不完整";
                        return false;
                    case "Err2":
                        ErrMsg = "本软件未授权";
                        return false;
                    case "Err3":
                        ErrMsg = "授权检查失败";
                        return false;
                    default:
                        // A reply that is not a parseable date throws FormatException, which the
                        // outer catch reports as a network error; only a date strictly earlier
                        // than now counts as expired.
                        if (Convert.ToDateTime(Val) < DateTime.Now)
                        {
                            ErrMsg = "授权已到期";
                            return false;
                        }
                        break;
                }

                // FileMode.Create truncates and rewrites the whole file, so the stored expiry
                // follows the latest server answer.
                info.EndTime = Convert.ToDateTime(Val);
                //将授权的到期日保存在文件里面
                FileStream RFs = new FileStream(filepath, FileMode.Create);
                BinaryFormatter Sf = new BinaryFormatter();
                Sf.Serialize(RFs, info);
                RFs.Close();
                ErrMsg = "验证成功";
                return true;

            }
            catch (Exception e)
            {
                ErrMsg = "网络连接异常";
                return false;
            }

        }

        //客户端在线检查，并需要将客户码返回用于公司管理
        public int CheckState(out string ErrMsg)
        {
            // Same sequence as CheckKeyOnline, but the result is a code: 1 when no license file
            // exists, 2 for every failure including expiry and exceptions, 3 when the server
            // confirms the license.
            string[] MAC = cf.GetMAC().Split('|');

            string MacCode = cf.GetMacCodeForKey(info.SysType, MAC[0]);
            try
            {



                if (!File.Exists(filepath))//检查授权是否存在
                {
                    ErrMsg = "本软件未授权";
                    return 1;
                }

                FileStream RdFs;
                try
                {
                    RdFs = new FileStream(filepath, FileMode.Open);
                    BinaryFormatter bft = new BinaryFormatter();
                    bft.Binder = new RegisterInfoBinder();
                    info = bft.Deserialize(RdFs) as RegisterInfo;
                    RdFs.Close();
                }
                catch (Exception ex)
                {
                    ErrMsg = "授权文件异常";
                    return 2;

                }
                string webReq = "http://reg.licensing.example/RegisterServerCheck.ashx?SysType=" + info.SysType + "&MAC=" + MAC[0] + "&MACCode=" + MacCode + "&HIDCode=" + info.HIDCode;
                string PostData = "test";
                string Val = cf.RequestPost(PostData, webReq, true);

                switch (Val)
                {
                    case "Err0":
                        ErrMsg = "连接服务器异常";
                        return 2;
                    case "Err1":
                        ErrMsg = "提交验证的资料不完整";
                        return 2;
                    case "Err2":
                        ErrMsg = "本软件未授权";
                        return 2;
                    case "Err3":
                        ErrMsg = "授权检查失败";
                        return 2;
                    default:
                        if (Convert.ToDateTime(Val) < DateTime.Now)
                        {
                            ErrMsg = "授权已到期";
                            return 2;
                        }
                        break;
                }

                info.EndTime = Convert.ToDateTime(Val);
                //将授权的到期日保存在文件里面
                FileStream RFs = new FileStream(filepath, FileMode.Create);
                BinaryFormatter Sf = new BinaryFormatter();
                Sf.Serialize(RFs, info);
                RFs.Close();
                // MACCode here is the value read from the file, not the MacCode computed above.
                ErrMsg = "服务器已经授权，授权码为"+info.MACCode+"，不需要重复申请，若有问题请联系客服！";
                return 3;

            }
            catch (Exception e)
            {
                ErrMsg = "网络连接异常";
                return 2;
            }

        }

        //向服务器申请授权
        public bool RegisterServer(string IPName, string Mac, string CustName, string DomainName, string Contacts, string QQ, string Telephone, string Email, out string ErrMsg)
        {
            // Quotes are stripped first, so the length limits below apply to the stripped text.
            IPName = cf.InitString(IPName);
            Mac = cf.InitString(Mac);
            CustName = cf.InitString(CustName);
            DomainName = cf.InitString(DomainName);
            Contacts = cf.InitString(Contacts);
            QQ = cf.InitString(QQ);
            Telephone = cf.InitString(Telephone);
            Email = cf.InitString(Email);

            //各种参数的有效性检查
            ErrMsg = "";
            // Each block below runs only while check is still true, so ErrMsg ends up holding the
            // first failing rule and later fields go unchecked.
            bool check = true;
            //单位名称
            if (check)
            {
                // Name is required, at most 30 chars, and may not contain '&', which would start a
                // new parameter in the unencoded query string built below.
                if (string.IsNullOrEmpty(CustName))
                {
                    check = false;
                    ErrMsg = "请输入单位名称";
                }
                else if (CustName.Length > 30)
                {
                    check = false;
                    ErrMsg = "单位名称太长";
                }
                else if (CustName.IndexOf("&") >= 0)
                {
                    check = false;
                    ErrMsg = "不允许使用特殊字符&";
                }


            }

            //域名
            if (check)
            {
                if (string.IsNullOrEmpty(DomainName) || DomainName == "http://")
                {
                    check = false;
                    ErrMsg = "请输入系统域名";
                }
                else if (DomainName.Length > 50)
                {
                    check = false;
                    ErrMsg = "系统域名太长";
                }
                else if (DomainName.IndexOf("&") >= 0)
                {
                    check = false;
                    ErrMsg = "不允许使用特殊字符&";
                }
            }

            //检查联系人
            if (check)
            {
                if (string.IsNullOrEmpty(Contacts))
                {
                    check = false;
                    ErrMsg = "请输入联系人";
                }
                else if (Contacts.Length > 20)
                {
                    check = false;
                    ErrMsg = "联系人太长";
                }
                else if (Contacts.IndexOf("&") >= 0)
                {
                    check = false;
                    ErrMsg = "不允许使用特殊字符&";
                }
            }


            //检查QQ号码
            if (check)
            {
                if (string.IsNullOrEmpty(QQ))
                {
                    check = false;
                    ErrMsg = "请输入QQ";
                }
                else if (QQ.Length > 20)
                {
                    check = false;
                    ErrMsg = "QQ太长";
                }
                else if (!cf.IsNumeric(QQ))
                {
                    // IsNumeric already allows digits only, so QQ needs no separate '&' check.
                    check = false;
                    ErrMsg = "QQ必须是数字";
                }
            }

            //检查电话
            if (check)
            {
                if (string.IsNullOrEmpty(Telephone))
                {
                    check = false;
                    ErrMsg = "请输入电话";
                }
                else if (Telephone.Length > 20)
                {
                    check = false;
                    ErrMsg = "电话太长";
                }
                else if (Telephone.IndexOf("&") >= 0)
                {
                    check = false;
                    ErrMsg = "不允许使用特殊字符&";
                }
            }

            //检查邮箱
            if (check)
            {
                if (string.IsNullOrEmpty(Email))
                {
                    check = false;
                    ErrMsg = "请输入邮箱";
                }
                else if (Email.Length > 50)
                {
                    check = false;
                    ErrMsg = "邮箱太长";
                }
                else if (Email.IndexOf("&") >= 0)
                {
                    check = false;
                    ErrMsg = "不允许使用特殊字符&";
                }
                else if (Email.IndexOf("@") < 0 || Email.IndexOf(".") < 1)
                {
                    check = false;
                    ErrMsg = "邮箱格式错误";
                }
            }




            //检查IP地址和MAC地址是否为空值
            if (check)
            {
                // IP and MAC come from the caller, not from GetMAC, so an empty value here means
                // the caller could not collect them.
                if (string.IsNullOrEmpty(IPName) || string.IsNullOrEmpty(Mac))
                {
                    check = false;
                    ErrMsg = "无法取得完整系统资料，拒绝授权！";
                }
            }

            if (check)
            {

                try
                {
                    // Set on info before the request, but it reaches the file only when the server
                    // reports success.
                    string MacCode = cf.GetMacCodeForKey(info.SysType, Mac);//生成合法KEY
                    info.MACCode = MacCode;


                    // Credentials and all applicant details ride in the query string; the POST
                    // body carries only the fixed text test.
                    string webReq = "http://reg.licensing.example/RegisterServer.ashx?SysType=" + info.SysType + "&IPName=" + IPName + "&MAC=" + Mac + "&UserName=admin&Password=PASSWORD_PLACEHOLDER" +
                        "&CustName=" + CustName + "&DomainName=" + DomainName + "&MACCode=" + MacCode + "&Contacts=" + Contacts + "&QQ=" + QQ + "&TelePhone=" + Telephone + "&Email=" + Email;
                    string PostData = "test";
                    string Val = cf.RequestPost(PostData, webReq, true);

                    // Err0 to Err5 are failures; any other reply is taken as success and parsed as
                    // a comma-separated list.
                    switch (Val)
                    {

                        case "Err0":
                            check = false;
                            ErrMsg = "连接服务器异常";
                            break;
                        case "Err1":
                            check = false;
                            ErrMsg = "提交的资料缺失";
                            break;
                        case "Err2":
                            check = false;
                            ErrMsg = "服务器返回资料错误";
                            break;
                        case "Err3":
                            check = false;
                            ErrMsg = "该MAC重复申请";
                            break;
                        case "Err4":
                            check = false;
                            ErrMsg = "服务器保存申请资料错误";
                            break;
                        case "Err5":
                            check = false;
                            ErrMsg = "该MAC已超过允许的授权次数";
                            break;
                        default:
                            // A success reply needs at least four comma-separated fields: index 1
                            // is the customer id shown to the user, 2 the HIDCode, 3 the expiry;
                            // fewer throw IndexOutOfRangeException, caught below.
                            string[] Vals = Val.Split(',');
                            // On success ErrMsg holds HTML with <br> breaks for display, not an
                            // error.
                            ErrMsg = "<br>客户标识码: " + Vals[1] + "<br>合法授权码: " + MacCode;
                            check = true;
                            break;
                    }

                   

                    if (check)//提交服务器完成，开始生成许可证,并保存许可证到文件
                    {

                        info.HIDCode = Val.Split(',')[2];
                        // DateTime.Parse uses the current culture, so the server's date format
                        // must match it.
                        info.EndTime = DateTime.Parse(Val.Split(',')[3]);
                        //将注册到的信息保存在文件里面
                        FileStream RFs = new FileStream(filepath, FileMode.Create);
                        BinaryFormatter Sf = new BinaryFormatter();
                        // Written without a binder; RegisterInfoBinder only matters when the file
                        // is read back.
                        Sf.Serialize(RFs, info);
                        RFs.Close();
                    }

                }
                catch (Exception ex)
                {
                    check = false;
                    // Any exception, including a malformed success reply or a file write error,
                    // turns into a failed application with its message appended.
                    ErrMsg = "申请授权失败,请重新申请" + ex.Message;
                }
            }

            return check;

        }

    }

    //只允许从授权文件中读取RegisterInfo
    sealed class RegisterInfoBinder : SerializationBinder
    {
        /// <summary>
        /// Consulted for each type named in the stream: only RegisterInfo's full name resolves, the
        /// assembly name is ignored, and anything else throws SerializationException, which the
        /// readers report as a bad license file.
        /// </summary>
        public override Type BindToType(string assemblyName, string typeName)
        {
            if (typeName == typeof(RegisterInfo).FullName)
            {
                return typeof(RegisterInfo);
            }
            throw new SerializationException("不允许的类型: " + typeName);
        }
    }

    /// <summary>
    /// BinaryFormatter stores these public fields by name in info.key, so renaming or retyping them
    /// stops existing license files from being read.
    /// </summary>
    [Serializable]
    public class RegisterInfo
    {
        public string SysType;
        public string MAC;
        public string MACCode;
        public string HIDCode;
        /// <summary>
        /// Expiry date as last reported by the server, refreshed on every successful check.
        /// </summary>
        public DateTime EndTime;
        public RegisterInfo() { }

        public RegisterInfo(string SysType, string MAC)
        {
            this.SysType = SysType;
            this.MAC = MAC;
        }
    }
}
