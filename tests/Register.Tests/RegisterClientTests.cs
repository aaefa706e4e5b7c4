/*
 * Calls RegisterClient through the Host proxy, against the stub licence server reached as an HTTP
 * proxy. Static fields start the stub on a free port and create the ASP.NET domain once for all
 * tests. The constructor runs before every test, points http_proxy at the stub and deletes
 * info.key, so each test starts without a key. Tests cover the server's refusals, field checks, a
 * failed connection and how a missing, incomplete or corrupt key file is reported by
 * CheckKeyOnline and CheckState.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using Example;
using regsiter;
using Xunit;

//系统代理和 info.key 是共用的，测试不能并行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Register.Tests
{
    //与示例一样，在 ASP.NET 应用程序域里调用 RegisterClient，经系统代理访问授权服务器替身
    public class RegisterClientTests
    {
        static readonly string Proxy = StartLicenceServer();
        static readonly Host host = Host.Create();
        /// <summary>
        /// One level above the base directory is the same root that Host.Create gives the
        /// application domain, where info.key is kept.
        /// </summary>
        static readonly string KeyFile = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../info.key"));
        ClientFunction cf = new ClientFunction();
        string ErrMsg;

        public RegisterClientTests()
        {
            Environment.SetEnvironmentVariable("http_proxy", Proxy);
            File.Delete(KeyFile);
        }

        //在空闲端口上启动替身，返回它的代理地址
        static string StartLicenceServer()
        {
            // Binding to port 0 lets the system choose a free port; stopping the listener releases
            // it for the stub.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            new Thread(() => LicenceServer.Program.Main(new[] { port.ToString() })) { IsBackground = true }.Start();
            // Tries to connect up to 100 times, 100 ms apart, about 10 seconds in all; if the stub
            // never answers the address is still returned.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Close();
                    break;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            return "http://127.0.0.1:" + port;
        }

        //本机的 IP、MAC 和有效的申请资料，第 index 项换成 value
        string[] Fields(int index = -1, string value = null)
        {
            string[] MAC = cf.GetMAC().Split('|');
            // Slots in RegisterServer order: 0 IPName, 1 Mac, 2 CustName, 3 DomainName, 4
            // Contacts, 5 QQ, 6 Telephone, 7 Email; for example Fields(5, "1234a") puts a
            // non-numeric QQ.
            string[] fields = { MAC[1], MAC[0], "示例单位", "http://www.example.com", "张三", "12345678", "010-12345678", "zhangsan@example.com" };
            if (index >= 0)
            {
                fields[index] = value;
            }
            return fields;
        }

        bool Register(string[] f)
        {
            return host.RegisterServer(f[0], f[1], f[2], f[3], f[4], f[5], f[6], f[7], out ErrMsg);
        }

        //像申请成功时那样保存 info.key
        void SaveKey(string HIDCode)
        {
            RegisterInfo info = new RegisterInfo();
            info.SysType = "OA";
            // The MACCode is built from the part of GetMAC before '|', the same MAC the client
            // sends.
            info.MACCode = cf.GetMacCodeForKey("OA", cf.GetMAC().Split('|')[0]);
            info.HIDCode = HIDCode;
            info.EndTime = DateTime.Now.AddYears(1);
            using (FileStream fs = new FileStream(KeyFile, FileMode.Create))
            {
                new BinaryFormatter().Serialize(fs, info);
            }
        }

        [Fact]
        public void RegisterIsRefusedByServerAndSavesNoKey()
        {
            // Complete data makes the stub answer Err5, which the client reports as this message.
            Assert.False(Register(Fields()));
            Assert.Equal("该MAC已超过允许的授权次数", ErrMsg);
            Assert.False(File.Exists(KeyFile));
        }

        [Theory]
        [InlineData(2, "'\"", "请输入单位名称")]
        [InlineData(5, "1234a", "QQ必须是数字")]
        [InlineData(4, "张&三", "不允许使用特殊字符&")]
        [InlineData(7, "zhangsan.example.com", "邮箱格式错误")]
        [InlineData(1, "", "无法取得完整系统资料，拒绝授权！")]
        public void RegisterChecksFieldsBeforePosting(int index, string value, string message)
        {
            Assert.False(Register(Fields(index, value)));
            Assert.Equal(message, ErrMsg);
        }

        [Fact]
        public void RegisterWithoutServerFailsToConnect()
        {
            // Port 1 is taken to have no listener, so the request fails to connect.
            Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:1");
            Assert.False(Register(Fields()));
            Assert.Equal("连接服务器异常", ErrMsg);
        }

        [Fact]
        public void CheckKeyOnlineIsRefusedByServer()
        {
            // A complete key on file makes the stub answer Err2, reported as unlicensed.
            SaveKey("H0001");
            Assert.False(host.CheckKeyOnline(out ErrMsg));
            Assert.Equal("本软件未授权", ErrMsg);
        }

        [Fact]
        public void CheckKeyOnlineNeedsAValidKeyAndFullData()
        {
            // No key file, then a key with an empty HIDCode, then a file that is not a serialized
            // RegisterInfo each give their own message.
            Assert.False(host.CheckKeyOnline(out ErrMsg));
            Assert.Equal("本软件未授权", ErrMsg);
            SaveKey("");
            Assert.False(host.CheckKeyOnline(out ErrMsg));
            Assert.Equal("提交验证的资料不完整", ErrMsg);
            File.WriteAllText(KeyFile, "不是授权文件");
            Assert.False(host.CheckKeyOnline(out ErrMsg));
            Assert.Equal("授权文件异常", ErrMsg);
        }

        [Fact]
        public void CheckStateIsUnlicensedThenRefused()
        {
            // Without a key the state is 1; with a saved key that the stub refuses it is 2, with
            // the same message.
            Assert.Equal(1, host.CheckState(out ErrMsg));
            Assert.Equal("本软件未授权", ErrMsg);
            SaveKey("H0001");
            Assert.Equal(2, host.CheckState(out ErrMsg));
            Assert.Equal("本软件未授权", ErrMsg);
        }
    }
}
