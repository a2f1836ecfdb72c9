/*
 * Holds the state of a one-off share link and builds the two HTML pages a phone sees through it.
 * PhoneShare carries the unguessable token, the file list and progress fields. PhonePages renders
 * either a download page that links each file by its index under the token, or an upload page
 * whose script posts an offer to /offer and then sends each chosen file to /up/{index} with the
 * grant returned by that offer. Every link and request path begins with "/" plus the token, so the
 * pages work only for whoever has the full link.
 */
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Handoff.Core;

/// <summary>A one-off plain-HTTP link for phones and other computers that have no Handoff.</summary>
public sealed class PhoneShare
{
    /// <summary>
    /// 32 random bytes encode to 44 Base64 characters ending in one "="; swapping "+" and "/" for
    /// "-" and "_" and trimming the padding leaves 43 characters that can sit in a URL path
    /// unescaped.
    /// </summary>
    public string Token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).Replace('+', '-').Replace('/', '_').TrimEnd('=');
    public bool Upload;
    public long Expires;
    public List<Item> Files = new();
    public bool Opened;
    public bool Finished;
    /// <summary>
    /// Starts empty rather than null, so it can be read safely before it is sized to the file list.
    /// </summary>
    public bool[] Got = Array.Empty<bool>();
    public Transfer? T;
    public int Busy;
    public long Created = Fmt.Now;
    /// <summary>
    /// Status starts with the text for a link nobody has opened yet; Url and Grant stay empty until
    /// they are set.
    /// </summary>
    public string Url = "", Status = "Waiting for the phone to open the link…", Grant = "";
    public string Root = "";
    /// <summary>
    /// Names compare without regard to case, so "Photo.jpg" and "photo.JPG" count as the same
    /// entry.
    /// </summary>
    public readonly HashSet<string> Taken = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>What we know about whoever opened the page, from their own connection. Empty until then.</summary>
    public string Phone = "";
}

/// <summary>Pages the phone sees. The style is inlined: there is no network access to fetch anything.</summary>
internal static class PhonePages
{
    const string Style = """
        <meta charset="utf-8"><meta name="viewport" content="width=device-width, initial-scale=1"><meta name="robots" content="noindex">
        <style>
        :root{color-scheme:light dark}
        body{font:16px/1.45 system-ui,-apple-system,"Segoe UI",Roboto,sans-serif;margin:0;background:#f3f5f8;color:#17222b}
        main{max-width:560px;margin:0 auto;padding:22px 16px 40px}
        h1{font-size:22px;margin:0 0 4px} p{margin:8px 0;color:#586a76}
        .card{background:#fff;border:1px solid #d6dde4;border-radius:12px;padding:6px 14px;margin:16px 0}
        .row{display:flex;gap:12px;align-items:center;padding:11px 0;border-top:1px solid #e8ecf1}.row:first-child{border-top:0}
        .name{flex:1;min-width:0;overflow-wrap:anywhere;color:#17222b} .size{color:#8696a1;font-size:13px;white-space:nowrap}
        a.btn,button{font:inherit;font-weight:600;background:#c2500f;color:#fff;border:0;border-radius:9px;padding:10px 16px;text-decoration:none;display:inline-block}
        a.small{padding:7px 12px;font-size:14px} .note{font-size:13px;color:#8696a1} .ok{color:#1a9a57} .bad{color:#d23f3f}
        input[type=file]{width:100%;margin:12px 0;font:inherit} progress{width:100%;height:10px}
        @media (prefers-color-scheme:dark){body{background:#0d1417;color:#e7eff1}.card{background:#152126;border-color:#243840}.row{border-color:#1d2c32}.name{color:#e7eff1}p{color:#8aa0a8}a.btn,button{background:#ff8a4c;color:#2b1203}}
        </style>
        """;
    /// <summary>
    /// Appended to both pages, so the phone's user sees that the link is protected only by its
    /// code.
    /// </summary>
    const string Honest = "<p class=\"note\">This page comes straight from the PC over your local network. It is not encrypted; it is protected by the long one-time code in the link, which stops working when the transfer is done or the time is up.</p>";

    /// <summary>
    /// Every device or file name goes through this before it enters the page, so characters such as
    /// &lt; or &amp; show as text instead of becoming markup.
    /// </summary>
    static string H(string s) => WebUtility.HtmlEncode(s);

