/*
 * Acts as a phone against the engine's phone links, using a shared HttpClient or a raw TcpClient.
 * ShareToPhone returns a link with a token. The link serves a page, each file by index, and a zip
 * when there are several files. The link ends once everything is taken, ends, or expires, and
 * leaves a history row. ReceiveFromPhone returns a link that takes a JSON offer and asks the PC
 * through Offered. Uploads are then posted per index with the grant the offer returned, so the
 * offer must come before any upload.
 */
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Handoff.Core;

namespace Handoff.Tests;

public class PhoneTests
{
    /// <summary>
    /// One client is reused by every test in the class.
    /// </summary>
    static readonly HttpClient Http = new();

    /// <summary>
    /// Each call writes into its own new temp folder, so equal names in different calls never
    /// clash.
    /// </summary>
    static string File1(string name, string text)
    {
        var f = Path.Combine(Temp.Dir(), name);
        File.WriteAllText(f, text);
        return f;
    }

    [Fact]
    public async Task TwoFilesAreTakenOneByOneAndAsAZipThenTheLinkEnds()
    {
        using var pc = new Pc("Desk");
        // The files are 10 and 3000 bytes.
        var (one, two) = (File1("one.txt", "first file"), File1("two.txt", new string('x', 3000)));
        var (p, error) = pc.E.ShareToPhone([one, two]);
        Assert.Equal("", error);
        Assert.Equal($"http://127.0.0.1:{pc.E.Settings.PhonePort}/{p.Token}", p.Url);
        Assert.Contains(p, pc.E.Shares());

        var page = await Http.GetStringAsync(p.Url);
        Assert.Contains("one.txt</span><span class=\"size\">10 B</span>", page);
        // 3000 / 1024 = 2.9297, shown as 2.93 KB.
        Assert.Contains("two.txt</span><span class=\"size\">2.93 KB</span>", page);
        Assert.Contains($"/{p.Token}/zip", page);
        // Serving the page alone marks the share as opened.
        Assert.True(p.Opened);
        Assert.Equal("first file", await Http.GetStringAsync(p.Url + "/f/0"));
        // The client may hold the whole body before the server marks the file taken, so this is
        // polled.
        await Temp.Until(() => p.Got[0]); // marked once the body has gone out
        Assert.False(p.Got[1]);

        // The zip holds flat entries in the order the files were given.
        using var zip = new ZipArchive(new MemoryStream(await Http.GetByteArrayAsync(p.Url + "/zip")));
        Assert.Equal(["one.txt", "two.txt"], zip.Entries.Select(e => e.FullName));
        Assert.Equal(new string('x', 3000), new StreamReader(zip.Entries[1].Open()).ReadToEnd());
        await Temp.Until(() => p.Finished);
        Assert.Empty(pc.E.Shares());
        var row = pc.Db.History(dir: "out").Single();
        // Taking everything ends the link and writes one outgoing row: 2 items, 10 + 3000 = 3010
        // bytes.
        Assert.Equal(("Phone", "Completed", 2, 3010L), (row.DeviceName, row.Result, row.Items, row.Bytes));
    }

