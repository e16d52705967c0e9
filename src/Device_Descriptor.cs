/*
 * Holds the fields parsed from the 18-byte standard USB device descriptor that EvaluationBoard
 * reads; the two versions are stored as decimal-converted BCD values.
 */
using System;

namespace DortaTor.IXNEBEX.EvaluationBoards.Communication.VISA
{
  struct Device_Descriptor
  {
    internal double USB_Version;
    internal byte DeviceClass;
    internal byte DeviceSubClass;
    internal byte DeviceProtocol;
    internal byte MaxPacketSize;
    internal UInt16 VendorID;
    internal UInt16 ProductID;
    internal double Device_Version;
    internal byte iManufacturer;
    internal byte iProduct;
    internal byte iSerialNumber;
  }
}
