// Plays the host program: plugs two simulated boards into the VISA stand-in, then uses every
// operation of the plug-in through Finder.
using System;
using DortaTor.IXNEBEX.EvaluationBoards.Communication;
using DortaTor.IXNEBEX.EvaluationBoards.Communication.VISA;
using NationalInstruments.VisaNS;

// Two boards of vendor 0x0456. The first reports device version 2.0 (bcdDevice 0x0200) and the
// second 1.0, which the tests treat as an older board. The second has "Rev" only in its serial,
// not in its product string.
SimulatedBoard[] plugged =
{
  new SimulatedBoard { ResourceName = "USB0::0x0456::0x7024::ABC123::RAW", ProductID = 0x7024, bcdDevice = 0x0200,
                       Manufacturer = "Maker", Product = "XB1234 - Rev. 2.1", Serial = "ABC123" },
  new SimulatedBoard { ResourceName = "USB0::0x0456::0x7029::XB77 - Rev. 1.0::RAW", ProductID = 0x7029, bcdDevice = 0x0100,
                       Manufacturer = "Maker", Product = "USB board", Serial = "XB77 - Rev. 1.0" },
};
foreach (SimulatedBoard board in plugged)
{
  // Five answer bytes per board feed SPI_Read. UsbRaw dequeues them in order and answers 0 once
  // the queue is empty.
  foreach (byte b in new byte[] { 0xA1, 0xB2, 0xC3, 0xD4, 0xE5 })
    board.MISO.Enqueue(b);
  ResourceManager.Boards.Add(board);
}

IEvaluationBoardCommunication finder = new Finder();
Console.WriteLine(finder.FriendlyName + " " + finder.Version);
// Device paths as the host passes them. The second spells the serial in upper case with
// underscores for spaces. The third's vendor 0x1234 matches no plugged board.
EvalBoardReference[] boards = finder.AttachedBoards(new[] { @"USB\VID_0456&PID_7024\ABC123",
                                                            @"USB\VID_0456&PID_7029\XB77_-_REV._1.0",
                                                            @"USB\VID_1234&PID_5678\OTHER" });

SPI_Settings settings = new SPI_Settings { ChipSelect = 1, ClockFrequency = 1000000, CSHighAtCompletion = true };
// The foreach casts each returned reference to EvaluationBoard so that ResourceName can be
// printed.
foreach (EvaluationBoard board in boards)
{
  Console.WriteLine($"{board.ResourceName}: part {board.evalboard_part_number}, revision {board.evalboard_revision}, serial {board.evalboard_serial_number}");
  board.Open();
  board.SPI_Write(Environment.ProcessId, settings, new byte[] { 0x01, 0x02, 0x03 });
  Console.WriteLine("  SPI read: " + BitConverter.ToString(board.SPI_Read(settings, 2)));
  board.GPIO_SetDirection(0x0F);
  board.GPIO_Set(0x05);
  board.EEProm_Write(0x10, 0x5A);
  Console.WriteLine("  EEPROM[0x10]: 0x" + board.EEProm_Read(0x10).ToString("X2"));
  board.Close();
}

// Shows what the calls above left on each simulated board.
foreach (SimulatedBoard board in plugged)
  Console.WriteLine($"{board.ResourceName} received MOSI {BitConverter.ToString(board.MOSI.ToArray())}, " +
                    $"GPIO data 0x{board.GPIO_Data:X2}, direction 0x{board.GPIO_Direction:X2}, LED blinks {board.LED_Blinks}");
