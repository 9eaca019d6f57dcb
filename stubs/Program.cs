// Stand-in for the Sentry server, which can't be had here: it listens on the URL prefix given as its
// argument, takes the envelopes the SDK posts to /api/<project>/envelope/ and writes each event as one line.
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace SentryStub
{
    public class Program
    {
        public static async Task Main(string[] args)
        {
            using var listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            await Serve(listener, Console.Out);
        }

        public static async Task Serve(HttpListener listener, TextWriter output)
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                var path = context.Request.Url.AbsolutePath;
                // Any POST to an envelope path is accepted without checking the Sentry key or the
                // project number, unlike Sentry, which rejects an unknown key.
                if (context.Request.HttpMethod == "POST" && path.StartsWith("/api/") && path.EndsWith("/envelope/"))
                {
                    var body = context.Request.InputStream;
                    if (context.Request.Headers["Content-Encoding"] == "gzip")
                    {
                        body = new GZipStream(body, CompressionMode.Decompress);
                    }

                    using var envelope = new MemoryStream();
                    await body.CopyToAsync(envelope);
                    WriteEvents(envelope.ToArray(), output);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }

                context.Response.Close();
            }
        }

        // An envelope is a header line, then items: a header line and a payload of "length" bytes, else one line.
        private static void WriteEvents(byte[] envelope, TextWriter output)
        {
            var position = 0;
            ReadLine(envelope, ref position);
            while (position < envelope.Length)
            {
                var header = ReadLine(envelope, ref position);
                if (header.Length == 0)
                {
                    continue;
                }

                var item = JsonDocument.Parse(header).RootElement;
                var payload = item.TryGetProperty("length", out var length)
                    ? Read(envelope, ref position, length.GetInt32())
                    : ReadLine(envelope, ref position);
                // Only event items are written. Every other item type, such as attachments,
                // sessions and transactions, is read past and dropped, unlike Sentry, which keeps
                // them.
                if (item.GetProperty("type").GetString() == "event")
                {
                    output.WriteLine(Encoding.UTF8.GetString(payload.Span));
                    output.Flush();
                }
            }
        }

        private static ReadOnlyMemory<byte> ReadLine(byte[] envelope, ref int position)
        {
            var end = Array.IndexOf(envelope, (byte)'\n', position);
            var line = Read(envelope, ref position, (end < 0 ? envelope.Length : end) - position);
            position++;
            return line;
        }

        private static ReadOnlyMemory<byte> Read(byte[] envelope, ref int position, int length)
        {
            var bytes = envelope.AsMemory(position, length);
            position += length;
            return bytes;
        }
    }
}
