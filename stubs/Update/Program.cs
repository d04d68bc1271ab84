// Stand-in for Update.exe, the updater program that starts SelfUpdate and that SelfUpdate
// downloads and starts again with -ASU. It only appends the arguments it was started with,
// as one line, to Update.started in its working folder, and exits.
using System;
using System.IO;

namespace Update
{
    static class Program
    {
        static void Main(string[] args)
        {
            File.AppendAllText("Update.started", string.Join(" ", args) + Environment.NewLine);
        }
    }
}
