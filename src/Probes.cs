/*
 * Gathers read-only machine diagnostics for one category key at a time and turns them into
 * Portuguese text. Run picks a category, fills a dictionary of named values from WMI, drive, power
 * and network queries, and sets the flag "disponivel" last. Describe takes that same dictionary
 * and prints one labelled line per value. Every failure inside a probe is swallowed, so a category
 * either yields some values or reports itself unavailable.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Windows.Forms;

namespace JALLEFEN
{
    internal static class Probes
    {
        /// <summary>
        /// The category keys that Run understands, mapped to the headings Describe prints; Describe
        /// throws on any key missing here.
        /// </summary>
        public static readonly Dictionary<string,string> Names = new Dictionary<string,string> {
            {"sistema","Sistema operacional"},{"hardware","Hardware (CPU e memória)"},{"armazenamento","Armazenamento"},
            {"memoria","Utilização de memória"},{"bateria","Bateria"},{"temperaturas","Temperaturas"},{"rede_basica","Conectividade básica"}
        };
        /// <summary>
        /// Every result starts with "disponivel" set to false, so a probe that adds nothing stays
        /// marked unavailable.
        /// </summary>
        private static Dictionary<string,object> Empty() { return new Dictionary<string,object>{{"disponivel",false}}; }
        /// <summary>
        /// Converts WMI numeric values with the invariant culture; a value that is not numeric
        /// throws, and Run's outer catch absorbs it.
        /// </summary>
        private static long Number(object o) { return Convert.ToInt64(o, CultureInfo.InvariantCulture); }
        /// <summary>
        /// Silently drops negative values and anything above 10^15, so a bad reading, such as a
        /// negative uptime after a clock change, leaves the key absent rather than storing
        /// nonsense.
        /// </summary>
        private static void Put(Dictionary<string,object> r, string key, long value) { if (value >= 0 && value <= 1000000000000000L) r[key] = value; }
        /// <summary>
        /// Runs one WMI query and hands each returned object to the callback, disposing it right
        /// after; exceptions from the query or the callback propagate to the caller.
        /// </summary>
        private static void Wmi(string scope, string query, Action<ManagementObject> read)
        {
            // An 8-second timeout bounds each enumeration step; a forward-only, immediately
            // returning enumerator means results are streamed and not cached.
            var opts = new EnumerationOptions { Timeout = TimeSpan.FromSeconds(8), ReturnImmediately = true, Rewindable = false };
            using (var s = new ManagementObjectSearcher(scope, query, opts))
            using (var c = s.Get()) foreach (ManagementObject m in c) using (m) read(m);
        }
        /// <summary>
        /// Returns the values for one category; an unknown key matches no branch and yields just
        /// "disponivel" = false.
        /// </summary>
        public static Dictionary<string,object> Run(string key)
        {
            var r = Empty();
            // Any exception ends the probe but keeps the values already stored, so a partial
            // result can still count as available.
            try
            {
                if (key == "sistema") Wmi(@"root\cimv2", "SELECT Version,BuildNumber,LastBootUpTime FROM Win32_OperatingSystem", delegate(ManagementObject x){
                    int v, build;
                    string ver = Convert.ToString(x["Version"]);
                    // Only the part before the first dot is kept, e.g. "10.0.19045" gives 10.
                    if (!string.IsNullOrEmpty(ver) && int.TryParse(ver.Split('.')[0], out v)) Put(r, "versao_principal", v);
                    if (int.TryParse(Convert.ToString(x["BuildNumber"]), out build)) Put(r, "build", build);
                    // The boot time is converted to local time and subtracted from the local clock
                    // to give uptime in whole seconds.
                    if (x["LastBootUpTime"] != null) { var t = ManagementDateTimeConverter.ToDateTime(Convert.ToString(x["LastBootUpTime"])); Put(r, "uptime_segundos", (long)(DateTime.Now - t).TotalSeconds); }
                });
                else if (key == "hardware")
                {
                    long cores = 0, threads = 0;
                    // Counts are summed over every processor object, so a two-socket machine with
                    // 8 cores each reports 16.
                    Wmi(@"root\cimv2", "SELECT NumberOfCores,NumberOfLogicalProcessors FROM Win32_Processor", delegate(ManagementObject x){ if (x["NumberOfCores"]!=null) cores += Number(x["NumberOfCores"]); if (x["NumberOfLogicalProcessors"]!=null) threads += Number(x["NumberOfLogicalProcessors"]); });
                    if (cores > 0) Put(r, "nucleos", cores); if (threads > 0) Put(r, "threads", threads);
                    Wmi(@"root\cimv2", "SELECT TotalPhysicalMemory FROM Win32_ComputerSystem", delegate(ManagementObject x){ if (x["TotalPhysicalMemory"]!=null) Put(r, "ram_bytes", Number(x["TotalPhysicalMemory"])); });
                }
                else if (key == "armazenamento")
                {
                    long total = 0, free = 0; var drives = DriveInfo.GetDrives();
                    for (int i = 0; i < drives.Length; i++)
                    {
                        var d = drives[i];
                        // Only fixed, ready drives count; a drive that throws while being read is
                        // skipped instead of aborting the sum.
                        try { if (d.DriveType == DriveType.Fixed && d.IsReady) { total += d.TotalSize; free += d.TotalFreeSpace; } }
                        catch (IOException) { } catch (UnauthorizedAccessException) { }
                    }
                    // Free space is stored only alongside a non-zero total.
                    if (total > 0) { Put(r, "total_bytes", total); Put(r, "livre_bytes", free); }
                    // The key is only ever set to false when some disk predicts failure; it is
                    // never set true, so its absence means no conclusion. This query has its own
                    // catch because the namespace may be missing.
                    try { Wmi(@"root\wmi", "SELECT PredictFailure FROM MSStorageDriver_FailurePredictStatus", delegate(ManagementObject x){ if (x["PredictFailure"] is bool && (bool)x["PredictFailure"]) r["smart_ok"]=false; }); } catch { }
                }
                else if (key == "memoria")
                {
                    Wmi(@"root\cimv2", "SELECT TotalVisibleMemorySize,FreePhysicalMemory FROM Win32_OperatingSystem", delegate(ManagementObject x){
                        if (x["TotalVisibleMemorySize"]==null || x["FreePhysicalMemory"]==null) return;
                        // WMI reports these sizes in KiB. Example: 8,000,000 total and 2,000,000
                        // free give 8,192,000,000 and 2,048,000,000 bytes, and usage 100 ×
                        // 6,144,000,000 / 8,192,000,000 = 75.0.
                        long total = Number(x["TotalVisibleMemorySize"])*1024, free = Number(x["FreePhysicalMemory"])*1024;
                        if (total > 0 && free >= 0 && free <= total) { Put(r,"total_bytes",total); Put(r,"livre_bytes",free); r["uso_percentual"]=Math.Round(100.0*(total-free)/total,1); }
                    });
                }
                else if (key == "bateria")
                {
                    var p = SystemInformation.PowerStatus;
                    // BatteryLifePercent is a fraction from 0 to 1; readings without a battery,
                    // with an unknown status or outside that range are ignored.
                    if ((p.BatteryChargeStatus & BatteryChargeStatus.NoSystemBattery) == 0 && p.BatteryChargeStatus != BatteryChargeStatus.Unknown && p.BatteryLifePercent >= 0 && p.BatteryLifePercent <= 1)
                    {
                        // For example, 0.87 becomes 87.0.
                        r["carga_percentual"] = Math.Round(p.BatteryLifePercent * 100.0, 1);
                        // The connection flag is stored only when the power line state is known.
                        if (p.PowerLineStatus != PowerLineStatus.Unknown) r["conectada"] = p.PowerLineStatus == PowerLineStatus.Online;
                    }
                }
                else if (key == "temperaturas")
                {
                    // Temperatures come only from a hardware-monitor namespace if one is
                    // installed; each is tried in order, and a missing namespace throws and is
                    // skipped.
                    foreach (string scope in new[]{@"root\LibreHardwareMonitor",@"root\OpenHardwareMonitor"})
                    {
                        try { Wmi(scope, "SELECT Identifier,Name,Value FROM Sensor WHERE SensorType='Temperature'", delegate(ManagementObject x){
                            string id = Convert.ToString(x["Identifier"]).ToLowerInvariant(), name = Convert.ToString(x["Name"]).ToLowerInvariant();
                            if (x["Value"]==null) return;
                            double value = Convert.ToDouble(x["Value"], CultureInfo.InvariantCulture);
                            // Readings that are not finite or fall outside 0–150 °C are discarded.
                            if (double.IsNaN(value) || double.IsInfinity(value) || value < 0 || value > 150) return;
                            string target = null;
                            // CPU sensors are recognised by vendor prefix in the identifier and by
                            // sensor name; GPU sensors need "core" in the name.
                            if ((id.StartsWith("/intelcpu/") || id.StartsWith("/amdcpu/")) && (name.Contains("package") || name.Contains("core") || name.Contains("tctl") || name.Contains("tdie"))) target="cpu_c";
                            if ((id.StartsWith("/nvidiagpu/") || id.StartsWith("/amdgpu/") || id.StartsWith("/intelgpu/")) && name.Contains("core")) target="gpu_c";
                            // The hottest matching sensor wins, rounded to one decimal, across
                            // both namespaces.
                            if (target!=null && (!r.ContainsKey(target) || value > Convert.ToDouble(r[target]))) r[target]=Math.Round(value,1);
                        }); } catch { }
                        // The second namespace is queried only if the first did not supply both
                        // readings.
                        if (r.ContainsKey("cpu_c") && r.ContainsKey("gpu_c")) break;
                    }
                }
                else if (key == "rede_basica")
                {
                    // This is the operating system's overall availability flag, independent of the
                    // ping below.
                    r["conectada"] = NetworkInterface.GetIsNetworkAvailable();
                    bool measured = false;
                    foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        // Only the first usable gateway is tried, on the first interface that has
                        // one.
                        if (measured) break;
                        if (nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback && nic.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                        foreach (GatewayIPAddressInformation gw in nic.GetIPProperties().GatewayAddresses)
                        {
                            var ip = gw.Address;
                            if (ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork || IPAddress.IsLoopback(ip) || ip.Equals(IPAddress.Any)) continue;
                            // Set before pinging, so a failed or timed-out ping still ends the
                            // search instead of trying other gateways.
                            measured = true;
                            // The round trip is stored only on success; a ping error just leaves
                            // latency absent.
                            try { using (var ping = new Ping()) { var reply = ping.Send(ip, 1000); if (reply.Status == IPStatus.Success) Put(r, "latencia_ms", reply.RoundtripTime); } } catch { }
                            break;
                        }
                    }
                }
            }
            catch (Exception) { }
            // Available means at least one value besides the flag itself was stored.
            r["disponivel"] = r.Count > 1;
            return r;
        }
        /// <summary>
        /// Expects a dictionary produced by Run, since it casts "disponivel" to bool and reads it
        /// without checking.
        /// </summary>
        public static string Describe(string key, Dictionary<string,object> r)
        {
            var sb = new StringBuilder();
            sb.AppendLine(Names[key]);
            if (!(bool)r["disponivel"]) { sb.AppendLine("  Indisponível neste computador ou nesta versão."); return sb.ToString(); }
            // Translates result keys to display labels; "conectada" means mains power for the
            // battery category and network availability otherwise.
            var labels = new Dictionary<string,string>{
                {"versao_principal","Versão principal"},{"build","Build"},{"uptime_segundos","Tempo ligado (segundos)"},{"nucleos","Núcleos"},{"threads","Processadores lógicos"},
                {"ram_bytes","RAM (bytes)"},{"total_bytes","Total (bytes)"},{"livre_bytes","Livre (bytes)"},{"uso_percentual","Uso (%)"},{"smart_ok","SMART OK"},
                {"carga_percentual","Carga (%)"},{"conectada",key=="bateria"?"Ligada à energia":"Interface de rede disponível"},{"latencia_ms","Latência (ms)"},{"cpu_c","CPU (°C)"},{"gpu_c","GPU (°C)"}
            };
            string label;
            foreach (var kvp in r)
            {
                if (kvp.Key == "disponivel") continue;
                // A key without a label is printed under its raw name.
                labels.TryGetValue(kvp.Key, out label);
                // Booleans print as Sim or Não; numbers use Brazilian formatting, so 75.5 prints
                // as "75,5".
                sb.AppendLine("  " + (label ?? kvp.Key) + ": " + (kvp.Value is bool ? ((bool)kvp.Value?"Sim":"Não") : Convert.ToString(kvp.Value, CultureInfo.GetCultureInfo("pt-BR"))));
            }
            // Absence of the SMART key is reported explicitly, because only a failure prediction
            // ever sets it.
            if (key == "armazenamento" && !r.ContainsKey("smart_ok")) sb.AppendLine("  SMART: sem conclusão confiável (não significa disco saudável).");
            if (key == "rede_basica") sb.AppendLine("  Latência, quando disponível: gateway local; não mede acesso à internet.");
            return sb.ToString();
        }
    }
}
