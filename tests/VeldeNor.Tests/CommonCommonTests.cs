/*
 * Exercises the Common.Common extensions and helpers against real files, processes, a loopback
 * HTTP server, a hand-written SMTP responder, certificates made by openssl, WinForms controls and
 * the current user's registry. Every test works under the shared Work folder, which the
 * constructor deletes and recreates, so the tests in this class depend on running one at a time.
 * Several need the host to provide openssl, sh, chmod, setpriv and Mono's csharp runner, root
 * rights to switch users, a display for the shown form, and network access for the DNS check. The
 * one static setting a test changes is put back in a finally block.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Common.Common;
using Common.Common.Enumerations;
using Common.Common.Extensions;
using Common.Common.Generics;
using Common.Common.Helpers;
using Common.Common.Models;
using Microsoft.Win32;
using Xunit;

namespace VeldeNor.Tests
{
    /// <summary>
    /// xUnit runs the test classes of one collection one after another, which keeps the shared Work
    /// folder from being wiped while another test uses it.
    /// </summary>
    [Collection("Programs")]
    public class CommonCommonTests
    {
        /// <summary>
        /// Static, so every test instance points at the same folder under the install directory.
        /// </summary>
        private static readonly string Work = Path.Combine(TestEnvironment.InstallDir, "work");

        /// <summary>
        /// xUnit builds a new instance for each test, so each test starts with an empty Work folder
        /// and nothing left by the one before.
        /// </summary>
        public CommonCommonTests()
        {
            if (Directory.Exists(Work))
                Directory.Delete(Work, true);
            Directory.CreateDirectory(Work);
        }

        [Fact]
        public void FileAndPathExtensions()
        {
            // Each run of characters that are not letters or digits becomes a single dash and
            // letters are lower-cased: "My File (1).txt" gives my, file, 1, txt joined by dashes.
            Assert.Equal("my-file-1-txt", "My File (1).txt".ToFixFileName());
            // A name left with nothing usable falls back to "defaultname", while a name of symbols
            // only still gives one dash.
            Assert.Equal("defaultname", "\t".ToFixFileName());
            Assert.Equal("-", "***".ToFixFileName());
            Assert.Equal(string.Empty, ((string)null).ToFixFileName());
            // The leading backslash and trailing space are expected to be dropped before the name
            // is joined to the folder, and an empty name gives the folder itself.
            Assert.Equal(Path.Combine("dir", "a.txt"), @"\a.txt ".ToAttachPath("dir"));
            Assert.Equal("dir", "".ToAttachPath("dir"));
            // The slash at the start of the relative part and the one at the end of the base URL
            // must not both appear; the file name taken from a URL is URL-decoded (%20 becomes a
            // space).
            Assert.Equal("http://h/x/a.exe", "/a.exe".ToAttachURL("http://h/x/"));
            Assert.Equal("a b.exe", "http://h/files/a%20b.exe".GetFileName());
            var file = Path.Combine(Work, "f.txt");
            File.WriteAllText(file, "abc");
            Assert.True(file.IsExists());
            Assert.False(((string)null).IsExists());
            // The expected digest is the SHA-256 of the three bytes "abc" written above; the same
            // value is checked against CryptoHelper further down, and a missing file gives an
            // empty string rather than throwing.
            Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", file.ToSHA256CheckSum());
            Assert.Equal(string.Empty, "missing".ToSHA256CheckSum());
            Assert.Equal(3, file.ToFileToByteArray().Length);
            Assert.Null("no guid".ToGuid());
        }

        [Fact]
        public void FileHelper()
        {
            var helper = Singleton<FileHelper>.Instance;
            var file = Path.Combine(Work, "sub", "a.txt");
            // The subfolder does not exist yet, so WriteToFile is expected to create it.
            helper.WriteToFile(file, "one\ntwo");
            Assert.Equal("one\ntwo", helper.ReadAllText(file));
            Assert.Equal(new List<string> { "one", "two" }, helper.ReadAllLines(file));
            // Fifty parallel writes of different lengths to one file; the test only passes if none
            // of them throws.
            Parallel.For(0, 50, i => helper.WriteToFile(file, new string('x', 10000 + i)));
            Assert.Equal(string.Empty, helper.ReadAllText(Path.Combine(Work, "none.txt")));
            helper.CopyDir(Path.Combine(Work, "sub"), Path.Combine(Work, "copy"), true);
            Assert.Equal(new[] { Path.Combine(Work, "copy", "a.txt") }, helper.GetFiles(Path.Combine(Work, "copy"), "*.txt", true));
            // Non-recursive search of Work finds nothing, since the only .txt files are inside sub
            // and copy.
            Assert.Empty(helper.GetFiles(Work, "*.txt", false));
            Assert.True(helper.IsExeFile(Path.Combine(TestEnvironment.InstallDir, "VeldeNorSetup.exe")));
            Assert.False(helper.IsExeFile(file));
            helper.DeleteDirectory(Path.Combine(Work, "copy"));
            Assert.False(Directory.Exists(Path.Combine(Work, "copy")));
        }

        [Fact]
        public void CacheHelperStoresExpiresAndMatchesKeys()
        {
            // The cache is static and shared by the whole process, so it is emptied first to make
            // the key counts below exact.
            CacheHelper.ClearAll();
            // Constructing a CachedItem is enough to store it; no Set call is made for these two.
            new CachedItem<bool>("Flag_One", true, CacheDurationEnum.Today);
            new CachedItem<string>("flag_two", "x", CacheDurationEnum.Today);
            Assert.True(CacheHelper.Get<bool>("Flag_One"));
            // Asking for a key with the wrong value type yields null rather than the stored bool.
            Assert.Null(CacheHelper.Get<string>("Flag_One"));
            Assert.Equal(new List<string> { "flag_two" }, CacheHelper.GetKeys("FLAG_"));
            Assert.Equal(2, CacheHelper.GetKeys(null).Count);
            // Removal is expected to ignore case and surrounding spaces of the key.
            CacheHelper.Remove(" FLAG_ONE ");
            Assert.False(CacheHelper.HasKey("Flag_One"));
            new CachedItem<bool>("Flag_One", false, CacheDurationEnum.Today);
            Assert.True(CacheHelper.HasKey("Flag_One"));
            CacheHelper.RemoveWith("flag");
            Assert.Empty(CacheHelper.GetKeys(null));
            // With Duration set to 1, the item must be gone after the 1.5 second sleep that
            // follows.
            CacheHelper.Set(new CachedItem<int>("short", 1, CacheDurationEnum.Today) { Duration = 1 });
            System.Threading.Thread.Sleep(1500);
            Assert.False(CacheHelper.HasKey("short"));
        }

        [Fact]
        public void CryptoHelperRoundTripAndWrongSecret()
        {
            var crypto = Singleton<CryptoHelper>.Instance;
            // The same secret decrypts through ToDecrypt and through DecryptStringAES with a null
            // key, so both are expected to fall back to CompanyKey.
            var secret = crypto.EncryptStringAES("hello", StringExtensions.CompanyKey);
            Assert.Equal("hello", secret.ToDecrypt());
            Assert.Equal("hello", crypto.DecryptStringAES(secret, null));
            // Encrypting the same text twice must not give the same output.
            Assert.NotEqual(secret, crypto.EncryptStringAES("hello", StringExtensions.CompanyKey));
            Assert.ThrowsAny<Exception>(() => crypto.DecryptStringAES(secret, "another secret"));
            Assert.Null("not encrypted".ToDecrypt());
            // Empty text gives an empty result with any key, but an empty key with real text
            // throws ArgumentNullException.
            Assert.Equal(string.Empty, crypto.EncryptStringAES("", "k"));
            Assert.Throws<ArgumentNullException>(() => crypto.EncryptStringAES("x", ""));
            Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", crypto.ComputeSha256Hash(Encoding.ASCII.GetBytes("abc")));
        }

        [Fact]
        public void PasswordPolicyAndRandomValues()
        {
            var password = Singleton<PasswordHelper>.Instance;
            // Both default-policy passes are eight characters long; the first has upper case and
            // digits, the second a digit and a symbol but no upper case.
            Assert.True(password.IsValidPasswordPolicy("abcdEF12"));
            Assert.True(password.IsValidPasswordPolicy("abcdef1!"));
            // Nine characters of lower case and one digit are not enough, and four characters fail
            // even with every character class present.
            Assert.False(password.IsValidPasswordPolicy("abcdefgh1"));
            Assert.False(password.IsValidPasswordPolicy("aB1!"));
            // The password that passes with the defaults fails once mustUpper and mustNumber are
            // turned off.
            Assert.False(password.IsValidPasswordPolicy("abcdEF12", mustUpper: false, mustNumber: false));
            Assert.False(password.IsValidPasswordPolicy(null));
            Assert.Matches("^[0-9a-zA-Z]{12}$", password.GenerateRandomPassword(12));
            Assert.Equal(string.Empty, password.GenerateRandomPassword(0));
            // For ("xy", "z") the pattern holds each piece's length (2, then 1) and its characters
            // with three filler characters after each, between numbers that start with a digit
            // from 5 to 8.
            Assert.Matches(@"^[5-8]\d+2x.{3}y.{3}[5-8]\d+1z.{3}[5-8]\d+$", password.GetEncryptPattern("xy", "z"));
            var random = Singleton<RandomizeHelper>.Instance;
            Assert.Matches(@"^\d{6}$", random.GenerateRandomDigit());
            // The regex allows six or seven upper-case hex characters, so the upper bound 8 is
            // expected to be exclusive.
            Assert.Matches("^[0-9A-F]{6,7}$", random.GenerateRandomTextASSCII(6, 8, true));
        }

        private class Dto
        {
            [Required]
            public string Name { get; set; }
            [Range(1, 5)]
            public int Count { get; set; }
        }

        [Fact]
        public void JsonValidationZipExpressionsAndObjects()
        {
            var json = Singleton<JsonHelper>.Instance;
            // Count 9 survives the JSON round trip, so validation has one error to find.
            var dto = json.DeserizalizeObject<Dto>(json.SerializeObject(new Dto { Name = "n", Count = 9 }));
            Assert.Equal("n", dto.Name);
            var validation = Singleton<ValidationHelper>.Instance;
            // Count 9 is outside [Range(1, 5)] while Name is set, so Count is the only member
            // reported.
            Assert.Equal(new[] { "Count" }, validation.IsValid(dto).errorList.SelectMany(x => x.MemberNames));
            Assert.False(validation.IsValid(null).result);
            Assert.True(validation.IsValid(new Dto { Name = "n", Count = 2 }).result);

            var source = Path.Combine(Work, "zipsource");
            Directory.CreateDirectory(source);
            File.WriteAllText(Path.Combine(source, "a.txt"), "a");
            var zip = Singleton<ZipHelper>.Instance;
            var zipFile = Path.Combine(Work, "a.zip");
            Assert.True(zip.CreateZip(source, zipFile).isSuccess);
            // Zipping to the same target a second time must still succeed, so an existing archive
            // does not block CreateZip.
            Assert.True(zip.CreateZip(source, zipFile).isSuccess);
            Assert.True(zip.ExtractZip(Path.Combine(Work, "out"), zipFile).isSuccess);
            Assert.Equal("a", File.ReadAllText(Path.Combine(Work, "out", "a.txt")));
            // Extracting again into the folder that already holds a.txt is expected to fail.
            Assert.False(zip.ExtractZip(Path.Combine(Work, "out"), zipFile).isSuccess);

            // With 4 both predicates hold, with 3 only "big", with 2 only "even"; And needs both,
            // Or either.
            Expression<Func<int, bool>> big = x => x > 2, even = x => x % 2 == 0;
            Assert.True(big.And(even).Compile()(4));
            Assert.False(big.And(even).Compile()(3));
            Assert.True(big.Or(even).Compile()(2));
            // And on a null left side returns the right expression itself, not a copy.
            Assert.Same(even, ((Expression<Func<int, bool>>)null).And(even));
            // Setting an unknown property is ignored and the object is still returned, so the
            // calls can be chained.
            Assert.Equal("set", ((Dto)new Dto().TrySetProperty("Name", "set").TrySetProperty("Missing", 1)).Name);
        }

        [Fact]
        public async Task HttpHelperAgainstLoopbackServer()
        {
            var port = TestEnvironment.FreePort();
            // Every path but /slow.exe answers with "method, Authorization header, body", so the
            // asserts below read exactly what the client sent.
            var server = TestEnvironment.StartHttpServer(port, context =>
            {
                if (context.Request.Url.AbsolutePath == "/slow.exe")
                {
                    // 100 kB in about 2.5 s.
                    context.Response.ContentLength64 = 100000;
                    try
                    {
                        // Fifty 2000-byte writes with a 50 ms pause each: 100000 bytes over about
                        // 2.5 s, well past the 1 second limit given to DownloadFile.
                        for (var i = 0; i < 50; i++)
                        {
                            context.Response.OutputStream.Write(new byte[2000], 0, 2000);
                            System.Threading.Thread.Sleep(50);
                        }
                    }
                    catch (Exception)
                    {
                        // The client has cancelled.
                    }
                    return;
                }
                var body = new StreamReader(context.Request.InputStream).ReadToEnd();
                var answer = Encoding.UTF8.GetBytes($"{context.Request.HttpMethod} {context.Request.Headers["Authorization"]} {body}");
                // Only /missing gets a 404; every other path, including /files/tool.exe, gets 200
                // with the echo.
                context.Response.StatusCode = context.Request.Url.AbsolutePath == "/missing" ? 404 : 200;
                context.Response.OutputStream.Write(answer, 0, answer.Length);
            });
            try
            {
                var url = $"http://127.0.0.1:{port}";
                var http = Singleton<HttpHelper>.Instance;
                // A GET without token or body echoes "GET" followed by two spaces, one for each
                // empty field.
                Assert.Equal("GET  ", (await http.Get(url + "/x")).Data);
                var post = await http.Post(url + "/x", "{\"a\":1}");
                Assert.Equal((true, HttpStatusCode.OK, "POST  {\"a\":1}"), (post.IsOk, post.StatusCode, post.Data));
                Assert.Equal("POST Bearer t1 {}", (await http.PostWithToken(url + "/x", "{}", "t1")).Data);
                Assert.Equal("GET Bearer t2 ", (await http.GetWithToken(url + "/x", "t2")).Data);
                Assert.Equal(HttpStatusCode.NotFound, (await http.Get(url + "/missing")).StatusCode);
                // Port 1 on loopback has no listener, so the request fails to connect and IsOk
                // must be false.
                Assert.False((await http.Post("http://127.0.0.1:1/x", "{}")).IsOk);
                Assert.True(http.IsAccessableUrl(url + "/x").result);
                Assert.False(http.IsAccessableUrl(url + "/missing").result);
                Assert.Equal((false, "url is empty"), http.IsAccessableUrl(""));
                // This flag is static; the finally block sets it back so later tests see the
                // default.
                CommonCommonConstants.EnforceTheUseOfOnlyHTTPSAndTrustedConnections = false;
                try
                {
                    Assert.True(http.IsAccessableUrl(url + "/x").result);
                    // With the flag off, a plain HTTP check must not install a certificate
                    // validation callback.
                    Assert.Null(ServicePointManager.ServerCertificateValidationCallback);
                }
                finally
                {
                    CommonCommonConstants.EnforceTheUseOfOnlyHTTPSAndTrustedConnections = true;
                }
                // The last argument is the maximum download time in seconds; the slow endpoint
                // needs about 2.5 s.
                var timedOut = await http.DownloadFile(url + "/slow.exe", null, Work, new WebClient(), 1);
                Assert.False(timedOut.result);
                Assert.Contains("more than Max Download Time (1 sec.)", timedOut.message);
                var download = await http.DownloadFile(url + "/files/tool.exe", null, Work, new WebClient());
                Assert.True(download.result, download.message);
                Assert.Equal(Path.Combine(Work, "tool.exe"), download.filePath);
                // The downloaded file holds the echo of the GET request, since the server has no
                // real files.
                Assert.Equal("GET  ", File.ReadAllText(download.filePath));
                // A URL with a query string is expected to be saved under a name ending in
                // "unknownDownload".
                Assert.EndsWith("unknownDownload", (await http.DownloadFile(url + "/files/tool.exe?v=1", null, Work, new WebClient())).filePath);
                Assert.Equal("WebClient is Null", (await http.DownloadFile(url, null, Work, null)).message);
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public async Task EmailHelperAgainstLoopbackSmtp()
        {
            // Port 0 lets the system pick a free port, read back from LocalEndpoint when the
            // EmailItem is built.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // A minimal SMTP responder for one client: it greets with 220 and records every line
            // the client sends.
            var received = Task.Run(() =>
            {
                using (var client = listener.AcceptTcpClient())
                using (var stream = client.GetStream())
                {
                    var reader = new StreamReader(stream);
                    var writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\r\n" };
                    var data = new StringBuilder();
                    writer.WriteLine("220 test");
                    for (string line; (line = reader.ReadLine()) != null;)
                    {
                        data.AppendLine(line);
                        // DATA gets 354 and QUIT gets 221 and ends the dialog; other lines get 250
                        // only before DATA was seen, or for the lone "." that ends the message, so
                        // the message's own lines go unanswered.
                        if (line == "DATA")
                            writer.WriteLine("354 go on");
                        else if (line == "QUIT")
                        {
                            writer.WriteLine("221 bye");
                            break;
                        }
                        else if (!data.ToString().Contains("\r\nDATA\r\n") || line == ".")
                            writer.WriteLine("250 ok");
                    }
                    return data.ToString();
                }
            });
            // Anonymous, without SSL, so the dialog needs no AUTH or STARTTLS step.
            var item = new EmailItem("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, false, EmailSettingsAuthenticationTypeEnum.Anonymous, "from@example.org", "")
            {
                // Two recipients in one string separated by "; "; the check on the second address
                // shows both are sent as RCPT TO.
                ToUser = "a@example.org; b@example.org",
                Subject = "Catalog",
                Message = "Published"
            };
            var result = Singleton<EmailHelper>.Instance.SendEmail(item);
            // SendEmail has returned by now, so stopping the listener does not cut the accepted
            // connection, and the responder task still returns the dialog.
            listener.Stop();
            Assert.True(result.IsOk, result.Message);
            Assert.Equal("E-Mail has been sent successfully", result.Message);
            var dialog = await received;
            Assert.Contains("RCPT TO:<b@example.org>", dialog);
            Assert.Contains("Subject: Catalog", dialog);
            Assert.Equal("ToUser can not be empty!", Singleton<EmailHelper>.Instance.SendEmail(new EmailItem()).Message);
            // SendEmail2 with the same item and server is expected to fail.
            Assert.False(Singleton<EmailHelper>.Instance.SendEmail2(item).IsOk);
        }

        [Fact]
        public void CertHelperWithCertificateMadeForTheTest()
        {
            var pem = Path.Combine(Work, "c.pem");
            var pfx = Path.Combine(Work, "c.pfx");
            // A self-signed certificate valid for two days, with the code-signing extended key
            // usage that HasCodeSigning checks.
            TestEnvironment.Output("openssl", $"req -x509 -newkey rsa:2048 -nodes -keyout \"{Work}/k.pem\" -out \"{pem}\" -days 2 -subj /CN=VeldeNorTest -addext extendedKeyUsage=codeSigning");
            // The PKCS#12 file is protected with "pw" and uses PBE-SHA1-3DES for key and
            // certificate and a SHA-1 MAC.
            TestEnvironment.Output("openssl", $"pkcs12 -export -in \"{pem}\" -inkey \"{Work}/k.pem\" -out \"{pfx}\" -passout pass:pw -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1");
            var password = new SecureString();
            foreach (var c in "pw")
                password.AppendChar(c);
            var cert = Singleton<CertHelper>.Instance;
            var loaded = cert.GetCertificateFromFile(pfx, password);
            Assert.True(loaded.IsPassed, loaded.Message);
            Assert.Equal("CN=VeldeNorTest", loaded.Certificate.Subject);
            // The PEM file is not a PKCS#12 file, so no certificate comes back; a wrong (empty)
            // password on the PFX also fails.
            Assert.Equal("Certificate is null", cert.GetCertificateFromFile(pem, password).Message);
            Assert.False(cert.GetCertificateFromFile(pfx, new SecureString()).IsPassed);
            // Imports into the current user's My store, which the store lookups below depend on.
            Assert.True(cert.ImportCertificate(pfx, password, StoreName.My, StoreLocation.CurrentUser).IsPassed);
            Assert.Equal(loaded.Certificate.Thumbprint, cert.GetCertificateFromStoreThumprint("My", StoreLocation.CurrentUser, loaded.Certificate.Thumbprint).Certificate.Thumbprint);
            // The same thumbprint in lower case finds nothing, so thumbprint lookup is expected to
            // be case-sensitive.
            Assert.Null(cert.GetCertificateFromStoreThumprint("My", StoreLocation.CurrentUser, loaded.Certificate.Thumbprint.ToLower()).Certificate);
            Assert.Equal("CN=VeldeNorTest", cert.GetCertificateFromStore("My", StoreLocation.CurrentUser, "CN=VeldeNorTest").Certificate.Subject);
            Assert.True(cert.HasCodeSigning(loaded.Certificate).IsPassed);
            Assert.Equal(loaded.Certificate.Thumbprint, cert.GetCodeSigningCertificate("My", StoreLocation.CurrentUser, loaded.Certificate.Thumbprint).Certificate?.Thumbprint);
        }

        [Fact]
        public void LogoHelperOnPlainImages()
        {
            var image = Path.Combine(Work, "plain.png");
            // A blank 4×4 PNG is enough for LoadLogo, while a text file with a .png name must give
            // null.
            using (var bitmap = new Bitmap(4, 4))
                bitmap.Save(image, System.Drawing.Imaging.ImageFormat.Png);
            Assert.NotNull(Singleton<LogoHelper>.Instance.LoadLogo(image));
            File.WriteAllText(Path.Combine(Work, "text.png"), "no image");
            Assert.Null(Singleton<LogoHelper>.Instance.LoadLogo(Path.Combine(Work, "text.png")));
            // Each character becomes its 8-bit code: A is 65 = 01000001, B is 66 = 01000010.
            Assert.Equal("0100000101000010", "AB".ToGetSignatureBin());
            Assert.Equal("AB", "0100000101000010".ToGetStringFromBinaryString());
            // ToGetColor(1) clears the lowest bit of each colour channel: 255→254, 1→0, 129→128,
            // alpha kept.
            Assert.Equal(Color.FromArgb(255, 254, 0, 128), Color.FromArgb(255, 255, 1, 129).ToGetColor(1));
            Assert.Equal("1", Color.FromArgb(255, 255, 1, 129).ToGetBin(1).Substring(0, 1));
            // Binary 00000101 is 4 + 1 = 5.
            Assert.Equal((byte)5, "00000101".ToByteFromBin());
        }

        [Fact]
        public void UIHelperUnderXvfb()
        {
            var ui = Singleton<UIHelper>.Instance;
            using (var form = new Form())
            {
                var tree = new TreeView();
                form.Controls.Add(tree);
                form.Show();
                // The tree is Root, then a, then one node per array element; the second element is
                // the object, holding b, holding True.
                ui.JsonToTreeView(tree, "{\"a\":[1,{\"b\":true}]}");
                Assert.Equal("Root", tree.Nodes[0].Text);
                Assert.Equal("a", tree.Nodes[0].Nodes[0].Text);
                Assert.Equal("True", tree.Nodes[0].Nodes[0].Nodes[1].Nodes[0].Nodes[0].Text);
                // Checking the root is expected to check descendants too, down to the object node
                // inside the array.
                ui.CheckTreeViewNode(tree.Nodes[0], true);
                Assert.True(tree.Nodes[0].Nodes[0].Nodes[1].Checked);
                // Carriage returns are removed so the two-space-indented result compares the same
                // with either line ending.
                Assert.Equal("{\n  \"a\": 1\n}", ui.GetBeauityJson("{\"a\":1}").Item2.Replace("\r", ""));
                Assert.False(ui.GetBeauityJson("{").Item1);
                var loading = ui.ShowLoading(form);
                Assert.Equal(100, loading.Image.Width);
                // Application.DoEvents runs the pending window messages before the Controls
                // collection is checked, here and after hiding.
                Application.DoEvents();
                Assert.Contains(loading, form.Controls.Cast<Control>());
                // Hiding returns null and is expected to take the loading control off the form.
                Assert.Null(ui.ShowLoading(form, true));
                Application.DoEvents();
                Assert.DoesNotContain(loading, form.Controls.Cast<Control>());
            }
        }

        /// <summary>
        /// GetDirectorySize, through Mono's C# script runner as another user than root, of a folder
        /// holding a file and a subfolder that this user may not read.
        /// </summary>
        private static string UnreadableFolderSize()
        {
            // Under the temp folder, so the unprivileged user can reach it; leftovers of an
            // earlier run are removed with rm -rf.
            var folder = Path.Combine(Path.GetTempPath(), "veldenor-size");
            if (Directory.Exists(folder))
                TestEnvironment.Output("rm", $"-rf \"{folder}\"");
            Directory.CreateDirectory(Path.Combine(folder, "data", "closed"));
            File.WriteAllText(Path.Combine(folder, "data", "a.txt"), "abc");
            // The script references the copied Common.Common.dll, so the other user needs no
            // access to the install folder.
            File.Copy(Path.Combine(TestEnvironment.InstallDir, "Common.Common.dll"), Path.Combine(folder, "Common.Common.dll"));
            File.WriteAllText(Path.Combine(folder, "size.csx"), $"Console.WriteLine(Common.Common.Helpers.SystemHelper.Instance.GetDirectorySize(new System.IO.DirectoryInfo(\"{folder}/data\")));");
            // Everything is made readable and enterable by all users first; then only the closed
            // subfolder is locked with mode 000.
            TestEnvironment.Output("chmod", $"-R a+rX \"{folder}\"");
            TestEnvironment.Output("chmod", $"000 \"{folder}/data/closed\"");
            // setpriv runs the script with user and group id 65534 and no extra groups, which
            // needs root; the trimmed console output is the size.
            return TestEnvironment.Output("setpriv", $"--reuid=65534 --regid=65534 --clear-groups csharp -r:\"{folder}/Common.Common.dll\" \"{folder}/size.csx\"").Trim();
        }

        [Fact]
        public void SystemDnsAndRegistryHelpers()
        {
            var system = Singleton<SystemHelper>.Instance;
            // The test expects success and exit code 0 with an empty third item, even though echo
            // writes output.
            Assert.Equal((true, 0, ""), system.RunDosCommand("echo hello"));
            Assert.Equal(4, system.RunDosCommand("sh -c \"exit 4\"").exitCode);
            // ProcessFile returns the standard output and counts a finished run as success even
            // with a non-zero exit code (3 here).
            Assert.Equal((true, 3, "out\n"), system.ProcessFile(Work, "sh", "-c \"pwd >/dev/null; echo out; exit 3\""));
            Assert.False(system.ProcessFile(Work, "no-such-program", "").isSucceed);
            Assert.True(system.GetDirectorySize(new DirectoryInfo(Work)) >= 0);
            // A folder holding a subfolder the user cannot read is expected to give -1 rather than
            // a partial size.
            Assert.Equal("-1", UnreadableFolderSize());
            // A drive letter that does not exist gives -1.
            Assert.Equal(-1, system.GetTotalFreeSpace("Q"));
            Assert.True(Singleton<DNSHelper>.Instance.IsConnectedInternet);
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\VeldeNorTest"))
            {
                // The value holds a backslash and double quotes to check .reg escaping; 26 as
                // DWORD and the bytes 1 and 171 check the hex forms.
                key.SetValue("Name", @"C:\a ""b""");
                key.SetValue("Count", 26, RegistryValueKind.DWord);
                key.SetValue("Data", new byte[] { 1, 171 });
            }
            var export = Singleton<RegistryHelper>.Instance.RegistryExport(RegistryHive.CurrentUser, @"Software\VeldeNorTest");
            Assert.True(export.isSucceed, export.message);
            // In the export the backslash is doubled and each quote gets a backslash; 26 is
            // written as eight hex digits, 0000001a; the bytes become 01,ab.
            Assert.Contains("\"Name\"=\"C:\\\\a \\\"b\\\"\"", export.message);
            Assert.Contains("\"Count\"=dword:0000001a", export.message);
            Assert.Contains("\"Data\"=hex:01,ab", export.message);
            Assert.False(Singleton<RegistryHelper>.Instance.RegistryExport(RegistryHive.CurrentUser, @"Software\NoSuchKey").isSucceed);
        }
    }
}
