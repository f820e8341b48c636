/*
 * Copies the raw contents of a CD drive into an image file on a background thread. MakeIsoFromCD
 * checks the drive type, the free space and, for a non-NTFS target, the 4 GiB size cap, then opens
 * the device through CreateFile and starts ThProcIso. The worker reads the device handle in 128
 * KiB blocks, writes each block to the output and raises OnProgress with the bytes written so far.
 * Errors go to OnMessage, and OnFinish reports the elapsed time. Stop aborts the worker, closes
 * the streams and the handle held in shared fields, and deletes the partial file.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Diagnostics;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Iso9660
{
  #region WINNT.H
  /// <summary>
  /// Win32 values passed to CreateFile for read access, shared reading, opening an existing object
  /// and normal attributes.
  /// </summary>
  class WinntConst
  {  //WINNT.H constants
    internal static uint GENERIC_READ = 0x80000000;
    internal static uint FILE_SHARE_READ = 0x00000001;
    internal static uint OPEN_EXISTING = 3;
    internal static uint FILE_ATTRIBUTE_NORMAL = 0x00000080;
  }
  #endregion

  public class Iso9660
  {
    /// <summary>
    /// 128 KiB, used both as the stream buffer size and as the size of each read block.
    /// </summary>
    private const int BUFFER_SIZE = 1024 * 128;
    /// <summary>
    /// 4 GiB; an image at or above this size is refused when the target is not NTFS.
    /// </summary>
    private const long FAT32_LIMIT = 4L * 1024 * 1024 * 1024;

    private Thread _thIso;
    private string _output;
    private long _cdsize;
    private FileStream _fsr;
    private FileStream _fsw;
    private SafeFileHandle _hdev;

    // Events for user
    public event Iso9660EventHandler OnProgress;

    public event Iso9660EventHandler OnMessage;

    public event Iso9660EventHandler OnFinish;

    // Class properties
    public long SizeOfCD { get => _cdsize; }

    // CONSTRUCTOR
    public Iso9660()
    {
      _thIso = null;
      _output = @"C:\MyCd.iso";
    }

    // Methods

    // Examine if it's possible to create an ISO
    public int MakeIsoFromCD(string source, string output)
    {
      // An empty output keeps the previous path, which starts as the default set in the
      // constructor.
      if (output != "")
        _output = output;

      if (new DriveInfo(source).DriveType != DriveType.CDRom)
        return (int)MakeIsoFromCDExceptions.NotACdDrive;

      // The drive's TotalSize is taken as the image size for the space and size-cap checks.
      _cdsize = CDLenght(source);

      long avlsize = new DriveInfo(Path.GetPathRoot(_output)).AvailableFreeSpace;
      // The test uses <=, so free space exactly equal to the disc size is also refused.
      if (avlsize <= _cdsize)
        return (int)MakeIsoFromCDExceptions.FreeSpaceOnDisk;

      // Example: a 5 GiB disc going to a FAT32 drive fails IsNTFS, meets the cap and returns
      // FllAtNTFS.
      if (!IsNTFS(_output))
        if (_cdsize >= FAT32_LIMIT)
          return (int)MakeIsoFromCDExceptions.FllAtNTFS;

      _hdev = NativeMethods.CreateFileR(source);

      // The handle is checked before the thread starts, so the caller gets CannotOpenFile
      // synchronously.
      if (_hdev.IsClosed | _hdev.IsInvalid)
        return (int)MakeIsoFromCDExceptions.CannotOpenFile;

      _thIso = new Thread(ThProcIso);
      _thIso.Start();

      return (int)MakeIsoFromCDExceptions.Success;
    }

    // This method will called to stop the process of the creation
    public void Stop()
    {
      try
      {
        _thIso.Abort(); // http://msdn.microsoft.com/en-us/library/fb4aw7b8(v=vs.85).aspx
        // Join waits for the worker to end before the streams are closed and the partial output is
        // deleted.
        _thIso.Join();
        CloseAll();
        if (File.Exists(_output))
          File.Delete(_output);

        if (OnMessage != null)
        {
          EventIso9660 e = new EventIso9660("Création de l'image annulée");
          OnMessage.Invoke(e);
        }
      }
      catch (Exception)
      {
      }
    }

    // This is the method that starts a Thread.
    private void ThProcIso()
    {
      var sw = new Stopwatch();
      sw.Start();

      try
      {
        // The read stream wraps the raw device handle opened in MakeIsoFromCD, so CloseAll
        // releases both.
        _fsr = new FileStream(_hdev, FileAccess.Read, BUFFER_SIZE);
        _fsw = new FileStream(_output, FileMode.Create, FileAccess.Write, FileShare.None, BUFFER_SIZE);
        byte[] bytBuffer = new byte[BUFFER_SIZE];

        do
        {
          // Example: a 700 MiB disc takes 5,600 reads of 128 KiB before a zero-length read ends
          // the loop.
          int read = _fsr.Read(bytBuffer, 0, BUFFER_SIZE);
          if (read <= 0)
            break;
          // The loop stops at a zero-length read, or when the output position no longer matches
          // the input position.
          _fsw.Write(bytBuffer, 0, read);

          if (OnProgress != null)
          {
            EventIso9660 e = new EventIso9660(_fsw.Position);
            OnProgress.Invoke(e);
          }
        } while (_fsw.Position == _fsr.Position);
      }
      catch (Exception ex)
      {
        if (OnMessage != null)
        {
          EventIso9660 e = new EventIso9660("Erreur pendant la création de l'image: " + ex.Message);
          OnMessage.Invoke(e);
        }
      }
      finally
      {
        // Runs after success or error, so the streams and handle are released and OnFinish is
        // raised in either case.
        CloseAll();
        if (OnFinish != null)
        {
          EventIso9660 e = new EventIso9660(sw.Elapsed);
          OnFinish.Invoke(e);
        }
      }
    }


    private void CloseAll()
    {
      _fsr?.Close();
      _fsw?.Close();
      _hdev.Close();
      _hdev.Dispose();
    }

    private long CDLenght(string drive)
    {
      return new DriveInfo(drive).TotalSize;
    }

    private bool IsNTFS(string destination)
    {
      // The format name must equal "NTFS" exactly, and any other file system counts as not NTFS.
      var DestintationDriveFormat = new DriveInfo(Path.GetPathRoot(destination)).DriveFormat;
      if (DestintationDriveFormat != "NTFS")
        return false;
      return true;
    }

  }



  /*Event que renvoi la size de l'image crée jusqu'a present */
  public class EventIso9660 : EventArgs
  {
    /// <summary>
    /// Each constructor sets only one of these fields, so the other two properties keep their
    /// default values for that event.
    /// </summary>
    private long _writtensize;
    private TimeSpan _CreationTime;
    private string _message;

    public long WrittenSize { get => _writtensize; }
    public TimeSpan TotalElapsedTime { get => _CreationTime; }
    public string ErrorMessage { get => _message; }

    public EventIso9660(TimeSpan value) => _CreationTime = value;

    public EventIso9660(long value) => _writtensize = value; 

    public EventIso9660(string value) => _message = value;
  }

  #region KernelCall
  internal class NativeMethods : WinntConst
  {
    [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "CreateFile")]
    private static extern IntPtr CreateFile(string lpFileName, uint dwDesiredAccess,
                                            uint dwShareMode, IntPtr lpSecurityAttributes,
                                            uint dwCreationDisposition,
                                            uint dwFlagsAndAttributes,
                                            IntPtr hTemplateFile);

    public static SafeFileHandle CreateFileR(string device)
    {
      // Example: "D:\" becomes "D:" and is opened as \\.\D:, the raw volume path.
      string d = device.EndsWith("\\") ? device.Substring(0, device.Length - 1) : device; // Remove final \
      IntPtr handleValue = CreateFile(@"\\.\" + d, GENERIC_READ, FILE_SHARE_READ, IntPtr.Zero, OPEN_EXISTING, FILE_ATTRIBUTE_NORMAL, IntPtr.Zero);
      // Passing true gives the SafeFileHandle ownership, so closing or disposing it closes the
      // native handle.
      return new SafeFileHandle(handleValue, true);
    }
  }

  public delegate void Iso9660EventHandler(EventIso9660 e);

  /// <summary>
  /// Negative values are failures and Success is 1; MakeIsoFromCD returns these as int.
  /// </summary>
  enum MakeIsoFromCDExceptions
  {
    NotACdDrive = -2,
    FreeSpaceOnDisk = -3,
    FllAtNTFS = -4,
    CannotOpenFile = -1,
    Success = 1
  }


  #endregion

}
