/*
 * Runs one CD-to-image copy from the command line. MakeIsoFromCD starts the copy and returns a
 * code, and the Iso9660 events print progress, messages and elapsed time. The main thread then
 * waits for either OnFinish or a line of console input.
 */
using System;
using System.IO;
using System.Threading;

namespace MakeIso
{
  // MakeIso <cd drive> <output.iso>: copies the CD into an ISO image; Enter stops the copy.
  class Program
  {
    static int Main(string[] args)
    {
      var iso = new Iso9660.Iso9660();
      var finished = new ManualResetEvent(false);
      var enter = new ManualResetEvent(false);
      iso.OnProgress += e => Console.WriteLine(e.WrittenSize + " / " + iso.SizeOfCD);
      iso.OnMessage += e => Console.WriteLine(e.ErrorMessage);
      iso.OnFinish += e =>
      {
        Console.WriteLine(e.TotalElapsedTime);
        finished.Set();
      };

      int code = iso.MakeIsoFromCD(args[0], Path.GetFullPath(args[1]));
      if (code != 1)
      {
        Console.WriteLine(code);
        return 1;
      }

      new Thread(() =>
      {
        if (Console.ReadLine() != null)
          enter.Set();
      }) { IsBackground = true }.Start();
      // WaitAny returns 1 only when the Enter handle is set first, so Stop is called only when the
      // user interrupts.
      if (WaitHandle.WaitAny(new WaitHandle[] { finished, enter }) == 1)
        iso.Stop();
      return 0;
    }
  }
}