    [Fact]
    public async Task OneFileHasNoZipAndEndedOrWrongLinksGetNothing()
    {
        using var pc = new Pc("Desk");
        var (p, _) = pc.E.ShareToPhone([File1("only.txt", "only")]);
        Assert.DoesNotContain("/zip", await Http.GetStringAsync(p.Url));
        Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync(p.Url + "/zip")).StatusCode);
        // Replacing the token's last three characters gives a link that must not match any share.
        Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync(p.Url[..^3] + "abc")).StatusCode);

        var (late, _) = pc.E.ShareToPhone([File1("late.txt", "late")]);
        // An expiry a moment in the past makes the next request fail, and the share counts as
        // finished.
        late.Expires = Fmt.Now - 1;
        Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync(late.Url + "/f/0")).StatusCode);
        Assert.True(late.Finished);

        pc.E.EndShare(p, "Closed here.");
        Assert.Equal("Closed here.", p.Status);
        Assert.Empty(pc.E.Shares());
        // Both the expired share and the one ended here are recorded as Cancelled.
        Assert.Equal(["Cancelled", "Cancelled"], pc.Db.History().Select(h => h.Result));
        // Binding the phone port again succeeds only if ending the last share closed its listener;
        // otherwise Start throws.
        var free = new TcpListener(IPAddress.Loopback, pc.E.Settings.PhonePort);
        free.Start();
        free.Stop();
    }

    [Fact]
    public async Task UploadsAreAskedGrantedAndLandWithoutOverwriting()
    {
        using var pc = new Pc("Desk");
        var (p, error) = pc.E.ReceiveFromPhone();
        Assert.Equal("", error);
        Assert.Contains("<h1>Send to Desk</h1>", await Http.GetStringAsync(p.Url));

        // Two entries share the name a.txt, with sizes 3 and 4.
        var offer = new StringContent("""[{"name":"a.txt","size":3},{"name":"a.txt","size":4}]""");
        pc.SayYes = false;
        var no = await Http.PostAsync(p.Url + "/offer", offer);
        Assert.Equal(HttpStatusCode.Forbidden, no.StatusCode);
        // A declined offer gets 403 and a JSON error message.
        Assert.Equal("The PC declined.", JsonDocument.Parse(await no.Content.ReadAsStringAsync()).RootElement.GetProperty("error").GetString());

        pc.SayYes = true;
        var yes = await Http.PostAsync(p.Url + "/offer", offer);
        var grant = JsonDocument.Parse(await yes.Content.ReadAsStringAsync()).RootElement.GetProperty("grant").GetString();
        // Asked holds the declined offer and the accepted one; the second totals 3 + 4 = 7 bytes.
        Assert.Equal((2, 7L), (pc.Asked.Count, pc.Asked[1].Total));
        Assert.Same(p.T, pc.E.Transfers()[0]);
        // A wrong grant gets 404, the same as an unknown link.
        Assert.Equal(HttpStatusCode.NotFound, (await Http.PostAsync(p.Url + "/up/0?g=wrong", new StringContent("abc"))).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Http.PostAsync(p.Url + "/up/0?g=" + grant, new StringContent("abc"))).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Http.PostAsync(p.Url + "/up/1?g=" + grant, new StringContent("defg"))).StatusCode);

        var landed = Path.Combine(pc.Received, "Phone");
        // The second a.txt lands as "a (2).txt" instead of overwriting the first.
        Assert.Equal(("abc", "defg"), (File.ReadAllText(Path.Combine(landed, "a.txt")), File.ReadAllText(Path.Combine(landed, "a (2).txt"))));
        await Temp.Until(() => p.Finished);
        Assert.Equal((XferState.Done, 7L), (p.T!.State, p.T.Done));
        // History lists newest first, so the accepted upload comes before the earlier declined
        // offer.
        Assert.Equal(["Completed", "Declined"], pc.Db.History(dir: "in").Select(h => h.Result));
    }

    [Fact]
    public async Task AnUploadCancelledWhileItsBodyComesLeavesNoFileAndGetsNoOk()
    {
        using var pc = new Pc("Desk");
        var (p, _) = pc.E.ReceiveFromPhone();
        var yes = await Http.PostAsync(p.Url + "/offer", new StringContent("""[{"name":"big.bin","size":200000}]"""));
        var grant = JsonDocument.Parse(await yes.Content.ReadAsStringAsync()).RootElement.GetProperty("grant").GetString();
        using var phone = new TcpClient();
        await phone.ConnectAsync(IPAddress.Loopback, pc.E.Settings.PhonePort);
        var s = phone.GetStream();
        // The request is written by hand and announces 200000 bytes, so the upload can be held
        // open part-way.
        await s.WriteAsync(Encoding.ASCII.GetBytes($"POST /{p.Token}/up/0?g={grant} HTTP/1.1\r\nContent-Length: 200000\r\n\r\n"));
        await s.WriteAsync(new byte[1000]);
        // The first bytes must have counted before the cancel, so the cancel lands mid-body.
        await Temp.Until(() => p.T!.Done > 0);
        pc.E.Cancel(p.T!.Xfer);
        Assert.Equal(XferState.Cancelled, p.T.State);

        var answer = "";
        try
        {
            // The PC may already have closed the socket, which shows up as an IOException here.
            await s.WriteAsync(new byte[199_000]);
            answer = await new StreamReader(s).ReadToEndAsync();
        }
        catch (IOException) { } // the PC closed the connection
        Assert.DoesNotContain("200 OK", answer);
        // The cancelled upload leaves no file in the landing folder.
        Assert.Empty(Directory.EnumerateFiles(Path.Combine(pc.Received, "Phone")));
    }

    [Fact]
    public void NoLinkWhenStoppedOrAFileIsMissing()
    {
        using var pc = new Pc("Desk");
        // A missing file refuses the link and names the path.
        Assert.Equal("\"/nowhere/x.txt\" is not there any more.", pc.E.ShareToPhone(["/nowhere/x.txt"]).error);
        pc.E.Stop();
        // A stopped engine gives no link for either direction.
        Assert.StartsWith("Handoff is not active right now", pc.E.ShareToPhone([File1("x.txt", "x")]).error);
        Assert.StartsWith("Handoff is not active right now", pc.E.ReceiveFromPhone().error);
    }
}
