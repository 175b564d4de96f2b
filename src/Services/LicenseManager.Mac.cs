using System.Linq;
using System.Net.NetworkInformation;

namespace TaxAutoDown
{
    public static partial class LicenseManager
    {
        /// <summary>
        /// 현재 PC MAC 주소 (루프백 제외, 동작 중인 첫 네트워크 어댑터) — 예: AA:BB:CC:DD:EE:FF
        /// </summary>
        public static string GetMacAddress()
        {
            var nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n =>
                n.OperationalStatus == OperationalStatus.Up &&
                n.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                n.GetPhysicalAddress().GetAddressBytes().Length == 6);
            if (nic == null) return "";

            return string.Join(":", nic.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")));
        }
    }
}
