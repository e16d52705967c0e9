using System;
using System.Collections.Generic;
using System.Linq;
using DortaTor.IXNEBEX.EvaluationBoards.Communication;
using DortaTor.IXNEBEX.EvaluationBoards.Communication.VISA;
using NationalInstruments.VisaNS;
using Xunit;

// The simulated bus is static: every test is in this one class, so none runs in parallel.
public class FinderTests
{
  /// <summary>
  /// Device paths as the host writes them. rev1Path spells the serial in upper case with
  /// underscores for spaces.
  /// </summary>
  const string rev2Path = @"USB\VID_0456&PID_7024\ABC123";
  const string rev1Path = @"USB\VID_0456&PID_7029\XB77_-_REV._1.0";
  SimulatedBoard rev2;
  SimulatedBoard rev1;

  /// <summary>
  /// xUnit builds a new instance for each test, so this empties the shared bus before every test
  /// and then plugs the two default boards. bcdDevice 0x0110 is below 2.0, which makes rev1 an
  /// older board.
  /// </summary>
  public FinderTests()
  {
    ResourceManager.Boards.Clear();
    rev2 = Plug(0x7024, 0x0200, "XB1234 - Rev. 2.1", "ABC123");
    rev1 = Plug(0x7029, 0x0110, "USB board", "XB77 - Rev. 1.0");
  }

  static SimulatedBoard Plug(ushort productID, ushort bcdDevice, string product, string serial)
  {
    // ResourceName takes the USB RAW resource form, which is what FindResources matches and what
    // UsbRaw uses to look boards up.
    SimulatedBoard board = new SimulatedBoard { ResourceName = $"USB0::0x0456::0x{productID:X4}::{serial}::RAW",
                                                ProductID = productID, bcdDevice = bcdDevice, Product = product, Serial = serial };
    ResourceManager.Boards.Add(board);
    return board;
  }

  static EvalBoardReference Attach(string path)
  {
    // Takes only the first reference, so the path must match a board.
    return new Finder().AttachedBoards(new[] { path })[0];
  }

  /// <summary> Settings that set none of the optional wIndex bits </summary>
  static SPI_Settings Quiet()
  {
    return new SPI_Settings { ClockFrequency = 10000000, ClockPolarity = SPI_Settings.IdleStates.CPOL1,
                              TransmitClock = SPI_Settings.TransmitClocks.FallingEdge,
                              InputSamplingTime = SPI_Settings.InputSamplingTimes.EndOfTCLK,
                              WireCount = SPI_Settings.WireCounts.FourWire };
  }

  [Fact]
  public void DiscoversBoardsAndTheirPartNumbers()
  {
    EvalBoardReference[] boards = new Finder().AttachedBoards(new[] { rev2Path, @"USB\VID_1234&PID_7024\ABC123", rev1Path });

    // The expected values split the product string around "Rev", or the serial when the product
    // has no "Rev". The VID_1234 path yields nothing, which leaves two boards.
    Assert.Equal(new[] { "XB1234 -", ". 2.1", "ABC123" },
                 new[] { boards[0].evalboard_part_number, boards[0].evalboard_revision, boards[0].evalboard_serial_number });
    Assert.Equal(new[] { "XB77 -", ". 1.0", "XB77 - Rev. 1.0" },
                 new[] { boards[1].evalboard_part_number, boards[1].evalboard_revision, boards[1].evalboard_serial_number });
    Assert.Equal(2, boards.Length);
    // Two separate Finder instances are expected to hand back the very same reference for one
    // path.
    Assert.Single(new HashSet<EvalBoardReference> { Attach(rev2Path), Attach(rev2Path) });
  }

  [Fact]
  public void OpenBlinksTheLED()
  {
    Attach(rev2Path).Open();
    Assert.Equal(1, rev2.LED_Blinks);
  }

  [Fact]
  public void SPI_WriteSendsTheBytes()
  {
    Attach(rev2Path).SPI_Write(1, new SPI_Settings(), new byte[] { 1, 2, 3 });
    Assert.Equal(new byte[] { 1, 2, 3 }, rev2.MOSI);
  }

  [Fact]
  public void SPI_ReadReturnsWhatTheBoardAnswers()
  {
    rev2.MISO = new Queue<byte>(new byte[] { 7, 8 });
    Assert.Equal(new byte[] { 7, 8 }, Attach(rev2Path).SPI_Read(new SPI_Settings(), 2));
  }

  [Fact]
  public void GPIO_DataAndDirectionReachTheBoard()
  {
    EvalBoardReference board = Attach(rev2Path);
    board.GPIO_SetDirection(0x0F);
    board.GPIO_Set(0x05);
    Assert.Equal(new short[] { 0x05, 0x0F }, new[] { rev2.GPIO_Data, rev2.GPIO_Direction });
  }

  [Fact]
  public void EEPromWrittenByteReadsBack()
  {
    EvalBoardReference board = Attach(rev2Path);
    board.EEProm_Write(0x10, 0x5A);
    Assert.Equal(0x5A, board.EEProm_Read(0x10));
  }

