/*
 * Represents one USB evaluation board reached through NI-VISA raw USB sessions. The constructor
 * turns a backslash-separated device path into a VISA resource search pattern, picks one match by
 * index, reads the device and string descriptors, and derives part number, revision and serial
 * number from them. Every hardware operation then opens its own UsbRaw session on the stored
 * resource name with the same open arguments and issues vendor control requests. SPI takes one of
 * two routes chosen by Device_Version: 2.0 and above sends one setup request followed by a bulk
 * write or read, while older devices exchange one byte per control request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NationalInstruments.VisaNS;

namespace DortaTor.IXNEBEX.EvaluationBoards.Communication.VISA
{
  public class EvaluationBoard : EvalBoardReference
  {
    private string resourceName;
    /// <summary>
    /// Filled from the device descriptor in the constructor; Device_Version selects the SPI
    /// protocol in SPI_Write, SPI_Read and SPI_Transfer.
    /// </summary>
    private Device_Descriptor device_descriptor;
    private string iManufacturer = ""; /// <summary> A mnemonic, Unicode-encoded string that refers to the evaluation board manufacturer </summary>
    private string iProduct      = ""; /// <summary> A mnemonic, Unicode-encoded string that refers to the evaluation board </summary>
    private string iSerialNumber = ""; /// <summary> A mnemonic, Unicode-encoded string that refers to the evaluation board serial number or assembly number</summary>
    /// <summary>
    /// Set when the object is created and exposed through CreationTime.
    /// </summary>
    private DateTime ObjectCreationTime = DateTime.Now;

    private string mutex_name = "";

    /// <summary>
    /// index picks one of the VISA resources matching this path and count returns how many matched,
    /// so a caller constructs index 0 first to learn how many boards exist.
    /// </summary>
    public EvaluationBoard(string DevicePath, int index, out int count)
    {
      this.DevicePath = DevicePath;

      // The third backslash-separated term is used as the serial number; a path with fewer than
      // three terms makes terms[2] throw.
      string[] terms = DevicePath.Split(new char[] {'\\'}, StringSplitOptions.RemoveEmptyEntries);

      // Underscores become the VISA single-character wildcard '?'.
      string wildcarded_serial_number = terms[2].Replace('_', '?');
      string VISA_searchable_serial_number = "";


      // A term containing '&' is not used as a serial; '?*' then matches any serial number.
      if (wildcarded_serial_number.Contains('&') == true)
        VISA_searchable_serial_number = "?*";
      else
      {
        // Digits, '?' and '-' are copied as they are; every other character becomes a two-case
        // bracket set, so "ab_1" becomes "[aA][bB]?1".
        for (int i = 0; i < wildcarded_serial_number.Length; i++)
        {
          string character = wildcarded_serial_number.Substring(i, 1);
          if (character == "?" || character == "0" || character == "1" || 
                                  character == "2" || character == "3" || 
                                  character == "4" || character == "5" || 
                                  character == "6" || character == "7" || 
                                  character == "8" || character == "9" ||
                                  character == "-")
          {
            VISA_searchable_serial_number += character;
            continue;
          }

          VISA_searchable_serial_number += "[" + character.ToLower() + character.ToUpper() + "]";  // Search for both cases
        }
      }


      // List all attached USB devices with:
      // Vendor ID = 0456 and 
      // Product ID = 7024 or 7029
      string[] list = NationalInstruments.VisaNS.ResourceManager.GetLocalManager().FindResources("USB?*::0x0456::0x702[49]::" + VISA_searchable_serial_number + "::RAW");
      count = list.Length;
      // index must be less than count or list[index] throws.
      resourceName = list[index];
      mutex_name = @"DortaTor.IXNEBEX.EvaluationBoard.Communication.VISA-" + resourceName;

      try
      {
        // Open a link to the device
        using (UsbRaw usb = new UsbRaw(resourceName, AccessModes.NoLock, 2500, true))
        {
          // Standard GET_DESCRIPTOR request (device-to-host type 0x80, request 0x06, wValue
          // 0x0100) for the 18-byte device descriptor, whose fields sit at the fixed offsets read
          // below.
          byte[] info = usb.ControlIn((short)0x80,
                                      (short)0x06,
                                      (short)0x0100,
                                      0, 18);

          // Versions are BCD: the high byte is the major version and the low byte's nibbles are
          // the tenths and hundredths. For example, bytes 0x10,0x01 give 1.1.
          device_descriptor.USB_Version = info[3] + ((info[2] >> 4) / 10.0) + ((info[2] & 0x0F) / 100.0);
          device_descriptor.DeviceClass = info[4];
          device_descriptor.DeviceSubClass = info[5];
          device_descriptor.DeviceProtocol = info[6];
          device_descriptor.MaxPacketSize = info[7];
          // Multi-byte fields are little-endian, low byte first, so bytes 0x34,0x12 give 0x1234.
          device_descriptor.VendorID = (UInt16)(info[8] + (info[9] * 256));
          device_descriptor.ProductID = (UInt16)(info[10] + (info[11] * 256));
          // The device version sits at offsets 12 and 13 and is decoded like USB_Version; every
          // 2.0 threshold in this class compares against this value.
          device_descriptor.Device_Version = info[13] + ((info[12] >> 4) / 10.0) + ((info[12] & 0x0F) / 100.0);
          device_descriptor.iManufacturer = info[14];
          device_descriptor.iProduct = info[15];
          device_descriptor.iSerialNumber = info[16];

          // String descriptors are requested with wValue 0x0300 plus the index; decoding as UTF-16
          // turns the two header bytes (length and type) into one character, which Substring(1)
          // drops.
          info = usb.ControlIn((short)0x80,
                               (short)0x06,
                               (short)(0x0300 + device_descriptor.iManufacturer),
                               0, 255);
          iManufacturer = System.Text.Encoding.Unicode.GetString(info).Substring(1);

          info = usb.ControlIn((short)0x80,
                               (short)0x06,
                               (short)(0x0300 + device_descriptor.iProduct),
                               0, 255);
          iProduct = System.Text.Encoding.Unicode.GetString(info).Substring(1);

          // An index of 0 means the device provides no serial string, so iSerialNumber stays
          // empty.
          if (device_descriptor.iSerialNumber > 0)
          {
            info = usb.ControlIn((short)0x80, 
                                 (short)0x06,
                                 (short)(0x0300 + device_descriptor.iSerialNumber),
                                 0, 255);
            iSerialNumber = System.Text.Encoding.Unicode.GetString(info).Substring(1);
          }
        }

        // Part number is the trimmed text before the first "Rev" and revision the trimmed text
        // after it; if "Rev" is absent, IndexOf returns -1 and Substring throws.
        if (device_descriptor.Device_Version >= 2.0)
        { // Devices version 2.00 and above report it within the Product attribute
          // ex.  AD5679 - Rev. 1.0
          string part_number = iProduct.Substring(0, iProduct.IndexOf("Rev")).Trim();
          string revision = iProduct.Substring(iProduct.IndexOf("Rev")+3).Trim();

          evalboard_part_number = part_number;
          evalboard_revision = revision;

        }
        else if (iSerialNumber.Contains("Rev"))
        { // Earlier devices report it within the Serial Number attribute
          // ex. AD57335 - Rev. 1.0

          string part_number = iSerialNumber.Substring(0, iSerialNumber.IndexOf("Rev")).Trim();
          string revision = iSerialNumber.Substring(iSerialNumber.IndexOf("Rev") + 3).Trim();

          evalboard_part_number = part_number;
          evalboard_revision = revision;

        }
        else
          evalboard_part_number = iSerialNumber;

        // The serial string is stored as reported in every branch, even when it also carries the
        // part number and revision.
        evalboard_serial_number = iSerialNumber;
      }
      catch (Exception ex)
      {
        throw;
      }
    }

    ~EvaluationBoard()
    {
    }

    /// <summary>
    /// Boards are equal when they refer to the same VISA resource name, consistent with GetHashCode
    /// below; DevicePath is not compared.
    /// </summary>
    public override bool Equals(object obj)
    {
      if (obj is EvaluationBoard && ((EvaluationBoard)obj).resourceName == this.resourceName)
        return true;
      else
        return false;
    }

    public override int GetHashCode()
    {
      return resourceName.GetHashCode();
    }

    public override void Open()
    {
      // Opening only blinks the LED; no session is held, since each operation opens its own.
      this.BlinkLED();
    }

    public override void Close()
    {
    }


    public string ResourceName
    {
      get
      {
        return resourceName;
      }
    }


    /// <summary>
    /// Write to the referenced board via SPDT
    /// </summary>
    /// <param name="settings">SPI settings</param>
    /// <param name="data">Data to be sent (size of this array is used)</param>
    public override void SPI_Write(int ClientPID, ISPI_Settings settings, byte[] data)
    {
      // Version 2.0 and above: vendor OUT request 0x50 carries the one-hot chip select in wValue
      // (ChipSelect 3 gives 2^2 = 4) and the SPI options in wIndex, then the data goes out as one
      // bulk write. Older devices fall back to byte-by-byte SPI_Transfer.
      if (device_descriptor.Device_Version >= 2.0)
      {
        using (UsbRaw usb = new UsbRaw(resourceName, AccessModes.NoLock, 2500, true))
        {
          usb.ControlOut((short)0x40, 0x50, (short)Math.Pow(2, settings.ChipSelect-1), CalculateRev2wIndex(settings) );
          usb.Write(data);
        }
      }
      else
      {
        this.SPI_Transfer(ClientPID, settings, data, false);
      }
    }

    /// <summary>
    /// Read from the referenced board via SPDT
    /// </summary>
    /// <param name="settings">SPI settings</param>
    /// <param name="Length">Number of bytes to read</param>
    /// <returns>Data returned</returns>
    public override byte[] SPI_Read(ISPI_Settings settings, int Length)
    {
      if (device_descriptor.Device_Version >= 2.0)
      {
        // Length is cast to byte and shifted into bit 10 and up of wIndex by CalculateRev2wIndex,
        // telling the device how many bytes to return.
        using (UsbRaw usb = new UsbRaw(resourceName, AccessModes.NoLock, 2500, true))
        {
          // Setup the SPI
          usb.ControlOut((short)0x40, 0x50, (short)Math.Pow(2, (settings.ChipSelect-1)), CalculateRev2wIndex(settings, (byte)Length));
          return usb.ReadByteArray(Length);
        }
      }
      else
      {
        // Older devices read by clocking out Length zero bytes with MOSI high-impedance and
        // returning what comes back.
        return this.SPI_Transfer(-1, settings, new byte[Length], true);
      }
    }

    /// <summary>
    /// Full-duplex transfer for devices below version 2.0: each byte goes out as the wValue of its
    /// own vendor IN request 0x10, and the single byte returned is stored at the same position.
    /// Empty data returns an empty array without any USB traffic.
    /// </summary>
    private byte[] SPI_Transfer(int ClientPID, ISPI_Settings settings, byte[] data, bool MOSI_HiZ)
    {
      if (device_descriptor.Device_Version >= 2.0)
        throw new NotImplementedException("This device has reported a Device Version of " + device_descriptor.Device_Version.ToString("0.0") + ". Version 2.0 and above are not yet supported.");

      byte[] returnData = null;

      try
      {
        // 0x0020 is set in every request; the other bits are ORed in from the arguments and
        // settings. Example: MOSI_HiZ, 1 MHz, CPOL0 and chip select 2 give
        // 0x0020|0x0040|0x0001|0x0010|0x1000 = 0x1071.
        short wIndex = 0x0020;

        if (MOSI_HiZ)
          wIndex |= 0x0040;

        // Clock is coded as a range: up to 750 kHz sets 0x0002, up to 3 MHz sets 0x0001, anything
        // faster sets neither.
        if (settings.ClockFrequency <= 750000)
          wIndex |= 0x0002;
        else if (settings.ClockFrequency <= 3000000)
          wIndex |= 0x0001;


        if (settings.ClockPolarity == SPI_Settings.IdleStates.CPOL0)
          wIndex |= 0x0010;

        if (settings.TransmitClock == SPI_Settings.TransmitClocks.RisingEdge)
          wIndex |= 0x0100;

        if (settings.InputSamplingTime == SPI_Settings.InputSamplingTimes.CenterOfTCLK)
          wIndex |= 0x0200;

        // Chip selects 1 to 5 map to one bit each, from 0x0800 up to 0x8000; any other value sets
        // no chip-select bit.
        switch (settings.ChipSelect)
        {
          case 1:
            wIndex |= 0x0800;
            break;
          case 2:
            wIndex |= 0x1000;
            break;
          case 3:
            wIndex |= 0x2000;
            break;
          case 4:
            wIndex |= 0x4000;
            break;
          case 5:
            // 0x8000 exceeds the range of short, so unchecked keeps the bit pattern as a negative
            // value.
            wIndex |= unchecked((short)0x8000);
            break;
          default:
            break;
        }

        returnData = new byte[data.Count()];

        for (int i = 0; i < data.Count(); i++)
        {
          // The CS-high flag is added only for the last byte, so chip select stays asserted
          // between the bytes of one transfer.
          if ((i == data.Count() - 1) && (settings.CSHighAtCompletion))
            wIndex |= 0x0400;

          // A new session is opened for every byte.
          using (UsbRaw usb = new UsbRaw(resourceName, AccessModes.NoLock, 2500, true))
          {
            returnData[i] = usb.ControlIn((short)0xC0, 0x10, data[i], wIndex, 1)[0];
          }
        }
      }
      catch (Exception ex)
      {
        throw;
      }

      return returnData;
    }

    /// <summary>
    /// Setup index for writes: identical to the read form with length 0.
    /// </summary>
    private Int16 CalculateRev2wIndex(ISPI_Settings settings)
    {
      return this.CalculateRev2wIndex(settings, 0);
    }

    /// <summary>
    /// Bit layout for version 2.0 and above, different from SPI_Transfer's. Example: CS high at
    /// completion, CPOL0, 500 kHz and length 2 give 0x0020|0x0004|0x0002|(2&lt;&lt;10 = 0x0800) =
    /// 0x0826.
    /// </summary>
    private Int16 CalculateRev2wIndex(ISPI_Settings settings, byte length)
    {
      UInt16 wIndex = 0;

      if (settings.WireCount == SPI_Settings.WireCounts.TwoWire)
        wIndex |= 0x0040;

      if (settings.CSHighAtCompletion)
        wIndex |= 0x0020;

      if (settings.InputSamplingTime == SPI_Settings.InputSamplingTimes.CenterOfTCLK)
        wIndex |= 0x0010;
      
      if (settings.TransmitClock == SPI_Settings.TransmitClocks.RisingEdge)
        wIndex |= 0x0008;

      if (settings.ClockPolarity == SPI_Settings.IdleStates.CPOL0)
        wIndex |= 0x0004;

      if (settings.ClockFrequency <= 750000)
        wIndex |= 0x0002;
      else if (settings.ClockFrequency <= 3000000)
        wIndex |= 0x0001;


      // The length occupies bits 10 to 15; the final cast to Int16 keeps the 16-bit pattern even
      // when bit 15 is set.
      wIndex |= (ushort)(length << 10);

      return (Int16)wIndex;
    }

    /// <summary>
    /// Set the data state for all four available GPIO bits on headers J4 and J5
    /// </summary>
    /// <param name="bit_states">Bits 3:0 correspond to bits 15:12 on J4, Bits 7:4 correspond to bits 15:12 on J5</param>
    public override void GPIO_Set(int bit_states)
    {
      // Vendor OUT request 0x20 with the bit states in wValue; the int is cast to short, so only
      // its low 16 bits are sent.
      using (UsbRaw usb = new UsbRaw(resourceName, AccessModes.NoLock, 2500, true))
      {
        usb.ControlOut((short)0x40,
                                  (short)0x20,
                                  (short)bit_states, 0);
      }
    }

    /// <summary>
    /// Set the direction for all four available GPIO bits on headers J4 and J5
    /// </summary>
    /// <param name="bit_states">Bits 3:0 correspond to bits 15:12 on J4, Bits 7:4 correspond to bits 15:12 on J5, 0=INPUT, 1=OUTPUT</param>
    public override void GPIO_SetDirection(int bit_states)
    {
      // Same form as GPIO_Set, but with request 0x21.
      using (UsbRaw usb = new UsbRaw(resourceName, AccessModes.NoLock, 2500, true))
      {
        usb.ControlOut((short)0x40,
                                  (short)0x21,
                                  (short)bit_states, 0);
      }
    }


    public override void EEProm_Write(byte address, byte data)
    {
      // Vendor OUT request 0x61 carries the data byte in wValue and the address in wIndex.
      using (UsbRaw usb = new UsbRaw(resourceName, AccessModes.NoLock, 2500, true))
      {
        usb.ControlOut((short)0x40,
                        (short)0x61, data, address);
      }
    }

    public override short EEProm_Read(byte address)
    {
      // Vendor IN request 0x60 with the address in wIndex returns one byte, widened to short.
      using (UsbRaw usb = new UsbRaw(resourceName, AccessModes.NoLock, 2500, true))
      {
        return usb.ControlIn((short)0xC0,
                             (short)0x60, 0, address, 1)[0];
      }
    }


    /// <summary>
    /// Perform a diagnostic blink of the LED signalling a valid connection
    /// </summary>
    public override void BlinkLED()
    {
      // Vendor OUT request 0x01 with no data and zero parameters; Open calls this to show the link
      // works.
      using (UsbRaw usb = new UsbRaw(resourceName, AccessModes.NoLock, 2500, true))
      {
        usb.ControlOut((short)0x40,  
                                (short)0x01,
                                0, 0);
      }
    }

    public override string ConnectionDescription
    {
      get {
        return "USB";
      }
    }

    public DateTime CreationTime
    {
      get
      {
        return ObjectCreationTime;
      }
    }
  }
}
