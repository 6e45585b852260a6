/*
 * Appends each error message, preceded by the local time, to error.txt in the entry assembly's
 * folder. Callers use the one instance held in Current, and a lock keeps concurrent entries from
 * interleaving.
 */
using System;
using System.IO;
using System.Reflection;

namespace ZenleRa.Windows.Service.Controllers
{
public class ErrorController
{
    private static ErrorController current;

    private ErrorController()
    {
    }

    public static ErrorController Current
    {
        get
        {
            return current;
        }
    }

    static ErrorController()
    {
        current = new ErrorController();
    }


    private object errorFileLock = new object();

    public void WriteError(string message)
    {
        lock (errorFileLock)
        {
            // The true argument opens the file in append mode, so earlier entries are kept; the
            // file is created if it does not exist.
            using (TextWriter writer = new StreamWriter(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "error.txt"), true))
            {
                writer.WriteLine(DateTime.Now.ToString());
                writer.WriteLine(message);
                writer.Close();
            }
        }
    }
}
}