  [Fact]
  public void SecondCallKeepsRemainingBoardsDropsGoneOnesAndBuildsNewOnes()
  {
    Finder finder = new Finder();
    EvalBoardReference[] first = finder.AttachedBoards(new[] { rev2Path, rev1Path });
    // A third board is plugged between the calls, and rev1Path is left out of the second call.
    Plug(0x7024, 0x0200, "XB9 - Rev. 1", "DEF456");

    EvalBoardReference[] second = finder.AttachedBoards(new[] { rev2Path, @"USB\VID_0456&PID_7024\DEF456" });

    Assert.Same(first[0], second[0]);
    Assert.Equal(new[] { "ABC123", "DEF456" }, second.Select(b => b.evalboard_serial_number));
  }

  [Fact]
  public void SerialMatchingIgnoresCaseAndUnderscoresAndAmpersandMatchesAll()
  {
    Assert.Equal("XB77 - Rev. 1.0", Attach(@"USB\VID_0456&PID_7029\xb77_-_rev._1.0").evalboard_serial_number);

    // A serial containing "&" is expected to select every plugged board, including the 0x7029 one,
    // even though the path names PID_7024.
    EvalBoardReference[] boards = new Finder().AttachedBoards(new[] { @"USB\VID_0456&PID_7024\5&2B3C&0&1" });
    Assert.Equal(new[] { "ABC123", "XB77 - Rev. 1.0" }, boards.Select(b => b.evalboard_serial_number));
  }

  [Fact]
  public void OlderBoardWithoutRevInItsSerialTakesTheWholeSerialAsPartNumber()
  {
    Plug(0x7029, 0x0100, "USB board", "XB88");
    Assert.Equal("XB88", Attach(@"USB\VID_0456&PID_7029\XB88").evalboard_part_number);
  }

  [Fact]
  public void SPI_OnVersion2BoardsSetsChipSelectOneHotAndSettingsInWIndex()
  {
    EvalBoardReference board = Attach(rev2Path);
    board.SPI_Write(1, new SPI_Settings { ChipSelect = 3, ClockFrequency = 10000000, CSHighAtCompletion = true }, new byte[] { 1 });
    // Chip select is one-hot: ChipSelect 3 gives 1 << 2 = 4.
    Assert.Equal(4, rev2.SPI_ChipSelect);

    board.SPI_Read(Quiet(), 4);
    // On a 2.0 board each SPI call records a single wIndex, however many bytes move: one for the
    // write and one for the read.
    Assert.Equal(new short[] { 0x7C, 0x1000 }, rev2.SPI_wIndex);
  }

  [Fact]
  public void SPI_OnOlderBoardsSendsOneRequestPerByte()
  {
    EvalBoardReference board = Attach(rev1Path);
    SPI_Settings settings = Quiet();
    settings.ChipSelect = 1;
    settings.CSHighAtCompletion = true;
    board.SPI_Write(1, settings, new byte[] { 1, 2 });
    board.SPI_Read(settings, 1);
    for (int chipSelect = 2; chipSelect <= 5; chipSelect++)
      board.SPI_Write(1, new SPI_Settings { ChipSelect = chipSelect, ClockFrequency = 10000000 }, new byte[] { 3 });

    // Older boards record one wIndex per byte: two for the write, then one for the read. The
    // read's 0x0040 bit keeps MOSI high-Z, so no MOSI byte is recorded for it. Chip selects 2 to 5
    // then move a single bit from 0x1000 up to 0x8000.
    Assert.Equal(new short[] { 0x0820, 0x0C20, 0x0C60, 0x1330, 0x2330, 0x4330, unchecked((short)0x8330) }, rev1.SPI_wIndex);
    Assert.Equal(new byte[] { 1, 2, 3, 3, 3, 3 }, rev1.MOSI);
  }

  [Fact]
  public void ClockFrequencySetsTheSpeedBits()
  {
    EvalBoardReference[] boards = new Finder().AttachedBoards(new[] { rev2Path, rev1Path });
    // The speed lives in the low two bits of the last wIndex: 750000 Hz gives 2, 3000000 Hz gives
    // 1 and 3000001 Hz gives 0, the same on both board kinds.
    foreach ((int hertz, int bits) in new[] { (750000, 0x0002), (3000000, 0x0001), (3000001, 0) })
    {
      SPI_Settings settings = Quiet();
      settings.ClockFrequency = hertz;
      boards[0].SPI_Write(1, settings, new byte[] { 1 });
      boards[1].SPI_Write(1, settings, new byte[] { 1 });
      Assert.Equal(new[] { bits, bits }, new[] { rev2.SPI_wIndex.Last() & 3, rev1.SPI_wIndex.Last() & 3 });
    }
  }

  [Fact]
  public void PathWhoseSerialMatchesNoBoardThrows()
  {
    // A path with the right vendor and product but an unknown serial is expected to throw
    // IndexOutOfRangeException.
    Assert.Throws<IndexOutOfRangeException>(() => new Finder().AttachedBoards(new[] { @"USB\VID_0456&PID_7024\NONE" }));
  }
}
