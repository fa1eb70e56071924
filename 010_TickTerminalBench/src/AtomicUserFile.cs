/*
 * Writes text as UTF-8 without a byte-order mark to a uniquely named temporary file beside the
 * target, flushes it to disk, then swaps it in with File.Replace (keeping the old content as .bak)
 * or File.Move.
 */
namespace TickTerminalBench;
using System;
using System.IO;
using System.Text;
public static class AtomicUserFile
{
    public static void Write(string path, string text)
    {
        path = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            var bytes = new UTF8Encoding(false).GetBytes(text);
            using(var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)){stream.Write(bytes,0,bytes.Length);stream.Flush(true);}
            if(File.Exists(path)) File.Replace(temp, path, path + ".bak");
            else File.Move(temp, path);
        }
        finally{if(File.Exists(temp)) File.Delete(temp);}
    }
}
