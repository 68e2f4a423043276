/*
 * Holds the system information a Sky box reports, as plain properties with no logic; the client's
 * poll reports modelNumber and serialNumber, inverts activeStandby to get power, and parses
 * modelNumber to choose the control port.
 */
using Crestron.SimplSharp;
using Newtonsoft.Json;

namespace Zenvatix.SimplSharp.Sky
{
    public class SkyApiResponse
    {
        public string ASVersion { get; set; }
        public bool DRMActivationStatus { get; set; }
        public string IPAddress { get; set; }
        public string MACAddress { get; set; }
        /// <summary>
        /// True means standby; the client sets its power flag to the opposite of this value.
        /// </summary>
        public bool activeStandby { get; set; }
        public string airplayID { get; set; }
        public string btID  { get; set; }
        public string deviceID { get; set; }
        public string estVersion { get; set; }
        public bool gateway { get; set; }
        public string gatewayIPAddress { get; set; }
        public string hardwareName { get; set; }
        public string householdToken { get; set; }
        public string manufacturer { get; set; }
        public bool meshEnabled { get; set; }
        /// <summary>
        /// Digits between the first character and the first dot pick the port: "X120.1" gives 120,
        /// so 49160; "X50.1" gives 50, so 5900; no dot keeps 49160.
        /// </summary>
        public string modelNumber { get; set; }
        public double networkVersion { get; set; }
        public string purchasebalance { get; set; }
        public string purchaselimit { get; set; }
        public string receiverID { get; set; }
        public string serialNumber { get; set; }
        public int systemUptime { get; set; }
        public bool uhdCapable { get; set; }
        public string versionNumber { get; set; }
        public string viewingCardNumber { get; set; }
        public string wakeReason { get; set; }



    }
}
