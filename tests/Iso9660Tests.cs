/*
 * Tests Iso9660.MakeIsoFromCD against a disc image file whose path goes into CDROM_IMAGE. Each
 * test writes or sizes that file, starts a copy to a temporary output, and checks the returned
 * code, the raised events and the output file. Dispose deletes both temporary files.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace Iso9660.Tests
{
  // Runs on the stand-in drive of stubs/cdrom: CDROM_IMAGE is the disc in the drive CDROM_DRIVE.
  public class Iso9660Tests : IDisposable
  {
    private readonly string _drive = Environment.GetEnvironmentVariable("CDROM_DRIVE");
    private readonly string _image = Path.GetTempFileName();
    private readonly string _output = Path.GetTempFileName();

    public Iso9660Tests()
    {
      Environment.SetEnvironmentVariable("CDROM_IMAGE", _image);
    }

    public void Dispose()
    {
      File.Delete(_image);
      File.Delete(_output);
    }

    private void SetDiscSize(long size)
    {
      using (var fs = new FileStream(_image, FileMode.Create))
        fs.SetLength(size);
    }

    [Fact]
    public void CopiesTheDiscIntoTheImage()
    {
      // 300 sectors of 2048 bytes gives 614400 random bytes, so the final byte-for-byte comparison
      // catches any skipped or misplaced block.
      var disc = new byte[300 * 2048];
      new Random().NextBytes(disc);
      File.WriteAllBytes(_image, disc);
      var iso = new Iso9660();
      long written = 0;
      var finished = new ManualResetEvent(false);
      iso.OnProgress += e => written = e.WrittenSize;
      iso.OnFinish += e => finished.Set();

      // A return of 1 only means the copy started, and completion arrives through OnFinish, so the
      // test waits up to 30 seconds before checking the size and contents.
      Assert.Equal(1, iso.MakeIsoFromCD(_drive, _output));
      Assert.True(finished.WaitOne(30000));
      Assert.Equal(disc.Length, iso.SizeOfCD);
      Assert.Equal(disc.Length, written);
      Assert.Equal(disc, File.ReadAllBytes(_output));
    }

    [Fact]
    public void RefusesWhatItCannotCopy()
    {
      var iso = new Iso9660();
      Assert.Equal(-2, iso.MakeIsoFromCD(Path.GetTempPath(), _output));
      // A 4 TiB image must give -3 and a 5 GiB image -4, while a temp directory as drive gives -2
      // and a deleted image gives -1.
      SetDiscSize(4L << 40);
      Assert.Equal(-3, iso.MakeIsoFromCD(_drive, _output));
      SetDiscSize(5L << 30);
      Assert.Equal(-4, iso.MakeIsoFromCD(_drive, _output));
      File.Delete(_image);
      Assert.Equal(-1, iso.MakeIsoFromCD(_drive, _output));
    }

    [Fact]
    public void StopDeletesThePartialImage()
    {
      SetDiscSize(1L << 30);
      for (int i = 0; i < 3; i++) // Stop may come before the copy has opened its streams
      {
        var iso = new Iso9660();
        string message = null;
        iso.OnMessage += e => message = e.ErrorMessage;
        Assert.Equal(1, iso.MakeIsoFromCD(_drive, _output));
        iso.Stop();
        Assert.False(File.Exists(_output));
        Assert.Equal("Création de l'image annulée", message);
      }
    }

    [Fact]
    public void AFailedCopyTellsAndFinishes()
    {
      SetDiscSize(2048);
      var iso = new Iso9660();
      string message = null;
      var finished = new ManualResetEvent(false);
      iso.OnMessage += e => message = e.ErrorMessage;
      iso.OnFinish += e => finished.Set();

      // The output sits inside a directory the test never creates, so the copy is accepted but
      // fails while writing, and it must still raise OnMessage and OnFinish.
      Assert.Equal(1, iso.MakeIsoFromCD(_drive, Path.Combine(_output + ".missing", "disc.iso")));
      Assert.True(finished.WaitOne(30000));
      Assert.StartsWith("Erreur pendant la création de l'image", message);
    }
  }
}
