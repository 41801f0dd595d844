/*
 * Runs AclmController and the HTTP service against a detection that reads <oid>.xml from a
 * temporary folder named by ACLM_RESULTS, so each test writes its XML first. Each test uses its
 * own product OID so that files and cache keys stay apart.
 */
using System.Net.Sockets;
using IXVEVO.SSF.Common;
using IXVEVO.SSF.Controllers.Aclm;
using IXVEVO.SSF.Service;
using Xunit;

namespace IXVEVO.SSF.Tests
{
    public class AclmTests
    {
        static readonly String Dir = Directory.CreateTempSubdirectory().FullName;
        const String Issues = "<ISSUERESULT Detected=\"2\"><ISSUE ID=\"101\" TITLE=\"Driver out of date\"/><ISSUE ID=\"102\" TITLE=\"Print spooler stopped\"/></ISSUERESULT>";

        static AclmTests()
        {
            // This is set in the static constructor so the variable exists before any test starts
            // a detection.
            Environment.SetEnvironmentVariable("ACLM_RESULTS", Dir);
        }

        static ScanResult Scan(int oid, String xml, String extra = "")
        {
            // A null xml writes no file, so detection completes with empty text, and case 5
            // expects AclmXmlEmpty from that.
            if (xml != null) File.WriteAllText(Path.Combine(Dir, oid + ".xml"), xml);
            var cache = new MemoryCache<ScanResult>();
            var controller = new AclmController("ProductOid=" + oid + "&Lc=en&Cc=us" + extra, cache, null);
            controller.Run();
            // Polls up to 100 times at 100 ms, about ten seconds, while the detection reports its
            // three steps half a second apart.
            for (int i = 0; i < 100 && cache.Get(controller.Key).Percent < 100; i++) Thread.Sleep(100);
            return cache.Get(controller.Key);
        }

        [Fact]
        public void XmlTrueEndsWithRawXml()
        {
            ScanResult result = Scan(2, Issues, "&Xml=true");
            Assert.Equal(100, result.Percent);
            Assert.Equal(Issues, result.Result);
        }

        [Theory]
        [InlineData(3, "<error code=\"5\"/>", ErrorCodes.AclmUnknownError)]
        [InlineData(4, "<ISSUERESULT", ErrorCodes.AclmParseError)]
        [InlineData(5, null, ErrorCodes.AclmXmlEmpty)]
        public void FailedScanEndsWithErrorCode(int oid, String xml, String error)
        {
            Assert.Equal(error, Scan(oid, xml).Error);
        }

        [Fact]
        public void RunLeavesScanInProgressAloneUnlessForcedOrStale()
        {
            var cache = new MemoryCache<ScanResult>();
            var running = new ScanResult { Percent = 50, Time = DateTime.UtcNow };
            cache.Set("AclmController.6.en.us", running);
            // A result four minutes old counts as stale here, so OID 7 is restarted without Force,
            // while OID 6, just reported, stays the same object until Force=true resets it to 0.
            cache.Set("AclmController.7.en.us", new ScanResult { Percent = 50, Time = DateTime.UtcNow.AddMinutes(-4) });
            new AclmController("ProductOid=6&Lc=en&Cc=us", cache, null).Run();
            Assert.Same(running, cache.Get("AclmController.6.en.us"));
            new AclmController("ProductOid=6&Lc=en&Cc=us&Force=true", cache, null).Run();
            new AclmController("ProductOid=7&Lc=en&Cc=us", cache, null).Run();
            Assert.Equal(0, cache.Get("AclmController.6.en.us").Percent);
            Assert.Equal(0, cache.Get("AclmController.7.en.us").Percent);
        }

        [Fact]
        public void ProgressOf100IsStoredAs98()
        {
            var cache = new MemoryCache<ScanResult>();
            var controller = new AclmController("ProductOid=8&Lc=en&Cc=us", cache, null);
            // The test requires a progress report of 100 to be stored as 98, not 100.
            controller.AclmDetectionProgress(100);
            Assert.Equal(98, cache.Get(controller.Key).Percent);
        }

        [Fact]
        public void ServiceAnswersScansOverHttp()
        {
            File.WriteAllText(Path.Combine(Dir, "9.xml"), Issues);
            Task.Run(() => Program.Main(new[] { "http://127.0.0.1:8391/Aclm/" }));
            var client = new HttpClient();
            String Get(String query)
            {
                HttpResponseMessage response = client.GetAsync("http://127.0.0.1:8391/Aclm/?" + query).Result;
                return (int)response.StatusCode + response.Content.ReadAsStringAsync().Result;
            }
            String body = null;
            // Retries while the listener is still starting: connection failures surface as
            // AggregateException from .Result, and after 50 tries the filter lets the exception
            // escape.
            for (int i = 0; body == null; i++)
            {
                try { body = Get("Lc=en&Cc=us"); }
                catch (AggregateException) when (i < 50) { Thread.Sleep(100); }
            }
            // A zero linger timeout makes Close reset the connection; the requests that follow
            // show the service kept serving after a client vanished.
            var tcp = new TcpClient("127.0.0.1", 8391) { LingerState = new(true, 0) };
            tcp.GetStream().Write("GET /Aclm/ HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n"u8);
            tcp.Close();
            Assert.StartsWith("400", body);
            Assert.Contains(ErrorCodes.MissingParameter, body);
            for (int i = 0; i < 100 && !body.Contains("\"Percent\":100"); i++)
            {
                body = Get("ProductOid=9&Lc=en&Cc=us");
                Thread.Sleep(100);
            }
            Assert.Contains("{\"ID\":\"102\",\"TITLE\":\"Print spooler stopped\"}", body);
            Assert.Contains("\"Percent\":100", Get("ProductOid=9&Lc=en&Cc=us"));
            // Force restarts a finished scan, so the answer already shows 0 percent.
            Assert.Contains("\"Percent\":0", Get("ProductOid=9&Lc=en&Cc=us&Force=true"));
        }
    }
}
