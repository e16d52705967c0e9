// Stand-in for NI-VISA's .NET API (NationalInstruments.VisaNS) and for the evaluation boards on its
// USB bus. No driver or board exists here, so this file plays both: tests and the example plug
// simulated boards into ResourceManager.Boards.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace NationalInstruments.VisaNS
{
  public enum AccessModes { NoLock }

  /// <summary> A board of vendor 0x0456 plugged into the simulated USB bus </summary>
  public class SimulatedBoard
  {
    public string ResourceName = "";     // ex. USB0::0x0456::0x7024::ABC123::RAW
    public ushort ProductID;
    public ushort bcdDevice;             // 0x0200 for version 2.0
    public string Manufacturer = "";
    public string Product = "";
    public string Serial = "";           // empty: the board has no serial string
    public byte[] EEProm = new byte[256];
    public short GPIO_Data;
    public short GPIO_Direction;
    public int LED_Blinks;
    public List<byte> MOSI = new List<byte>();
    public Queue<byte> MISO = new Queue<byte>();
    public short SPI_ChipSelect;
    public List<short> SPI_wIndex = new List<short>();  // each SPI setup given, the last one last
  }

  public class ResourceManager
  {
    public static List<SimulatedBoard> Boards = new List<SimulatedBoard>();

    public static ResourceManager GetLocalManager()
    {
      return new ResourceManager();
    }

    /// <summary>
    /// '?' is any one character, '*' repeats the one before it any number of times, '[...]' is any
    /// one character of the set, and every other character matches itself.
    /// </summary>
    public string[] FindResources(string expression)
    {
      string pattern = Regex.Replace(expression, @"\[[^\]]*\]|.", m =>
        m.Value == "?" ? "." :
        m.Value == "*" ? "*" :
        m.Length > 1 ? "[" + Regex.Escape(m.Value.Substring(1, m.Length - 2)) + "]" :
        Regex.Escape(m.Value));
      return Boards.Select(b => b.ResourceName).Where(n => Regex.IsMatch(n, "^(?:" + pattern + ")$")).ToArray();
    }
  }

  /// <summary> A session with a plugged-in board, answering the requests of its firmware </summary>
  public class UsbRaw : IDisposable
  {
    private SimulatedBoard board;

    public UsbRaw(string resourceName, AccessModes accessMode, int timeout, bool openNow)
    {
      board = ResourceManager.Boards.First(b => b.ResourceName == resourceName);
    }

    public byte[] ControlIn(short requestType, short request, short value, short index, int length)
    {
      byte[] answer;
      if (request == 0x06 && value == 0x0100)
      { // Device descriptor: bcdUSB 2.0, vendor 0x0456, strings 1, 2 and 3 (0: no serial)
        answer = new byte[] { 18, 1, 0x00, 0x02, 0, 0, 0, 64, 0x56, 0x04,
                              (byte)board.ProductID, (byte)(board.ProductID >> 8),
                              (byte)board.bcdDevice, (byte)(board.bcdDevice >> 8),
                              1, 2, (byte)(board.Serial == "" ? 0 : 3), 1 };
      }
      else if (request == 0x06)
      { // String descriptor: length, type 3, then UTF-16LE
        int i = value - 0x0300;
        string text = i == 1 ? board.Manufacturer : i == 2 ? board.Product : board.Serial;
        answer = new byte[] { (byte)(2 + 2 * text.Length), 3 }.Concat(Encoding.Unicode.GetBytes(text)).ToArray();
      }
      else if (request == 0x60)
        answer = new byte[] { board.EEProm[index] };
      else
      { // 0x10: one SPI byte on boards below 2.0; 0x0040 in wIndex keeps MOSI high-Z
        board.SPI_wIndex.Add(index);
        if ((index & 0x0040) == 0)
          board.MOSI.Add((byte)value);
        answer = ReadByteArray(1);
      }
      return answer.Take(length).ToArray();
    }

    public void ControlOut(short requestType, short request, short value, short index)
    {
      if (request == 0x01)
        board.LED_Blinks++;
      else if (request == 0x20)
        board.GPIO_Data = value;
      else if (request == 0x21)
        board.GPIO_Direction = value;
      else if (request == 0x61)
        board.EEProm[index] = (byte)value;
      else if (request == 0x50)
      {
        board.SPI_ChipSelect = value;
        board.SPI_wIndex.Add(index);
      }
    }

    public void Write(byte[] data)
    {
      board.MOSI.AddRange(data);
    }

    /// <summary> Answers from the board's MISO queue, 0 when it is empty </summary>
    public byte[] ReadByteArray(int count)
    {
      return Enumerable.Range(0, count).Select(_ => board.MISO.TryDequeue(out byte b) ? b : (byte)0).ToArray();
    }

    public void Dispose()
    {
    }
  }
}
