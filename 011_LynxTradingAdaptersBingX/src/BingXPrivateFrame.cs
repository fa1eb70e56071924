/*
 * Decodes one private stream frame. BingX sends its JSON either as plain UTF-8 or as a complete
 * gzip member (first bytes 1f 8b); either way the text may hold at most maxChars characters. The
 * keepalive is the bare text "Ping", which the session answers with "Pong".
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Lynx.TradingAdapters.BingX
{
    public static class BingXPrivateFrame
    {
        public static string Decode(byte[] frame, int maxChars)
        {
            if (frame == null) throw new ArgumentNullException(nameof(frame));
            if (frame.Length <= 2 || frame[0] != 0x1f || frame[1] != 0x8b)
            {
                if (frame.Length > maxChars) throw new IOException("Private frame too large");
                return new UTF8Encoding(false, true).GetString(frame);
            }
            using (var gzip = new GZipStream(new MemoryStream(frame), CompressionMode.Decompress))
            using (var reader = new StreamReader(gzip, new UTF8Encoding(false, true)))
            {
                var chunk = new char[4096]; var text = new StringBuilder(); int read;
                while ((read = reader.Read(chunk, 0, chunk.Length)) > 0)
                {
                    if (text.Length + read > maxChars) throw new IOException("Inflated private frame too large");
                    text.Append(chunk, 0, read);
                }
                return text.ToString();
            }
        }
        public static bool IsPing(string text) { return text == "Ping"; }
    }
}