    public static string Download(PhoneShare s, string pc)
    {
        // The size shown in the heading is the total of all listed files, for example 2 MB and 3
        // MB give 5 MB.
        var sb = new StringBuilder($"<!doctype html><html lang=\"en\"><head><title>Handoff</title>{Style}</head><body><main>" +
            $"<h1>Files from {H(pc)}</h1><p>{Fmt.Count(s.Files.Count, "file", null)}, {Fmt.Size(s.Files.Sum(f => f.Size))}. Tap a file to download it.</p>");
        // The zip link appears only when there are two or more files; a single file is downloaded
        // from its own row.
        if (s.Files.Count > 1)
            sb.Append($"<p><a class=\"btn\" href=\"/{s.Token}/zip\">Download all as one zip file</a></p>");
        sb.Append("<div class=\"card\">");
        // The loop index becomes the download path /{token}/f/{i}, so the row order must match the
        // order of Files. The nested parts of a path are joined with " / " for display.
        for (var i = 0; i < s.Files.Count; i++)
            sb.Append($"<div class=\"row\"><span class=\"name\">{H(string.Join(" / ", Names.Parts(s.Files[i].Path)))}</span>" +
                      $"<span class=\"size\">{Fmt.Size(s.Files[i].Size)}</span><a class=\"btn small\" href=\"/{s.Token}/f/{i}\">Download</a></div>");
        sb.Append($"</div>{Honest}</main></body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// The $$ raw string makes {{...}} the interpolation marker, so the single braces in the script
    /// stay literal. The script uploads files one after another and keeps going when one fails,
    /// counting the failures for its final message.
    /// </summary>
    public static string Upload(PhoneShare s, string pc) => $$"""
<!doctype html><html lang="en"><head><title>Handoff</title>{{Style}}</head><body><main>
<h1>Send to {{H(pc)}}</h1><p>Choose photos or files. The PC asks its owner before anything is accepted.</p>
<div class="card"><input type="file" id="pick" multiple><div id="list"></div></div>
<p><button id="go" disabled>Send</button></p><p id="msg"></p>
{{Honest}}
<script>
const base = "/{{s.Token}}", pick = document.getElementById("pick"), go = document.getElementById("go"), msg = document.getElementById("msg"), list = document.getElementById("list");
let files = [];
function size(n){ const u=["B","KB","MB","GB"]; let i=0; while(n>=1024&&i<3){n/=1024;i++} return (i?n.toFixed(1):n)+" "+u[i]; }
pick.onchange = () => { files = [...pick.files]; list.textContent = "";
  files.forEach((f,i) => { const r = document.createElement("div"); r.className = "row";
    const n = document.createElement("span"); n.className = "name"; n.textContent = f.name;
    const z = document.createElement("span"); z.className = "size"; z.id = "s"+i; z.textContent = size(f.size);
    r.append(n, z); list.append(r); });
  go.disabled = !files.length; msg.textContent = ""; };
function send(i, grant){ return new Promise((done, fail) => { const x = new XMLHttpRequest();
  x.open("POST", base + "/up/" + i + "?g=" + grant);
  x.upload.onprogress = e => { document.getElementById("s"+i).textContent = Math.round(e.loaded/e.total*100) + "%"; };
  x.onload = () => x.status == 200 ? done() : fail(); x.onerror = fail; x.send(files[i]); }); }
go.onclick = async () => { go.disabled = pick.disabled = true; msg.className = ""; msg.textContent = "Waiting for the PC to accept…";
  try {
    const r = await fetch(base + "/offer", { method: "POST", body: JSON.stringify(files.map(f => ({ name: f.name, size: f.size }))) });
    const j = await r.json();
    if (!r.ok) { msg.className = "bad"; msg.textContent = j.error || "Not accepted."; pick.disabled = false; return; }
    let failed = 0;
    for (let i = 0; i < files.length; i++) { msg.textContent = "Sending " + (i+1) + " of " + files.length + "…";
      try { await send(i, j.grant); document.getElementById("s"+i).textContent = "Sent"; document.getElementById("s"+i).className = "size ok"; }
      catch { failed++; document.getElementById("s"+i).textContent = "Failed"; document.getElementById("s"+i).className = "size bad"; } }
    msg.className = failed ? "bad" : "ok"; msg.textContent = failed ? failed + " did not arrive." : "All sent. You can close this page.";
  } catch { msg.className = "bad"; msg.textContent = "The PC could not be reached. The link may have expired."; }
};
</script></main></body></html>
""";
}
