/*
 * Runs a command-line example that either prints the adapter string from GetMAC or creates an
 * ASP.NET application domain and calls a RegisterClient inside it. Main picks the action from the
 * first argument. Create builds the domain with its root one directory above the program and
 * returns a Host living there. Each public method calls Client, which installs a fresh HttpContext
 * and builds a RegisterClient for "OA" before forwarding the call. Main prints the boolean or
 * integer result followed by ErrMsg.
 */
using System;
using System.IO;
using System.Web;
using System.Web.Hosting;
using regsiter;

namespace Example
{
    //调用授权客户端的示例：在本进程里建立 ASP.NET 应用程序域（info.key 保存在站点根目录）
    public class Host : MarshalByRefObject
    {
        //建立应用程序域，站点根目录是本程序所在目录的上一级，Mono 只在站点的 bin 目录里找本类的程序集
        public static Host Create()
        {
            string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));
            // Host derives from MarshalByRefObject, so the caller gets a proxy and every instance
            // method runs inside the new application domain, not the console's.
            return (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", root);
        }

        //在一个请求里建立客户端，使 HttpContext.Current 可用
        RegisterClient Client()
        {
            // Each forwarding call gets its own context, so nothing from an earlier call's request
            // is shared.
            HttpContext.Current = new HttpContext(new SimpleWorkerRequest("", "", new StringWriter()));
            return new RegisterClient("OA");
        }

        public bool RegisterServer(string IPName, string Mac, string CustName, string DomainName, string Contacts, string QQ, string Telephone, string Email, out string ErrMsg)
        {
            return Client().RegisterServer(IPName, Mac, CustName, DomainName, Contacts, QQ, Telephone, Email, out ErrMsg);
        }

        public bool CheckKeyOnline(out string ErrMsg)
        {
            return Client().CheckKeyOnline(out ErrMsg);
        }

        public int CheckState(out string ErrMsg)
        {
            return Client().CheckState(out ErrMsg);
        }

        //命令：mac | register 单位名称 域名 联系人 QQ 电话 邮箱 | check | state
        static void Main(string[] args)
        {
            ClientFunction cf = new ClientFunction();
            string ErrMsg;
            switch (args.Length > 0 ? args[0] : "")
            {
                case "mac":
                    Console.WriteLine(cf.GetMAC());
                    break;
                // "register" with any other argument count falls through to the usage line.
                case "register" when args.Length == 7:
                    // The part of GetMAC's text before '|' is passed as Mac and the part after it
                    // as IPName, matching RegisterServer's order of IPName first.
                    string[] MAC = cf.GetMAC().Split('|');
                    Console.WriteLine(Create().RegisterServer(MAC[1], MAC[0], args[1], args[2], args[3], args[4], args[5], args[6], out ErrMsg) + " " + ErrMsg);
                    break;
                case "check":
                    Console.WriteLine(Create().CheckKeyOnline(out ErrMsg) + " " + ErrMsg);
                    break;
                case "state":
                    Console.WriteLine(Create().CheckState(out ErrMsg) + " " + ErrMsg);
                    break;
                default:
                    Console.WriteLine("用法: Example.exe mac | register 单位名称 域名 联系人 QQ 电话 邮箱 | check | state");
                    break;
            }
        }
    }
}
