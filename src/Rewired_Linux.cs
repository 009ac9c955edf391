/*
 * Supports Linux input-device handling by moving data between managed objects and unmanaged
 * memory. NativeRecordHandle owns a 24-byte unmanaged block; native code fills it through the
 * IntPtr conversion, and Refresh must then be called before the getters show the new values.
 * MessageBuffer and ExtendedMessageBuffer write effect fields at fixed byte offsets into a
 * NativeBuffer. NativeUtf8String turns a null-terminated UTF-8 pointer into a string, using a
 * static buffer shared by all instances under a lock.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using UnityEngine;
using Rewired;
using Rewired.Utils.Classes.Data;
class RangeConfig
{
  public int DefaultValue;
  public float TimeoutSeconds;
  public int Minimum = int.MinValue;
  public int Maximum = int.MinValue;
  public RangeConfig(int minimum, int maximum, int zero, float timeout)
  {
    Minimum = minimum;
    Maximum = maximum;
    DefaultValue = zero;
    TimeoutSeconds = timeout;
  }
}
class NativeRecord
{
  public int Value;
  public int Minimum;
  public int Maximum;
  public int Fuzz;
  public int Flat;
  public int Resolution;
  public NativeRecord()
  {
  }
  public NativeRecord(IntPtr ptr)
  {
    Load(ptr);
  }
  /// <summary>
  /// Reads six consecutive 32-bit integers at offsets 0 through 20, so the pointer must reference
  /// at least 24 readable bytes.
  /// </summary>
  public void Load(IntPtr c)
  {
    Value = Marshal.ReadInt32(c);
    Minimum = Marshal.ReadInt32(c, 4);
    Maximum = Marshal.ReadInt32(c, 8);
    Fuzz = Marshal.ReadInt32(c, 12);
    Flat = Marshal.ReadInt32(c, 16);
    Resolution = Marshal.ReadInt32(c, 20);
    return;
  }
}
class NativeRecordHandle
{
  private NativeRecord record;
  private IntPtr handle;
  public IntPtr Handle
  {
    get
    {
      return handle;
    }
  }
  public int Value
  {
    get
    {
      return record.Value;
    }
  }
  public int Minimum
  {
    get
    {
      return record.Minimum;
    }
  }
  public int Maximum
  {
    get
    {
      return record.Maximum;
    }
  }
  public int Flat
  {
    get
    {
      return record.Flat;
    }
  }
  public NativeRecordHandle()
  {
    // The 24 bytes match the six integers Load reads; until Refresh runs, the getters return the
    // record's default zeros.
    handle = Marshal.AllocHGlobal(24);
    record = new NativeRecord();
  }
  /// <summary>
  /// The block is released only here, when the garbage collector finalizes the object, so native
  /// code must not keep the pointer past the handle's lifetime.
  /// </summary>
  ~NativeRecordHandle()
  {
    if(handle != IntPtr.Zero)
    {
      Marshal.FreeHGlobal(handle);
    }
    return;
  }
  /// <summary>
  /// Copies whatever native code last wrote into the block over the managed fields.
  /// </summary>
  public void Refresh()
  {
    record.Load(handle);
    return;
  }
  public static implicit operator IntPtr(NativeRecordHandle obj)
  {
    if(obj == null)
    {
      return IntPtr.Zero;
    }
    return obj.Handle;
  }
  /// <summary>
  /// Returns the same record object the handle holds, so a later Refresh also changes the fields
  /// seen through this reference.
  /// </summary>
  public static implicit operator NativeRecord(NativeRecordHandle obj)
  {
    if(obj == null)
    {
      return null;
    }
    return obj.record;
  }
}
struct DeviceEndpoint
{
  public string Node;
  public string SubSystem;
  public string DeviceType;
  public string Action;
  public DeviceEndpoint(string node, string subSystem, string devType, string action)
  {
    Node = node;
    SubSystem = subSystem;
    DeviceType = devType;
    Action = action;
    return;
  }
}
class MessageBuffer : NativeBuffer
{
  public ushort EffectType
  {
    set
    {
      base.Write(value, 0);
    }
  }
  public short EffectId
  {
    get
    {
      return base.ReadShort(2);
    }
    set
    {
      base.Write(value, 2);
    }
  }
  public MessageBuffer() : base(LinuxNativeConstants.Sizes.Message)
  {
  }
}
class ExtendedMessageBuffer : MessageBuffer
{
  public ushort WeakMagnitude
  {
    set
    {
      // Offsets 16 and 18 lie beyond the base message's type and id fields at 0 and 2.
      base.Write(value, 18);
    }
  }
  public ushort StrongMagnitude
  {
    set
    {
      base.Write(value, 16);
    }
  }
  public ExtendedMessageBuffer()
  {
    // Each new buffer starts as a rumble effect with id -1, so callers set only the magnitudes.
    EffectType = JoystickDevice.FF_RUMBLE;
    EffectId = -1;
  }
}
class FeatureOptions
{
  public int Mode;
  public bool Flag01;
  public bool Flag02;
  public bool Flag03;
  public bool Flag04;
  public bool Flag05;
  public bool Flag06;
  public bool Flag07;
  public bool Flag08;
  public bool Flag09;
  public bool Flag10;
  public bool Flag11;
  public bool Flag12;
  public bool Flag13;
  public bool Flag14;
  public bool Flag15;
}
struct NativeUtf8String
{
  private static byte[] buffer;
  private static object syncRoot;
  private unsafe void* pointer;
  static NativeUtf8String()
  {
    syncRoot = new object();
    buffer = new byte[255];
  }
  public unsafe NativeUtf8String(void* ptr)
  {
    pointer = ptr;
  }
  public static unsafe implicit operator NativeUtf8String(void* ptr)
  {
    return new NativeUtf8String(ptr);
  }
  public static implicit operator string(NativeUtf8String value)
  {
    return value.ToString();
  }
  public override unsafe string ToString()
  {
    if(pointer == null)
    {
      return string.Empty;
    }
    return ReadString(pointer);
  }
  /// <summary>
  /// Scans forward to the first zero byte, so the pointer must reference null-terminated memory; a
  /// null pointer or a leading zero byte yields an empty string.
  /// </summary>
  private static unsafe string ReadString(void* c)
  {
    if(c == null)
    {
      return string.Empty;
    }
    byte* bytes = (byte*)c;
    int length = 0;
    while(bytes[length] != 0)
    {
      length++;
    }
    if(length == 0)
    {
      return string.Empty;
    }
    string result;
    // The lock is needed because every instance shares the static buffer; without it, concurrent
    // calls could overwrite each other's bytes before decoding.
    lock(syncRoot)
    {
      if(buffer.Length < length)
      {
        EnsureCapacity(length);
      }
      Marshal.Copy((IntPtr)c, buffer, 0, length);
      result = Encoding.UTF8.GetString(buffer, 0, length);
    }
    return result;
  }
  /// <summary>
  /// Grows in steps of 100 from the current size: with 255 bytes and a 300-byte string, the size
  /// becomes 355.
  /// </summary>
  private static void EnsureCapacity(int c)
  {
    int size = buffer.Length;
    while(size < c)
    {
      size += 100;
    }
    buffer = new byte[size];
  }
}
