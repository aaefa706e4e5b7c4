// 替身：Windows 的 WMI（System.Management）。Mono 没有实现 WMI，调用即抛出 NotImplementedException，
// 这里只有 ClientFunction.GetMAC 用到的成员，从本机真实的网卡（System.Net.NetworkInformation）取得资料。
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace System.Management
{
    //WMI 类，只支持 Win32_NetworkAdapterConfiguration
    public class ManagementClass
    {
        string path;
        public ManagementClass(string path)
        {
            this.path = path;
        }

        //列出本机网卡，与 WMI 一样不含回环网卡
        public ManagementObjectCollection GetInstances()
        {
            if (path != "Win32_NetworkAdapterConfiguration")
            {
                throw new NotSupportedException("替身只支持 Win32_NetworkAdapterConfiguration: " + path);
            }
            ManagementObjectCollection moc = new ManagementObjectCollection();
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                {
                    continue;
                }
                //IPv4 地址在前，与 WMI 一样
                IPAddress[] ips = ni.GetIPProperties().UnicastAddresses.Select(a => a.Address)
                    .OrderBy(a => a.AddressFamily != AddressFamily.InterNetwork).ToArray();
                ManagementObject mo = new ManagementObject();
                //网卡已启用且有 IPv4 地址
                mo.properties["IPEnabled"] = ni.OperationalStatus == OperationalStatus.Up && ips.Length > 0 && ips[0].AddressFamily == AddressFamily.InterNetwork;
                mo.properties["MACAddress"] = string.Join(":", ni.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")));
                mo.properties["IPAddress"] = ips.Select(a => a.ToString()).ToArray();
                moc.items.Add(mo);
            }
            return moc;
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        internal List<ManagementObject> items = new List<ManagementObject>();

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }
    }

    //一个 WMI 实例，按属性名取值
    public class ManagementObject
    {
        internal Dictionary<string, object> properties = new Dictionary<string, object>();

        public object this[string propertyName]
        {
            // A property name that was never set throws KeyNotFoundException in this stub, whereas
            // WMI throws ManagementException.
            get { return properties[propertyName]; }
        }
    }
}
