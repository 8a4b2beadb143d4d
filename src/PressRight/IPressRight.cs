/*
 * Contract for read-only device parameters (protocol, extension, phase count, memory sizes and
 * NVRAM format), plus reading four touch calibration bounds and encoding a string to bytes.
 */
using System;

namespace PressRight
{
  public interface IPressRight
  {
    bool PressaElettrica      { get; }
    int  Protocol             { get; }
    int  Extension            { get; }
    int  MaxNumPhases         { get; }
    int  DimNomeStrumento     { get; }
    byte FormatoNVRAM         { get; }
    uint NVRamSize            { get; }
    int  FieldBusMemorySize   { get; }
    int  MyBufferSize         { get; }

    bool ReadTouchCalibrationValue(out UInt16 xmin, out UInt16 xmax, out UInt16 ymin, out UInt16 ymax);
    byte[] EncodeString(String text);
  }
}
