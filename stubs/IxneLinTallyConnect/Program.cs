// Stand-in for the IxneLin program (IxneLinTallyConnect.exe), which BrasaLor updates and restarts.
// It only records that it was started, and where.
namespace IxneLinTallyConnect
{
    using System;
    using System.IO;

    public static class Program
    {
        public static void Main(string[] args)
        {
            File.AppendAllText(
                Path.Combine(Environment.CurrentDirectory, "IxneLinTallyConnect.log"),
                "IxneLinTallyConnect started in " + Environment.CurrentDirectory + "\r\n");
        }
    }
}
