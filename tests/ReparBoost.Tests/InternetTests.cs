/*
 * Tests the form's internet checks. One test runs the full speedtest and accepts either
 * no-connection message. The other feeds ProbeInternet from one-shot HttpListener servers on the
 * loopback address, each scripted with a status, content type and body, and checks how each
 * service kind judges the answer. A final probe of an unused port checks the connection-failure
 * detail.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace LandeTro.Tests
{
    public class InternetTests
    {
        [Fact]
        public void SpeedtestFillsTheRowsAndReportsNoConnectionHere()
        {
            MainForm form = Ui.Open();
            try
            {
                Ui.Click(form, "Internet", "LANCER LE TEST");
                Button button = Ui.Get<Button>(form, "networkTestButton");
                // The second argument gives Pump a longer limit, since the test ends only when the
                // button is relabelled.
                Ui.Pump(() => button.Text == "RELANCER SPEEDTEST", 60);
                ListView rows = Ui.Get<ListView>(form, "networkList");
                Assert.Equal(new[] { "Microsoft · NCSI", "Google · HTTPS 204", "Cloudflare · HTTPS trace" }, rows.Items.Cast<ListViewItem>().Select(row => row.Text));
                Assert.All(rows.Items.Cast<ListViewItem>(), row => Assert.EndsWith(" ms", row.SubItems[2].Text));
                // Either message is accepted, because the test machine may or may not have a local
                // network.
                Assert.Contains(Ui.Get<Label>(form, "networkStatus").Text, new[] { "Réseau local actif · accès Internet non confirmé", "Aucune connexion réseau active détectée" });
            }
            finally { Ui.Quit(form); }
        }

        /// <summary>
        /// Binding to port 0 makes the system choose a free port, which is read and released;
        /// another process could take it before it is used again.
        /// </summary>
        static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>Probes a listener of this test's own on 127.0.0.1 that answers once as told.</summary>
        static object Probe(MainForm form, string kind, int status, string contentType, string body)
        {
            int port = FreePort();
            using (HttpListener listener = new HttpListener())
            {
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                listener.Start();
                // The server thread answers exactly one request. A 302 points to /portail on the
                // same port, and the body is written for every status except 204.
                Thread server = new Thread(() =>
                {
                    HttpListenerContext context = listener.GetContext();
                    context.Response.StatusCode = status;
                    if (status == 302) context.Response.RedirectLocation = "http://127.0.0.1:" + port + "/portail";
                    context.Response.ContentType = contentType;
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    if (status != 204) context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                });
                server.Start();
                object result = Probe(form, kind, "http://127.0.0.1:" + port + "/sonde");
                // Waits at most 10000 ms for the server thread, so the listener is disposed even
                // if no request arrived.
                server.Join(10000);
                return result;
            }
        }

        static object Probe(MainForm form, string kind, string url)
        {
            // Parses the kind name into the form's nested SpeedProbeKind enum, then calls
            // ProbeInternet with the label "sonde".
            object probeKind = Enum.Parse(Ui.Nested("SpeedProbeKind"), kind);
            return Ui.Call(form, "ProbeInternet", "sonde", url, probeKind);
        }

        [Fact]
        public void ProbeRulesJudgeEachServiceByItsOwnAnswer()
        {
            // Each row is one served answer and the verdict expected for it. Kind decides which
            // answer counts as success, and HTML or a redirect counts as a captive portal.
            var cases = new[]
            {
                new { Kind = "Microsoft", Status = 200, Type = "text/plain", Body = "Microsoft Connect Test", Success = true, Portal = false },
                new { Kind = "Microsoft", Status = 200, Type = "text/html", Body = "<html>Connexion Wi-Fi</html>", Success = false, Portal = true },
                new { Kind = "Google", Status = 204, Type = "text/plain", Body = "", Success = true, Portal = false },
                new { Kind = "Google", Status = 200, Type = "text/html", Body = "<html>Portail</html>", Success = false, Portal = true },
                new { Kind = "Cloudflare", Status = 200, Type = "text/plain", Body = "fl=1\nip=127.0.0.1\ncolo=CDG\n", Success = true, Portal = false },
                new { Kind = "Cloudflare", Status = 200, Type = "text/plain", Body = "fl=1\nip=127.0.0.1\n", Success = false, Portal = false },
                new { Kind = "Cloudflare", Status = 200, Type = "text/html", Body = "<html>colo=CDG</html>", Success = false, Portal = true },
                new { Kind = "Microsoft", Status = 302, Type = "text/html", Body = "", Success = false, Portal = true },
            };
            MainForm form = Ui.Open();
            try
            {
                foreach (var expected in cases)
                {
                    object result = Probe(form, expected.Kind, expected.Status, expected.Type, expected.Body);
                    string label = expected.Kind + " " + expected.Status + " " + expected.Body;
                    Assert.True(expected.Success == Ui.Get<bool>(result, "Success"), label);
                    Assert.True(expected.Portal == Ui.Get<bool>(result, "CaptivePortal"), label);
                    // Only the Cloudflare trace without a colo line gives neither success nor
                    // portal, so it must report the unexpected HTTP 200.
                    if (!expected.Success && !expected.Portal) Assert.Equal("Réponse inattendue · HTTP 200", Ui.Get<string>(result, "Detail"));
                }

                // A freshly freed port has no listener, so the connection is refused.
                object refused = Probe(form, "Google", "http://127.0.0.1:" + FreePort() + "/");
                Assert.Equal("Connexion impossible", Ui.Get<string>(refused, "Detail"));
            }
            finally { Ui.Quit(form); }
        }
    }
}
