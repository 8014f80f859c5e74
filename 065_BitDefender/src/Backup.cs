/*
 * Newtonsoft.Json data classes that mirror the nested JSON of the BitDefender settings data file,
 * with each JsonProperty naming the key a member is read from. Settings is the hub. The root
 * object holds one, many feature wrappers (ransomware, camera, firewall, VShield, safe files and
 * others) hold their own under "settings", and a Settings can hold another Settings, so one type
 * describes every level. At any given level, members whose keys are absent stay null, false or
 * zero. Program deserializes through BitDefenderDataFile and walks down to the Enabled field of
 * the VShield, RansomwareProtection and Firewall settings.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace BitDefender             // Default Application Name
{
    /// <summary>
    /// Feature wrapper whose whole body is a Settings object; Program reads its Settings.Enabled as
    /// the first, provisional value of the antimalware state.
    /// </summary>
    public class RansomwareProtection
    {

        [JsonProperty("settings")]
        public Settings Settings { get; set; }
     }
    /// <summary>
    /// Toggles for the "work" optimizer profile; each bool maps one JSON key, and a key missing
    /// from the file leaves its bool false.
    /// </summary>
    public class Work
    {

        [JsonProperty("postponeWindowsUpdate")]
        public bool PostponeWindowsUpdate { get; set; }

        [JsonProperty("windows_services")]
        public bool WindowsServices { get; set; }

        [JsonProperty("windows_processes")]
        public bool WindowsProcesses { get; set; }
    }
    /// <summary>
    /// Battery profile has the widest set of toggles, adding hibernate, USB, Wi-Fi and Bluetooth
    /// switches to the keys the other profiles share.
    /// </summary>
    public class Battery
    {

        [JsonProperty("power_plan")]
        public bool PowerPlan { get; set; }

        [JsonProperty("hibernate")]
        public bool Hibernate { get; set; }

        [JsonProperty("visual_fx")]
        public bool VisualFX { get; set; }

        [JsonProperty("postponeWindowsUpdate")]
        public bool PostponeWindowsUpdate { get; set; }

        [JsonProperty("usb_devices")]
        public bool UsbDevices { get; set; }

        [JsonProperty("windows_services")]
        public bool WindowsServices { get; set; }

        [JsonProperty("wi_fi")]
        public bool WiFi { get; set; }

        [JsonProperty("bluetooth")]
        public bool Bluetooth { get; set; }
    }
    /// <summary>
    /// Game and Movie declare the same five keys, so their JSON bodies have one shape but
    /// deserialize into separate types.
    /// </summary>
    public class Game
    {

        [JsonProperty("postponeWindowsUpdate")]
        public bool PostponeWindowsUpdate { get; set; }

        [JsonProperty("power_plan")]
        public bool PowerPlan { get; set; }

        [JsonProperty("windows_services")]
        public bool WindowsServices { get; set; }

        [JsonProperty("windows_processes")]
        public bool WindowsProcesses { get; set; }

        [JsonProperty("visual_fx")]
        public bool VisualFX { get; set; }
    }
    public class Movie
    {

        [JsonProperty("postponeWindowsUpdate")]
        public bool PostponeWindowsUpdate { get; set; }

        [JsonProperty("power_plan")]
        public bool PowerPlan { get; set; }

        [JsonProperty("windows_services")]
        public bool WindowsServices { get; set; }

        [JsonProperty("windows_processes")]
        public bool WindowsProcesses { get; set; }

        [JsonProperty("visual_fx")]
        public bool VisualFX { get; set; }
    }
    /// <summary>
    /// Groups the four optimizer profiles by fixed key; a profile absent from the JSON leaves its
    /// property null rather than an empty object.
    /// </summary>
    public class Profiles
    {

        [JsonProperty("work")]
        public Work Work { get; set; }

        [JsonProperty("battery")]
        public Battery Battery { get; set; }

        [JsonProperty("game")]
        public Game Game { get; set; }

        [JsonProperty("movie")]
        public Movie Movie { get; set; }
    }
    public class Optimizer
    {

        [JsonProperty("profiles")]
        public Profiles Profiles { get; set; }
    }
    public class CameraProtection
    {

        [JsonProperty("settings")]
        public Settings Settings { get; set; }
    }
    /// <summary>
    /// Both values stay raw integers; no mapping to named modes is made here.
    /// </summary>
    public class State
    {

        [JsonProperty("product_mode")]
        public int ProductMode { get; set; }

        [JsonProperty("profile")]
        public int Profile { get; set; }
    }
    public class ProductTweaks
    {

        [JsonProperty("state")]
        public State State { get; set; }
    }
    /// <summary>
    /// Has no members, so any object found under "__DEFAULT" becomes an empty instance and its
    /// contents are discarded during deserialization.
    /// </summary>
    public class DEFAULT
    {
    }
    public class Wallet
    {

        [JsonProperty("__DEFAULT")]
        public DEFAULT __DEFAULT { get; set; }
    }
    /// <summary>
    /// Address entry that stores the MAC as a list of integers rather than a string; Gateway below
    /// has the identical shape and is kept as a separate type.
    /// </summary>
    public class LocalIpAddress
    {

        [JsonProperty("Version")]
        public int Version { get; set; }

        [JsonProperty("Ip")]
        public string Ip { get; set; }

        [JsonProperty("MacAddr")]
        public List<int> MacAddr { get; set; }

        [JsonProperty("PhysAddrLen")]
        public int PhysAddrLen { get; set; }
    }
    public class Gateway
    {

        [JsonProperty("Version")]
        public int Version { get; set; }

        [JsonProperty("Ip")]
        public string Ip { get; set; }

        [JsonProperty("MacAddr")]
        public List<int> MacAddr { get; set; }

        [JsonProperty("PhysAddrLen")]
        public int PhysAddrLen { get; set; }
    }
    /// <summary>
    /// One network adapter as recorded in the settings; the NoOf counters are separate keys, and
    /// nothing here checks them against the lengths of the matching lists.
    /// </summary>
    public class Adapter
    {

        [JsonProperty("AdapterID")]
        public string AdapterID { get; set; }

        [JsonProperty("Ipv4IfIndex")]
        public int Ipv4IfIndex { get; set; }

        [JsonProperty("Medium")]
        public int Medium { get; set; }

        [JsonProperty("ActiveProfile")]
        public int ActiveProfile { get; set; }

        [JsonProperty("LocalIpAddresses")]
        public List<LocalIpAddress> LocalIpAddresses { get; set; }

        /// <summary>
        /// DHCP and DNS entries are typed as object, so Newtonsoft keeps whatever JSON tokens
        /// appear, without a fixed shape.
        /// </summary>
        [JsonProperty("DhcpServers")]
        public List<object> DhcpServers { get; set; }

        [JsonProperty("NoOfDhcpServers")]
        public int NoOfDhcpServers { get; set; }

        [JsonProperty("NoOfGateways")]
        public int NoOfGateways { get; set; }

        [JsonProperty("NoOfLocalIpAddresses")]
        public int NoOfLocalIpAddresses { get; set; }

        [JsonProperty("Ipv6IfIndex")]
        public int Ipv6IfIndex { get; set; }

        [JsonProperty("DnsServers")]
        public List<object> DnsServers { get; set; }

        [JsonProperty("AdapterName")]
        public string AdapterName { get; set; }

        [JsonProperty("NoOfDnsServers")]
        public int NoOfDnsServers { get; set; }

        [JsonProperty("Gateways")]
        public List<Gateway> Gateways { get; set; }
    }
    /// <summary>
    /// Entry of the Settings "Profiles" list that pairs an adapter with integer mode values and a
    /// generic flag; property names keep the lowercase JSON spelling.
    /// </summary>
    public class Profile
    {

        [JsonProperty("adapter")]
        public Adapter adapter { get; set; }

        [JsonProperty("stealthMode")]
        public int stealthMode { get; set; }

        [JsonProperty("behaviour")]
        public int behaviour { get; set; }

        [JsonProperty("profile")]
        public int profile { get; set; }

        [JsonProperty("generic")]
        public bool generic { get; set; }
    }
    /// <summary>
    /// Process a rule refers to; the MD5 digest arrives as a list of integers, and Md5Valid is a
    /// separate integer.
    /// </summary>
    public class Process
    {

        [JsonProperty("Md5Valid")]
        public int Md5Valid { get; set; }

        [JsonProperty("Md5Value")]
        public List<int> Md5Value { get; set; }

        [JsonProperty("Pid")]
        public int Pid { get; set; }

        [JsonProperty("ProcessPath")]
        public string ProcessPath { get; set; }
    }
    /// <summary>
    /// Entry of the Settings "Rules" list; its "rule" key holds another Rule, so an entry can wrap
    /// a nested rule and deserialization recurses as deep as the JSON goes.
    /// </summary>
    public class Rule
    {

        [JsonProperty("type")]
        public int type { get; set; }

        [JsonProperty("rule")]
        public Rule rule { get; set; }

        [JsonProperty("ruleFlags")]
        public int ruleFlags { get; set; }

        [JsonProperty("temporary")]
        public bool temporary { get; set; }

        [JsonProperty("id")]
        public int id { get; set; }

        /// <summary>
        /// Typed as object, so a JSON token of any type is accepted here.
        /// </summary>
        [JsonProperty("uid")]
        public object uid { get; set; }

        [JsonProperty("RuleId")]
        public int RuleId { get; set; }

        [JsonProperty("Category")]
        public int Category { get; set; }

        [JsonProperty("Action")]
        public int Action { get; set; }

        [JsonProperty("IpVersion")]
        public int IpVersion { get; set; }

        [JsonProperty("Direction")]
        public int Direction { get; set; }

        [JsonProperty("Flags")]
        public int Flags { get; set; }

        [JsonProperty("Process")]
        public Process Process { get; set; }
    }
    /// <summary>
    /// Holds a second Settings under the firewall's "backup" key, kept apart from the live firewall
    /// settings.
    /// </summary>
    public class Backup
    {

        [JsonProperty("settings")]
        public Settings Settings { get; set; }
    }
    /// <summary>
    /// Program takes the firewall on/off state from Settings.Enabled here, not from the backup
    /// copy.
    /// </summary>
    public class Firewall
    {

        [JsonProperty("settings")]
        public Settings Settings { get; set; }

        [JsonProperty("backup")]
        public Backup Backup { get; set; }
    }
    /// <summary>
    /// Program takes the antivirus on/off state from this wrapper's Settings.Enabled.
    /// </summary>
    public class VShield
    {

        [JsonProperty("settings")]
        public Settings Settings { get; set; }
    }
    public class Signatures
    {

        [JsonProperty("beforeDownload")]
        public bool beforeDownload { get; set; }
    }
    /// <summary>
    /// Update schedule and source entry. Signature below shares most of these keys but has no
    /// askForReboot or beforeInstallation. The time fields are plain integers.
    /// </summary>
    public class Product
    {

        [JsonProperty("beforeDownload")]
        public bool beforeDownload { get; set; }

        [JsonProperty("askForReboot")]
        public bool askForReboot { get; set; }

        [JsonProperty("beforeInstallation")]
        public bool beforeInstallation { get; set; }

        /// <summary>
        /// One boolean per element of the JSON array; the list length is whatever the file holds.
        /// </summary>
        [JsonProperty("days")]
        public List<bool> days { get; set; }

        [JsonProperty("interval")]
        public int interval { get; set; }

        [JsonProperty("startTime")]
        public int startTime { get; set; }

        [JsonProperty("daysSet")]
        public bool daysSet { get; set; }

        [JsonProperty("second")]
        public int second { get; set; }

        [JsonProperty("first")]
        public int first { get; set; }

        [JsonProperty("enabled")]
        public bool enabled { get; set; }

        [JsonProperty("endTime")]
        public int endTime { get; set; }

        [JsonProperty("verifySig")]
        public bool verifySig { get; set; }

        [JsonProperty("useP2P")]
        public bool useP2P { get; set; }

        [JsonProperty("host")]
        public string host { get; set; }

        [JsonProperty("relativeWebPath")]
        public string relativeWebPath { get; set; }

        [JsonProperty("hostPatches")]
        public string hostPatches { get; set; }

        [JsonProperty("seed")]
        public bool seed { get; set; }

        [JsonProperty("sig")]
        public string sig { get; set; }

        [JsonProperty("useProxy")]
        public bool useProxy { get; set; }

        [JsonProperty("usePatches")]
        public bool usePatches { get; set; }
    }
    /// <summary>
    /// AutomaticStart and ManualStart have the same two members: one Signatures and one Product
    /// object each.
    /// </summary>
    public class AutomaticStart
    {

        [JsonProperty("signatures")]
        public Signatures Signatures { get; set; }

        [JsonProperty("product")]
        public Product Product { get; set; }
    }
    public class ManualStart
    {

        [JsonProperty("signatures")]
        public Signatures Signatures { get; set; }

        [JsonProperty("product")]
        public Product Product { get; set; }
    }
    public class Alerts
    {

        [JsonProperty("automaticStart")]
        public AutomaticStart AutomaticStart { get; set; }

        [JsonProperty("manualStart")]
        public ManualStart ManualStart { get; set; }
    }
    public class Signature
    {

        [JsonProperty("verifySig")]
        public bool verifySig { get; set; }

        [JsonProperty("useP2P")]
        public bool useP2P { get; set; }

        [JsonProperty("host")]
        public string host { get; set; }

        [JsonProperty("relativeWebPath")]
        public string relativeWebPath { get; set; }

        [JsonProperty("hostPatches")]
        public string hostPatches { get; set; }

        [JsonProperty("seed")]
        public bool seed { get; set; }

        [JsonProperty("sig")]
        public string sig { get; set; }

        [JsonProperty("useProxy")]
        public bool useProxy { get; set; }

        [JsonProperty("usePatches")]
        public bool usePatches { get; set; }

        [JsonProperty("days")]
        public List<bool> days { get; set; }

        [JsonProperty("interval")]
        public int interval { get; set; }

        [JsonProperty("startTime")]
        public int startTime { get; set; }

        [JsonProperty("daysSet")]
        public bool daysSet { get; set; }

        [JsonProperty("second")]
        public int second { get; set; }

        [JsonProperty("first")]
        public int first { get; set; }

        [JsonProperty("enabled")]
        public bool enabled { get; set; }

        [JsonProperty("endTime")]
        public int endTime { get; set; }

        [JsonProperty("beforeDownload")]
        public bool beforeDownload { get; set; }
    }
    /// <summary>
    /// Unlike Scheduler and the alert classes, which hold a single Product, this holds lists of
    /// Signature and Product entries.
    /// </summary>
    public class Locations
    {

        [JsonProperty("signatures")]
        public List<Signature> Signatures { get; set; }

        [JsonProperty("product")]
        public List<Product> Product { get; set; }
    }
    /// <summary>
    /// Peer-to-peer transfer limits; every member is an integer except the upload-to-download
    /// ratio, which is a double so that fractional values deserialize.
    /// </summary>
    public class P2P
    {

        [JsonProperty("maxDlRate")]
        public int maxDlRate { get; set; }

        [JsonProperty("maxConn")]
        public int maxConn { get; set; }

        [JsonProperty("maxUlRate")]
        public int maxUlRate { get; set; }

        [JsonProperty("minListeningPort")]
        public int minListeningPort { get; set; }

        [JsonProperty("maxSeedTime")]
        public int maxSeedTime { get; set; }

        [JsonProperty("maxListeningPort")]
        public int maxListeningPort { get; set; }

        [JsonProperty("maxPeers")]
        public int maxPeers { get; set; }

        [JsonProperty("minimumThreshold")]
        public int minimumThreshold { get; set; }

        [JsonProperty("ulToDlRatio")]
        public double ulToDlRatio { get; set; }
    }
    public class Scheduler
    {

        [JsonProperty("signatures")]
        public Signatures Signatures { get; set; }

        [JsonProperty("product")]
        public Product Product { get; set; }
    }
    public class Statistics
    {

        [JsonProperty("enabled")]
        public bool enabled { get; set; }
    }
    /// <summary>
    /// Update section tying together alerts, locations, peer-to-peer limits, the scheduler and
    /// statistics, plus a free-form extraInfo string.
    /// </summary>
    public class Update
    {

        [JsonProperty("alerts")]
        public Alerts Alerts { get; set; }

        [JsonProperty("locations")]
        public Locations Locations { get; set; }

        [JsonProperty("p2p")]
        public P2P P2P { get; set; }

        [JsonProperty("scheduler")]
        public Scheduler Scheduler { get; set; }

        [JsonProperty("statistics")]
        public Statistics Statistics { get; set; }

        [JsonProperty("extraInfo")]
        public string extraInfo { get; set; }
    }
    /// <summary>
    /// Pair of booleans read from the "mask" and "value" keys.
    /// </summary>
    public class DownloadFileDefaultAction
    {

        [JsonProperty("mask")]
        public bool mask { get; set; }

        [JsonProperty("value")]
        public bool value { get; set; }
    }
    /// <summary>
    /// Unlike Wallet's typed DEFAULT, this __DEFAULT is an object, so its JSON content is kept as
    /// whatever token Newtonsoft produces.
    /// </summary>
    public class Safepay
    {

        [JsonProperty("__DEFAULT")]
        public object __DEFAULT { get; set; }
    }
    /// <summary>
    /// Protected folder entry: a path plus an extra_data string.
    /// </summary>
    public class ProtectedPath
    {

        [JsonProperty("extra_data")]
        public string extra_data { get; set; }

        [JsonProperty("path")]
        public string path { get; set; }
    }
    public class SafeFiles
    {

        [JsonProperty("settings")]
        public Settings Settings { get; set; }
    }
    public class Atd
    {

        [JsonProperty("settings")]
        public Settings Settings { get; set; }
    }
    /// <summary>
    /// Its "settings" is an array of untyped entries, not a Settings object as in the other feature
    /// wrappers.
    /// </summary>
    public class ExcludeMgr
    {

        [JsonProperty("settings")]
        public List<object> Settings { get; set; }
    }
    /// <summary>
    /// One boolean per vulnerability monitor; a missing key leaves that monitor false.
    /// </summary>
    public class Vulnerability
    {

        [JsonProperty("monitorAll")]
        public bool monitorAll { get; set; }

        [JsonProperty("monitorMediaAutorun")]
        public bool monitorMediaAutorun { get; set; }

        [JsonProperty("monitorCriticalUpd")]
        public bool monitorCriticalUpd { get; set; }

        [JsonProperty("monitorWeakPass")]
        public bool monitorWeakPass { get; set; }

        [JsonProperty("monitorAppUpdates")]
        public bool monitorAppUpdates { get; set; }

        [JsonProperty("monitorWifi")]
        public bool monitorWifi { get; set; }
    }
    /// <summary>
    /// Catch-all shape for every settings node. It carries both the top-level feature sections and
    /// the fields found inside a single feature's settings, such as enabled, whitelist, rules and
    /// protected paths. Each node fills only the members whose keys it contains, so most members
    /// are null at any given level.
    /// </summary>
    public class Settings
    {
        [JsonProperty("RansomwareProtection")]
        public RansomwareProtection RansomwareProtection { get; set; }

        [JsonProperty("Optimizer")]
        public Optimizer Optimizer { get; set; }

        [JsonProperty("CameraProtection")]
        public CameraProtection CameraProtection { get; set; }

        [JsonProperty("ProductTweaks")]
        public ProductTweaks ProductTweaks { get; set; }

        [JsonProperty("Wallet")]
        public Wallet Wallet { get; set; }

        [JsonProperty("Firewall")]
        public Firewall Firewall { get; set; }

        [JsonProperty("VShield")]
        public VShield VShield { get; set; }

        /// <summary>
        /// Kept as a raw token with no typed members.
        /// </summary>
        [JsonProperty("accountSettings")]
        public object AccountSettings { get; set; }

        [JsonProperty("Safepay")]
        public Safepay Safepay { get; set; }

        [JsonProperty("SafeFiles")]
        public SafeFiles SafeFiles { get; set; }

        [JsonProperty("__MIGRATED")]
        public bool __MIGRATED { get; set; }

        [JsonProperty("Atd")]
        public Atd Atd { get; set; }

        [JsonProperty("ExcludeMgr")]
        public ExcludeMgr ExcludeMgr { get; set; }

        [JsonProperty("Vulnerability")]
        public Vulnerability Vulnerability { get; set; }

        /// <summary>
        /// Integer read from the "enabled" key; it is distinct from the Enabled bool field at the
        /// end of the class.
        /// </summary>
        [JsonProperty("enabled")]
        public int enabled { get; set; }

        [JsonProperty("whitelist")]
        public List<object> whitelist { get; set; }

        [JsonProperty("excluded_paths")]
        public List<object> excluded_paths { get; set; }

        [JsonProperty("version")]
        public string version { get; set; }

        [JsonProperty("protected_paths")]
        public List<ProtectedPath> protected_paths { get; set; }

        [JsonProperty("boot")]
        public int boot { get; set; }

        /// <summary>
        /// Lowercase "rules" holds untyped entries, while "Rules" below holds typed Rule objects;
        /// the file treats them as separate keys.
        /// </summary>
        [JsonProperty("rules")]
        public List<object> rules { get; set; }

        [JsonProperty("BlockPortScans")]
        public int BlockPortScans { get; set; }

        /// <summary>
        /// A Settings may contain another Settings under "settings", so the type nests into itself.
        /// </summary>
        [JsonProperty("settings")]
        public Settings settings { get; set; }

        [JsonProperty("allowDomainIps")]
        public bool allowDomainIps { get; set; }

        [JsonProperty("Profiles")]
        public List<Profile> Profiles { get; set; }

        [JsonProperty("Rules")]
        public List<Rule> Rules { get; set; }

        /// <summary>
        /// Plain public field with no JsonProperty attribute; it starts as true, and it is the
        /// member Program reads for each feature's on/off state.
        /// </summary>
        public bool Enabled = true;
    }
}
