/*
 * Holds one four-byte program step and converts it to and from its slot in a parameter byte array.
 * A private explicit-layout struct stores the bytes. The public properties read and write its
 * fields and raise change notifications. The visibility properties tell the UI which editors apply
 * to the current function code by comparing it against named device codes. GetUniProgStep and
 * SetUniProgStep marshal the struct through a temporary unmanaged buffer at offset index × 4.
 */
using System;
using System.Windows;
using System.Runtime.InteropServices;
using Landezo.Configuration;
using Landezo.Models;
using Landezo.ViewModel;

namespace Landezo.Controls
{
  public class ProgStep : ViewModelBase
  {
    /// <summary>
    /// Achtung! In der Panel-Lib LibCmd muss für den Typ "UNIPROGSTEP" die Accessor-Function auch auf Pack 1 gesetzt werden!
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Pack = 1)]
    private struct pstep
    {
      [FieldOffset(0)]
      public byte u8Function; /* Function-Codes */
      [FieldOffset(1)]
      public ushort u16Time; /* Time : 0..65535 s	  / GL_MW_TYPE_HHMMSS  */
      [FieldOffset(1)]
      public byte u8Line; /* Area : 0..9			  / GL_MW_TYPE_DIGITS_2 */
      [FieldOffset(2)]
      public byte u8Repeat; /* Repeat : 0..5		  / GL_MW_TYPE_DIGITS_2 */
      [FieldOffset(3)]
      public byte u8Mon; /* Monitoring : OFF/ON */
    }

    /// <summary>
    /// Vorgabe das prgramm
    /// </summary>
    public uint Function
    {  
      get
      {
        return _step.u8Function;
      }
      set
      {
        // Convert.ToByte throws OverflowException above 255; the visibility properties depend on
        // the function, so they are raised here as well.
        _step.u8Function = System.Convert.ToByte(value);
        OnPropertyChanged("Function");
        OnPropertyChanged("TimeVisibility");
        OnPropertyChanged("LineRepeatVisibility");
        OnPropertyChanged("MonVisibility");
      }
    }
    public ushort Time
    {
      get
      {
        return _step.u16Time;
      }
      set
      {
        // Writing Time also rewrites Line and Repeat through the shared bytes.
        _step.u16Time = value;
        OnPropertyChanged("Time");
      }
    }
    public byte Line
    {
      get
      {
        return _step.u8Line;
      }
      set
      {
        _step.u8Line = value;
        OnPropertyChanged("Line");
      }
    }
    public byte Repeat
    {
      get
      {
        return _step.u8Repeat;
      }
      set
      {
        _step.u8Repeat = value;
        OnPropertyChanged("Repeat");
      }
    }
    public uint Mon
    {
      get
      {
        return _step.u8Mon;
      }
      set
      {
        // Convert.ToByte throws OverflowException for values above 255.
        _step.u8Mon = System.Convert.ToByte(value);
        OnPropertyChanged("Mon");
      }
    }

    public static void GetUniProgStep(byte[] paramValue, int index, ref ProgStep progStep)
    {
      // Marshal an der gewünschten Stelle
      int size = Marshal.SizeOf(progStep._step);
      // Step index 2 reads bytes 8 to 11; the array must hold at least offset + 4 bytes or
      // Marshal.Copy throws.
      int offset = index * size;
      IntPtr pnt = Marshal.AllocHGlobal(size);
      Marshal.Copy(paramValue, offset, pnt, size); // Byte-Array am Offset als Struktur auswerten
      pstep step = (pstep)Marshal.PtrToStructure(pnt, typeof(pstep));
      Marshal.FreeHGlobal(pnt); // Speicher freigeben

      // Strukturelemente dem ProgStep zuordnen
      progStep.Function = step.u8Function;
      progStep.Time = step.u16Time;
      progStep.Line = step.u8Line;
      progStep.Repeat = step.u8Repeat;
      progStep.Mon = step.u8Mon;
    }

    public static byte[] SetUniProgStep(byte[] paramValue, int index, ProgStep progStep)
    {
      // Struktur in Array schreiben
      int size = Marshal.SizeOf(progStep._step);
      byte[] array = new byte[size];
      int offset = index * size;
      IntPtr pnt = Marshal.AllocHGlobal(size);

      // The struct's four bytes go to the unmanaged buffer and then into a temporary array.
      Marshal.StructureToPtr(progStep._step, pnt, true); // Struktur auswerten
      Marshal.Copy(pnt, array, 0, size); // an der übergebenen Stelle in das Array schreiben

      Marshal.FreeHGlobal(pnt); // Speicher freigeben

      // Copies into paramValue in place, so the returned array is the same instance that was
      // passed in; index 29 writes bytes 116 to 119.
      System.Array.Copy(array, 0, paramValue, offset, size);

      return paramValue;
    }

    /// <summary>
    /// default makes all four bytes zero.
    /// </summary>
    private pstep _step = default(pstep);

    /// <summary>
    /// Depends only on the function byte, which is why the Function setter raises it.
    /// </summary>
    public Visibility TimeVisibility
    {
      get
      {
        if (TimeValid(_step.u8Function))
        {
          return Visibility.Visible;
        }
        else
        {
          return Visibility.Collapsed;
        }
      }
    }

    public static bool TimeValid(uint u8Function)
    {
      // Codes are looked up by name in the device configuration on each call.
      DeviceCodes codes = DeviceModel.Instance.DeviceParameters.DeviceCodes;

      // Time is shown for any function except these nine; GOTO is one of them and LineRepeatValid
      // accepts only GOTO, so the time and line/repeat editors are never visible together,
      // matching their shared bytes.
      if (u8Function != codes["UNI_STEP_END"] &&
          u8Function != codes["UNI_STEP_GOSERVICE"] &&
          u8Function != codes["UNI_STEP_WAITPOS1"] &&
          u8Function != codes["UNI_STEP_GOTO"] &&
          u8Function != codes["UNI_STEP_WAITPOS2"] &&
          u8Function != codes["UNI_STEP_EMPTY"] &&
          u8Function != codes["UNI_STEP_CALSTEP_1"] &&
          u8Function != codes["UNI_STEP_CALSTEP_2"] &&
          u8Function != codes["UNI_STEP_CALORP"])
      {
        return true;
      }
      else
      {
        return false;
      }
    }

    public Visibility LineRepeatVisibility
    {
      get
      {
        if (LineRepeatValid(_step.u8Function))
        {
          return Visibility.Visible;
        }
        else
        {
          return Visibility.Collapsed;
        }
      }      
    }

    public static bool LineRepeatValid(uint u8Function)
    {
      DeviceCodes m_codes = DeviceModel.Instance.DeviceParameters.DeviceCodes;

      if (u8Function == m_codes["UNI_STEP_GOTO"])
      {
        return true;
      }
      else
      {
        return false;
      }
    }

    public Visibility MonVisibility
    {
      get
      {
        if (MonValid(_step.u8Function))
        {
          return Visibility.Visible;
        }
        else
        {
          return Visibility.Collapsed;
        }
      }
    }

    public static bool MonValid(uint u8Function)
    {
      DeviceCodes codes = DeviceModel.Instance.DeviceParameters.DeviceCodes;

      // Monitoring is shown except for these twelve codes, which include all nine that hide the
      // time plus GOMEAS, MEASURE and WAIT.
      if (u8Function != codes["UNI_STEP_END"] &&
          u8Function != codes["UNI_STEP_GOSERVICE"] &&
          u8Function != codes["UNI_STEP_GOMEAS"] &&
          u8Function != codes["UNI_STEP_MEASURE"] &&
          u8Function != codes["UNI_STEP_WAIT"] &&
          u8Function != codes["UNI_STEP_WAITPOS1"] &&
          u8Function != codes["UNI_STEP_GOTO"] &&
          u8Function != codes["UNI_STEP_WAITPOS2"] &&
          u8Function != codes["UNI_STEP_EMPTY"] &&
          u8Function != codes["UNI_STEP_CALSTEP_1"] &&
          u8Function != codes["UNI_STEP_CALSTEP_2"] &&
          u8Function != codes["UNI_STEP_CALORP"])
      {
        return true;
      }
      else
      {
        return false;
      }
    }
  }
}
