/*
 * Drives ClientForm and RemoteApi against the stub server, which the Endpoint fixture starts once
 * as a mono process and every test of the class shares. A status a test sets on the server
 * therefore lasts into later tests, so the tests that move a request forward (running, sending,
 * clearing, closing) each use a code of their own. Helpers click a button, pump Windows Forms
 * messages until the call ends, and read the state label and the preview through fixed control
 * indexes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using JALLEFEN;
using Xunit;

public sealed class Endpoint : IDisposable
{
    /// <summary>
    /// Each code is 64 copies of one digit, which is lowercase hex of the length the form accepts.
    /// Unknown is the only one not passed to the server, so the server answers it with 401.
    /// Outdated is authorized with gps as well as memoria.
    /// </summary>
    public static readonly string Consult = new string('1', 64), Run = new string('2', 64), Send = new string('3', 64), Clear = new string('4', 64), Unknown = new string('5', 64), Outdated = new string('6', 64), Close = new string('7', 64);
    readonly Process server;
    public Endpoint()
    {
        // Binding port 0 makes the system pick a free loopback port, and the probe listener is
        // stopped at once so that Server.exe can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        string prefix = "http://127.0.0.1:" + port + "/";
        server = Process.Start(new ProcessStartInfo("mono", "Server.exe " + prefix + " " + Consult + "=sistema,memoria " + Run + "=memoria,armazenamento " + Send + "=memoria " + Clear + "=memoria " + Outdated + "=memoria,gps " + Close + "=memoria") { WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory, UseShellExecute = false, RedirectStandardOutput = true });
        // Blocks until the server prints its first line, which it writes only after its listener
        // has started, so no test calls the server before it listens.
        server.StandardOutput.ReadLine();
        Environment.SetEnvironmentVariable("JALLEFEN_ENDPOINT", prefix);
    }
    /// <summary>
    /// Kill is needed because the server loops forever waiting for requests.
    /// </summary>
    public void Dispose() { Environment.SetEnvironmentVariable("JALLEFEN_ENDPOINT", null); server.Kill(); server.Dispose(); }
}

public class EndpointTests : IClassFixture<Endpoint>
{
    static T Find<T>(Control root, string text = null) where T : Control { return StartTests.Find<T>(root, text); }

    static ClientForm Open()
    {
        // Installs a Windows Forms context on the test thread, so anything the form posts to the
        // current SynchronizationContext is queued to this thread's messages, which Click pumps.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        var form = new ClientForm(); form.Show(); return form;
    }

    // Clicks and pumps messages until the call ends, that is until "Limpar" is enabled again; returns the state label.
    static string Click(ClientForm form, string button)
    {
        var clear = Find<Button>(form, "Limpar"); var until = DateTime.Now.AddSeconds(30);
        Find<Button>(form, button).PerformClick();
        // The 30-second limit ends the loop even if Limpar never comes back; the returned label
        // may then show an unfinished state.
        while (!clear.Enabled && DateTime.Now < until) { Application.DoEvents(); Thread.Sleep(10); }
        // The state label is the first child of the eighth child of the form's first control, so
        // this path must follow any change to the layout order.
        return form.Controls[0].Controls[7].Controls[0].Text;
    }

    static string Consult(ClientForm form, string code) { Find<TextBox>(form).Text = code; return Click(form, "Consultar código"); }
    static string Run(ClientForm form, string code) { Consult(form, code); Find<CheckBox>(form).Checked = true; return Click(form, "Executar testes"); }
    static string Preview(ClientForm form) { return form.Controls[0].Controls[5].Controls[1].Text; }
    // Answers each message box opened during the action, and returns their captions.
    static List<string> Answer(ClientForm form, DialogResult answer, Action action)
    {
        var asked = new List<string>();
        using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
        {
            // Runs every 100 ms while the action sits in a modal loop. Any open form other than
            // the tested one that has no answer yet is taken as a message box, and setting its
            // DialogResult closes it.
            timer.Tick += (s, e) => { foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f != form && f.DialogResult == DialogResult.None).ToList()) { asked.Add(box.Text); box.DialogResult = answer; } };
            timer.Start(); action();
        }
        return asked;
    }
    static string Refusal(Action call) { return Assert.Throws<InvalidOperationException>(call).Message; }

    [Fact]
    public void ConsultListsTheAuthorizedTestsByNameWithTheValidity()
    {
        using (var form = Open())
        {
            Assert.Equal("Código válido. Autorize para executar os testes.", Consult(form, Endpoint.Consult));
            Assert.Equal(new object[] { "Sistema operacional", "Utilização de memória" }, Find<ListBox>(form).Items.Cast<object>());
            Assert.Contains("Validade: " + DateTime.Now.AddHours(24).ToString("dd/MM/yyyy"), form.Controls[0].Controls[3].Controls[2].Text);
        }
    }

    [Fact]
    public void RunWithConsentFillsThePreviewWithOneBlockPerTestAndEnablesTheSend()
    {
        using (var form = Open())
        {
            Assert.Equal("Testes concluídos. Revise os resultados antes de autorizar o envio.", Run(form, Endpoint.Run));
            Assert.Equal(new[] { "Utilização de memória", "Armazenamento" }, Preview(form).Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).Where(line => !line.StartsWith(" ")));
            Assert.True(Find<Button>(form, "Autorizar envio dos resultados").Enabled);
            Assert.Equal("em_execucao", RemoteApi.Call(Endpoint.Run, "consultar")["status"]);
        }
    }

    [Fact]
    public void SendAfterConfirmationIsReceivedAndTheRequestThenCountsAsFinished()
    {
        using (var form = Open())
        {
            Run(form, Endpoint.Send); string state = null;
            Assert.Equal(new[] { "Confirmar envio", "JALLEFEN" }, Answer(form, DialogResult.Yes, () => state = Click(form, "Autorizar envio dos resultados")));
            Assert.Equal("Resultados recebidos pela JALLEFEN. Você já pode fechar o aplicativo.", state);
        }
        // A fresh form reads the request after the send, and by then the server holds it as
        // recebida.
        using (var form = Open()) Assert.Equal("Esta solicitação já recebeu resultados.", Consult(form, Endpoint.Send));
    }

    [Fact]
    public void ClearEmptiesTheCodeTheListAndThePreview()
    {
        using (var form = Open())
        {
            Run(form, Endpoint.Clear);
            Find<Button>(form, "Limpar").PerformClick();
            Assert.Equal("", Find<TextBox>(form).Text); Assert.Empty(Find<ListBox>(form).Items); Assert.Equal("", Preview(form));
        }
    }

    [Fact]
    public void ClosingWithUnsentResultsAsksFirstAndStaysOpenOnNo()
    {
        using (var form = Open())
        {
            Run(form, Endpoint.Close);
            Assert.Equal(new[] { "Descartar" }, Answer(form, DialogResult.No, form.Close)); Assert.True(form.Visible);
        }
    }

    [Fact]
    public void RefusalsOfMalformedCodeUnknownCodeOversizedPayloadAndUnknownTest()
    {
        Assert.Equal("Código inválido.", Refusal(() => RemoteApi.Call(new string('A', 64), "consultar")));
        Assert.Equal("Código inválido, expirado, cancelado ou dados rejeitados. Consulte a JALLEFEN.", Refusal(() => RemoteApi.Call(Endpoint.Unknown, "consultar")));
        // The text is 6,000 characters, and at two bytes each in UTF-8 it is 12,000 bytes.
        Assert.Equal("Resultado excede o limite de envio.", Refusal(() => RemoteApi.Call(Endpoint.Consult, "enviar", new Dictionary<string, object> { { "memoria", new string('é', 6000) } })));
        using (var form = Open()) { Assert.Equal("Teste desconhecido. Atualize o aplicativo.", Consult(form, Endpoint.Outdated)); Assert.Empty(Find<ListBox>(form).Items); }
    }
}
