// Stand-in for the device: `dotnet run --project stubs/Phone -- [deep link]` starts the app and prints
// its screen until Enter is pressed, or until an exception ends the app.
using System;
using System.Threading.Tasks;

namespace Phone
{
    static class Program
    {
        static int Main(string[] args)
        {
            using (Handset handset = Handset.Start(args.Length > 0 ? args[0] : null, Console.Out))
            {
                Task.WaitAny(Task.Run(() => Console.ReadLine()), handset.Loop.Ended);
                if (handset.Loop.Error == null)
                    return 0;
                Console.WriteLine("The app ended: " + handset.Loop.Error.Message);
                return 1;
            }
        }
    }
}
