/*
 * Returns the FIX reference quote for a date through three layers: an in-memory map of expiring
 * entries, a per-date JSON snapshot on disk, and a form POST to the source page. All disk and
 * network work runs under one semaphore, and cached entries are rechecked once it is held. Every
 * quote, whether from disk or network, goes through Parse. Parse picks the newest dated FIX within
 * the 14 days up to the requested day. It first rebuilds pages that lay out each column as its own
 * table into the row form. Failures are cached as null for one minute.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SolvoTec.Core;

public sealed class BanxicoFixCache : IFixProvider
{
    public const string SourceUrl="https://www.banxico.org.mx/tipcamb/tipCamIHAction.do";
    /// <summary>
    /// The current day is judged on this zone's clock, so a date counts as "today" from midnight in
    /// Mexico, not UTC.
    /// </summary>
    private static readonly TimeZoneInfo Mexico=TimeZoneInfo.FindSystemTimeZoneById("Central Standard Time (Mexico)");
    private static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web);
    private readonly HttpClient http;private readonly string cacheRoot;private readonly TimeProvider clock;
    /// <summary>
    /// Keyed by requested date; the semaphore allows one refresh at a time across all dates.
    /// </summary>
    private readonly ConcurrentDictionary<DateOnly,Entry> entries=new();private readonly SemaphoreSlim gate=new(1,1);
    public BanxicoFixCache(HttpClient http,string cacheRoot,TimeProvider clock){this.http=http;this.cacheRoot=cacheRoot;this.clock=clock;}
    /// <summary>
    /// Redirects are refused, so a redirect status fails EnsureSuccessStatusCode instead of being
    /// followed; each request times out after 8 seconds.
    /// </summary>
    public static HttpClient CreateHttpClient()=>new(new HttpClientHandler{AllowAutoRedirect=false,AutomaticDecompression=DecompressionMethods.GZip|DecompressionMethods.Deflate}){Timeout=TimeSpan.FromSeconds(8)};
    public async Task<FixQuote?> GetAsync(DateOnly date,CancellationToken cancellationToken=default)
    {
        var now=clock.GetUtcNow();var today=DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(now,Mexico).DateTime);
        // Future dates and years before 2020 return null without touching any cache.
        if(date>today || date.Year<2020)return null;
        if(entries.TryGetValue(date,out var cached) && cached.Expires>now)return cached.Quote;
        await gate.WaitAsync(cancellationToken);
        try
        {
            now=clock.GetUtcNow();
            // Checked again after the wait because a caller holding the gate may have filled this
            // date meanwhile.
            if(entries.TryGetValue(date,out cached) && cached.Expires>now)return cached.Quote;
            // At 256 entries the one expiring soonest is evicted, one per refresh.
            if(entries.Count>=256)entries.TryRemove(entries.OrderBy(x=>x.Value.Expires).First().Key,out _);
            // A past date's FIX is settled, so it is kept 7 days; today's may still be published,
            // so it is refetched after 15 minutes.
            var ttl=date<today?TimeSpan.FromDays(7):TimeSpan.FromMinutes(15);
            var file=Path.Combine(cacheRoot,date.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture)+".json");
            try
            {
                // A snapshot is used only if it is at most 2,000,000 bytes, is for this date, is
                // not stamped in the future, is younger than the TTL, and its stored hash matches
                // its HTML. Otherwise, or if Parse rejects it, control falls through to the
                // network.
                if(File.Exists(file) && new FileInfo(file).Length<=2_000_000 && JsonSerializer.Deserialize<Snapshot>(await File.ReadAllTextAsync(file,cancellationToken),Json) is {} snapshot
                   && snapshot.Date==date && snapshot.RetrievedUtc<=now && now-snapshot.RetrievedUtc<ttl
                   && snapshot.Sha256==Hash(snapshot.Html))
                {var quote=Parse(snapshot.Html,date,snapshot.RetrievedUtc);if(quote is not null){entries[date]=new Entry(quote,snapshot.RetrievedUtc+ttl);return quote;}}
            }
            catch(Exception ex) when(ex is IOException or JsonException or UnauthorizedAccessException or ArgumentException or RegexMatchTimeoutException){}
            // Disk errors above are swallowed so a bad snapshot just leads to a fresh download.
            try
            {
                // The query spans date-14 to date, the same window Parse accepts.
                using var request=new HttpRequestMessage(HttpMethod.Post,SourceUrl){Content=new FormUrlEncodedContent(new Dictionary<string,string>{["idioma"]="sp",["fechaInicial"]=date.AddDays(-14).ToString("dd/MM/yyyy",CultureInfo.InvariantCulture),["fechaFinal"]=date.ToString("dd/MM/yyyy",CultureInfo.InvariantCulture),["salida"]="HTML"})};
                using var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,cancellationToken);
                response.EnsureSuccessStatusCode();
                // The declared length is checked early, but the streamed total below is also
                // capped because the header may be absent or wrong.
                if(response.Content.Headers.ContentLength>1_048_576)throw new IOException("Respuesta FIX excesiva.");
                await using var input=await response.Content.ReadAsStreamAsync(cancellationToken);
                using var output=new MemoryStream();var buffer=new byte[16_384];int read;
                while((read=await input.ReadAsync(buffer,cancellationToken))>0)
                {
                    if(output.Length+read>1_048_576)throw new IOException("Respuesta FIX excesiva.");
                    await output.WriteAsync(buffer.AsMemory(0,read),cancellationToken);
                }
                // Banxico publishes this resource in ISO-8859-1.
                var text=Encoding.Latin1.GetString(output.ToArray());
                // Parsing before saving keeps unusable pages out of the disk cache.
                var quote=Parse(text,date,now)?? throw new IOException("No hay referencia publicada verificable.");
                Directory.CreateDirectory(cacheRoot);
                // Writing to a unique temp name and then moving it means a reader never sees a
                // half-written snapshot; the finally removes the temp file if the move failed.
                var temporary=file+"."+Guid.NewGuid().ToString("N")+".tmp";
                try
                {
                    // The hash is taken over the decoded text, which is exactly what the check on
                    // load recomputes.
                    await File.WriteAllTextAsync(temporary,JsonSerializer.Serialize(new Snapshot(date,now,text,Hash(text)),Json),cancellationToken);
                    File.Move(temporary,file,overwrite:true);
                }
                finally{if(File.Exists(temporary))File.Delete(temporary);}
                entries[date]=new Entry(quote,now+ttl);return quote;
            }
            catch(Exception ex) when(ex is IOException or HttpRequestException or JsonException or UnauthorizedAccessException or ArgumentException or RegexMatchTimeoutException || ex is OperationCanceledException && !cancellationToken.IsCancellationRequested)
            {
                // Caller cancellation propagates, but a cancellation without it (such as the
                // client timeout) is cached as a one-minute null.
                entries[date]=new Entry(null,now+TimeSpan.FromMinutes(1));return null;
            }
        }
        finally{gate.Release();}
    }
    /// <summary>
    /// Uppercase hex SHA-256 of the UTF-8 bytes.
    /// </summary>
    private static string Hash(string value)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    public static FixQuote? Parse(string html,DateOnly requested,DateTimeOffset retrieved)
    {
        // The header row has the class renglonTituloColumnas; its cells are whitespace-collapsed
        // and compared with the expected four headings.
        var visualRow=Regex.Match(html,"<tr[^>]*class=[\"']renglonTituloColumnas[\"'][^>]*>(.*?)</tr>",RegexOptions.IgnoreCase|RegexOptions.Singleline,TimeSpan.FromSeconds(1)).Groups[1].Value;
        var cells=Regex.Matches(visualRow,"<td\\b[^>]*>(.*?)</td>",RegexOptions.IgnoreCase|RegexOptions.Singleline,TimeSpan.FromSeconds(1)).Select(m=>Regex.Replace(Text(m.Groups[1].Value),"\\s+"," ")).ToArray();
        if(cells.Length!=4 || cells[0]!="Fecha" || !cells[1].StartsWith("FIX ") || !cells[2].StartsWith("Publicación DOF") || !cells[3].StartsWith("Para pagos"))
        {
            // Accept only the exact Fecha/FIX/DOF/Para-pagos grid laid out as
            // separate column tables and delegate scalar validation to the
            // strict row parser below.
            if(!Regex.Replace(Text(html),"\\s+"," ").Contains("Fecha Determinación Publicación DOF Para solventar obligaciones"))return null;
            // Matches only innermost tables, since no nested table may open inside a match.
            var rawTables=Regex.Matches(html,"<table\\b[^>]*>(?:(?!<table\\b).)*?</table>",RegexOptions.IgnoreCase|RegexOptions.Singleline,TimeSpan.FromSeconds(1));
            var columns=rawTables.Select(t=>Regex.Matches(t.Value,"<td\\b[^>]*>(.*?)</td>",RegexOptions.IgnoreCase|RegexOptions.Singleline,TimeSpan.FromSeconds(1)).Select(c=>Text(c.Groups[1].Value)).ToArray()).ToArray();
            // The date column is the first table whose cells all parse as dd/MM/yyyy. The next
            // three tables must exist.
            int first=Array.FindIndex(columns,c=>c.Length!=0 && c.All(v=>DateOnly.TryParseExact(v,"dd/MM/yyyy",CultureInfo.InvariantCulture,DateTimeStyles.None,out _)));
            if(first<0 || first+3>=columns.Length)return null;
            var dates=columns[first];
            // Each of the three value columns must match the dates' length, and every value must
            // be "N/E" or a number with 1–3 integer digits and four decimals.
            if(Enumerable.Range(1,3).Any(i=>columns[first+i].Length!=dates.Length || columns[first+i].Any(v=>v!="N/E" && !Regex.IsMatch(v,"\\A[0-9]{1,3}\\.[0-9]{4}\\z"))))return null;
            var rows=new StringBuilder("<table><tr class='renglonTituloColumnas'><td>Fecha</td><td>FIX 2/</td><td>Publicación DOF 3/</td><td>Para pagos 4/</td></tr>");
            // The rebuilt table carries the expected header, so the recursive call takes the row
            // path, not this branch again.
            for(int i=0;i<dates.Length;i++)rows.Append("<tr><td>").Append(dates[i]).Append("</td><td>").Append(columns[first+1][i]).Append("</td><td>").Append(columns[first+2][i]).Append("</td><td>").Append(columns[first+3][i]).Append("</td></tr>");
            var result=Parse(rows.Append("</table>").ToString(),requested,retrieved);
            // The hash is reset to the original page so it matches the hash stored with the
            // snapshot.
            return result is null?null:result with{SourceSha256=Hash(html)};
        }
        string normalized=Text(html);if(!normalized.Contains("FIX")||!normalized.Contains("DOF")||!normalized.Contains("Para pagos"))return null;
        decimal? requestedPayment=null;var usable=new List<(DateOnly date,decimal fix,decimal? dof)>();
        foreach(Match rm in Regex.Matches(html,"<tr\\b[^>]*>(.*?)</tr>",RegexOptions.IgnoreCase|RegexOptions.Singleline,TimeSpan.FromSeconds(1)))
        {
            var row=Regex.Matches(rm.Groups[1].Value,"<td\\b[^>]*>(.*?)</td>",RegexOptions.IgnoreCase|RegexOptions.Singleline,TimeSpan.FromSeconds(1)).Select(m=>Text(m.Groups[1].Value)).ToArray();
            // Only rows with exactly four cells and a leading date count; the header row is
            // skipped here.
            if(row.Length!=4 || !DateOnly.TryParseExact(row[0],"dd/MM/yyyy",CultureInfo.InvariantCulture,DateTimeStyles.None,out var day))continue;
            if(day>requested || day<requested.AddDays(-14))continue;
            // The "para pagos" value is taken only from the requested day's row.
            if(day==requested && TryNumber(row[3],out decimal payment))requestedPayment=payment;
            if(TryNumber(row[1],out decimal fix))usable.Add((day,fix,TryNumber(row[2],out decimal dof)?dof:null));
        }
        // A repeated date makes the page ambiguous, so it is rejected. Example: a request for a
        // Sunday with Friday as the newest row yields Friday's date and FIX, with payment null.
        if(usable.Count==0 || usable.GroupBy(v=>v.date).Any(g=>g.Count()!=1))return null;
        var best=usable.MaxBy(v=>v.date);
        return new(requested,best.date,best.fix,requestedPayment,retrieved,Hash(html),SourceUrl);
    }
    /// <summary>
    /// Tags become spaces before entity decoding, so adjacent cell text does not run together.
    /// </summary>
    internal static string Text(string value)=>WebUtility.HtmlDecode(Regex.Replace(value,"<[^>]*>"," ",RegexOptions.None,TimeSpan.FromSeconds(1))).Trim();
    internal static bool TryNumber(string raw,out decimal number)
    {
        // "17.1234" passes; "17.12", "1,017.1234" and "0.0000" fail, the last because the result
        // must be positive.
        if(!Regex.IsMatch(raw,"\\A[0-9]{1,3}\\.[0-9]{4}\\z") || !decimal.TryParse(raw,NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out number)){number=0;return false;}
        return number>0;
    }
    private sealed record Entry(FixQuote? Quote,DateTimeOffset Expires);
    private sealed record Snapshot(DateOnly Date,DateTimeOffset RetrievedUtc,string Html,string Sha256);
}
