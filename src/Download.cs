/*
 * Downloads a package into a partial file beside its target, resuming from whatever bytes that
 * file already holds, and moves it into place only after its size and SHA-256 hash match the
 * package. Save checks the target and then calls Fetch up to three times, with growing delays
 * between tries. Fetch asks the server for the missing range, validates the response headers,
 * copies the body with a per-read stall timeout and reports the running byte count to progress.
 * Verify runs before and after each transfer, so a file that is already complete is never
 * downloaded again.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace SelraZo.OnlineSetup {
public static class Download {
    /// <summary>
    /// Length is checked first, so the hash is only computed for a file of the right size; the hash
    /// is compared as hex text, ignoring case.
    /// </summary>
    public static bool Verify(string path,Package package) {
        if (!File.Exists(path) || new FileInfo(path).Length!=package.Bytes) return false;
        using (FileStream input=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read))
        using (var sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(input)).Replace("-","").Equals(package.Sha256,StringComparison.OrdinalIgnoreCase);
    }
    public static async Task Fetch(HttpClient client,Uri uri,string path,Package package,IProgress<long> progress,CancellationToken token) {
        token.ThrowIfCancellationRequested();
        if (Verify(path,package)) { if (progress!=null) progress.Report(package.Bytes); return; }
        long total=0;
        using (FileStream output=new FileStream(path,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None,81920,true))
        {
            long existingBytes=output.Length;
            // A file this long has already failed Verify, so it cannot be a resumable prefix and
            // is truncated to start over.
            if (existingBytes>=package.Bytes) { output.SetLength(0); existingBytes=0; }
            using (var request=new HttpRequestMessage(HttpMethod.Get,uri))
            {
                if (existingBytes>0) request.Headers.Range=new System.Net.Http.Headers.RangeHeaderValue(existingBytes,null);
                using (HttpResponseMessage response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,token))
                {
                    response.EnsureSuccessStatusCode();
                    // A 200 reply means the server ignored the range and is sending the whole
                    // file, so the saved prefix is discarded.
                    if (response.StatusCode==HttpStatusCode.PartialContent)
                    {
                        var range=response.Content.Headers.ContentRange;
                        // For example, with 400 of 1000 bytes saved, only bytes 400-999 out of
                        // 1000 are accepted; any other split would put data at the wrong place in
                        // the file.
                        if (range==null || range.Unit!="bytes" || range.From!=existingBytes || range.To!=package.Bytes-1 || range.Length!=package.Bytes) throw new InvalidDataException("Invalid resumed download range.");
                    }
                    else if (response.StatusCode==HttpStatusCode.OK) { existingBytes=0; output.SetLength(0); }
                    else throw new InvalidDataException("Unexpected download response.");
                    if (response.Content.Headers.ContentEncoding.Count!=0) throw new InvalidDataException("Encoded installer responses are not supported.");
                    // Content-Length must equal the bytes still missing, 600 in the example above;
                    // a missing length is allowed, and the running total checks the size instead.
                    if (response.Content.Headers.ContentLength!=null && response.Content.Headers.ContentLength.Value!=package.Bytes-existingBytes) throw new InvalidDataException("Download size differs from this setup release.");
                    output.Position=existingBytes;
                    total=existingBytes;
                    using (Stream input=await response.Content.ReadAsStreamAsync())
                    {
                        byte[] buffer=new byte[81920];
                        int count;
                        while (true)
                        {
                            using (CancellationTokenSource operation=CancellationTokenSource.CreateLinkedTokenSource(token))
                            {
                                // A stall timeout catches dead connections; cancellation still stops a slow resume immediately.
                                operation.CancelAfter(TimeSpan.FromSeconds(120));
                                // Disposing the stream when the linked token fires breaks off a
                                // read that does not observe the token itself.
                                using (operation.Token.Register(input.Dispose))
                                {
                                    // A failure after the token fired is rethrown as cancellation,
                                    // so Save can retry a stall timeout while still stopping on
                                    // user cancellation.
                                    try { count=await input.ReadAsync(buffer,0,buffer.Length,operation.Token); }
                                    catch (Exception exception) { if (operation.IsCancellationRequested) throw new OperationCanceledException("Download cancelled or timed out.", exception, operation.Token); throw; }
                                }
                            }
                            if (count==0) break;
                            // checked turns an overflowing total into an exception rather than a
                            // wrapped value.
                            total=checked(total+count);
                            if (total>package.Bytes) throw new InvalidDataException("Download exceeds the expected size.");
                            await output.WriteAsync(buffer,0,count,token);
                            if (progress!=null) progress.Report(total);
                        }
                        await output.FlushAsync(token);
                    }
                }
            }
        }
        // A short total means the stream ended early; the partial file is kept so the next attempt
        // resumes from it.
        if (total!=package.Bytes) throw new IOException("Download interrupted. Retry to resume the saved download.");
        // A full-size file with the wrong hash is deleted, so a retry downloads a fresh copy
        // instead of resuming bad bytes.
        if (!Verify(path,package)) { File.Delete(path); throw new InvalidDataException("Download verification failed. Retry to download a fresh copy."); }
    }
    public static async Task Save(HttpClient client,Catalog catalog,Package package,string path,IProgress<long> progress,CancellationToken token) {
        token.ThrowIfCancellationRequested();
        if (Verify(path,package)) { if (progress!=null) progress.Report(package.Bytes); return; }
        // An existing unverified file is never overwritten.
        if (File.Exists(path)) throw new IOException("An unverified file already exists: "+path+". Move it away before retrying.");
        // Putting the hash in the name keeps the partial files of different packages apart, so one
        // never resumes another.
        string partial=path+"."+package.Sha256+".partial";
        // attempt runs from 0 to 2, so Fetch is tried three times, waiting 2 and then 4 seconds
        // between tries; InvalidDataException is not among the retried types.
        for (int attempt=0;;attempt++)
        {
            try { await Fetch(client,catalog.GetUri(package),partial,package,progress,token); break; }
            catch (Exception exception)
            {
                // Corruption and user cancellation are never retried in a loop.
                if (token.IsCancellationRequested || attempt>=2 || !(exception is IOException || exception is HttpRequestException || exception is OperationCanceledException)) throw;
            }
            await Task.Delay(2000*(attempt+1),token);
        }
        token.ThrowIfCancellationRequested();
        // The move happens only after Fetch returned normally, which means the partial file passed
        // Verify.
        File.Move(partial,path);
    }
}
}
