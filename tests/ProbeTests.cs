/*
 * Checks each probe of Probes against values read here straight from /proc, so the test machine's
 * own figures are the expected ones. It also checks how Describe turns a probe's result dictionary
 * into labelled Portuguese text, with pt-BR numbers and Sim or Não for booleans.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JALLEFEN;
using Xunit;

public class ProbeTests
{
    static string Probe(string key) { return Probes.Describe(key, Probes.Run(key)); }
    /// <summary>
    /// A line such as "MemTotal:       16303392 kB" is split on spaces and reversed; skipping "kB"
    /// leaves 16303392, and times 1024 that gives 16694673408 bytes.
    /// </summary>
    static long MemTotalBytes() { return long.Parse(File.ReadAllLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:")).Split(' ').Reverse().Skip(1).First()) * 1024; }

    [Fact]
    public void SistemaReportsVersionBuildAndUptime()
    {
        // A release of 5.15.0-91-generic gives 5, 15 and 0, so the text must show major version 5
        // and build 0.
        string[] release = File.ReadAllText("/proc/sys/kernel/osrelease").Split('-')[0].Split('.');
        var r = Probes.Run("sistema"); string text = Probes.Describe("sistema", r);
        Assert.Contains("Versão principal: " + release[0], text); Assert.Contains("Build: " + release[2], text);
        double uptime = double.Parse(File.ReadAllText("/proc/uptime").Split(' ')[0], System.Globalization.CultureInfo.InvariantCulture);
        // Five seconds either way absorb the time between the probe and this read, and the
        // whole-second boot time the stub reports.
        Assert.InRange((long)r["uptime_segundos"], uptime - 5, uptime + 5);
    }

    [Fact]
    public void HardwareCountsTheProcessorsOfCpuinfoAndTheRam()
    {
        string text = Probe("hardware");
        Assert.Contains("Processadores lógicos: " + File.ReadAllLines("/proc/cpuinfo").Count(l => l.StartsWith("processor")), text);
        Assert.Contains("RAM (bytes): " + MemTotalBytes(), text);
    }

    [Fact]
    public void ArmazenamentoReportsTotalsAndThatSmartIsInconclusive()
    {
        string text = Probe("armazenamento");
        Assert.Matches(@"Total \(bytes\): [1-9]\d*", text); Assert.Matches(@"Livre \(bytes\): \d+", text);
        Assert.Contains("SMART: sem conclusão confiável", text);
    }

    [Fact]
    public void MemoriaReportsTheTotalOfMeminfoAndAUseBetween0And100()
    {
        var r = Probes.Run("memoria");
        Assert.Equal(MemTotalBytes(), r["total_bytes"]); Assert.InRange((double)r["uso_percentual"], 0, 100);
        Assert.Contains("Uso (%): ", Probes.Describe("memoria", r));
    }

    [Fact]
    public void RedeBasicaFindsTheNetworkAndMeasuresTheGatewayPeer()
    {
        string text = Probe("rede_basica");
        Assert.Contains("Interface de rede disponível: Sim", text); Assert.Matches(@"Latência \(ms\): \d+", text);
    }

    [Fact]
    public void DescribePrintsNumbersInPtBrBooleansAsSimNaoAndUnlabelledKeysAsTheyAre()
    {
        string text = Probes.Describe("bateria", new Dictionary<string, object> { { "disponivel", true }, { "carga_percentual", 87.5 }, { "conectada", false }, { "extra", true } });
        Assert.Contains("Carga (%): 87,5", text); Assert.Contains("Ligada à energia: Não", text); Assert.Contains("extra: Sim", text);
        Assert.Contains("Indisponível", Probes.Describe("bateria", new Dictionary<string, object> { { "disponivel", false } }));
    }
}
