// 替身：授权服务器 reg.licensing.example，这里无法取得。只有客户端调用的两个处理程序，并且总是拒绝授权：
// 从不返回授权码或到期日，任何参数、设置或文件都不能改变这一点。
// 用法：mono LicenceServer.exe 端口；客户端经系统代理访问，http_proxy=http://127.0.0.1:端口
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace LicenceServer
{
    public class Program
    {
        //申请授权需要的参数
        static readonly string[] RegisterFields = { "SysType", "IPName", "MAC", "MACCode", "CustName", "DomainName", "Contacts", "QQ", "TelePhone", "Email" };
        //在线验证需要的参数
        static readonly string[] CheckFields = { "SysType", "MAC", "MACCode", "HIDCode" };

        public static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            //经代理的请求仍带着 reg.licensing.example 主机名，所以接受任何主机名
            listener.Prefixes.Add("http://+:" + int.Parse(args[0]) + "/");
            listener.Start();
            Console.WriteLine("授权服务器替身在端口 " + args[0] + " 上运行");
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                string Val = Answer(ctx.Request);
                if (Val == null)
                {
                    ctx.Response.StatusCode = 404;
                    Val = "";
                }
                byte[] data = Encoding.UTF8.GetBytes(Val);
                ctx.Response.OutputStream.Write(data, 0, data.Length);
                ctx.Response.Close();
            }
        }

        //资料缺失返回 Err1，否则拒绝：申请为 Err5（超过授权次数），验证为 Err2（未授权）
        static string Answer(HttpListenerRequest req)
        {
            switch (Path.GetFileName(req.Url.AbsolutePath))
            {
                case "RegisterServer.ashx":
                    return RegisterFields.Any(f => string.IsNullOrEmpty(req.QueryString[f])) ? "Err1" : "Err5";
                case "RegisterServerCheck.ashx":
                    return CheckFields.Any(f => string.IsNullOrEmpty(req.QueryString[f])) ? "Err1" : "Err2";
                default:
                    return null;
            }
        }
    }
}
