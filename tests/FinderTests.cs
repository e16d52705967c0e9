using System.Linq;
using DortaTor.IXNEBEX.EvaluationBoards.Communication;
using DortaTor.IXNEBEX.EvaluationBoards.Communication.VISA;
using NationalInstruments.VisaNS;
using Xunit;

// The simulated bus is static: every test is in this one class, so none runs in parallel.
public class FinderTests
{
  SimulatedBoard rev2 = new SimulatedBoard { ResourceName = "USB0::0x0456::0x7024::ABC123::RAW", ProductID = 0x7024,
                                             bcdDevice = 0x0200, Product = "XB1234 - Rev. 2.1", Serial = "ABC123" };
  SimulatedBoard rev1 = new SimulatedBoard { ResourceName = "USB0::0x0456::0x7029::XB77 - Rev. 1.0::RAW", ProductID = 0x7029,
                                             bcdDevice = 0x0100, Product = "USB board", Serial = "XB77 - Rev. 1.0" };
  const string rev2Path = @"USB\\VID_0456&PID_7024\\ABC123";
  const string rev1Path = @"USB\\VID_0456&PID_7029\\XB77_-_REV._1.0";

  public FinderTests()
  {
    ResourceManager.Boards.Clear();
    ResourceManager.Boards.AddRange(new[] { rev2, rev1 });
  }

  [Fact]
  public void DiscoversBoardsAndTheirPartNumbers()
  {
    EvalBoardReference[] boards = new Finder().AttachedBoards(new[] { rev2Path, @"USB\\VID_1234&PID_7024\\ABC123", rev1Path });

    Assert.Equal(new[] { "XB1234 -", ". 2.1", "ABC123" },
                 new[] { boards[0].evalboard_part_number, boards[0].evalboard_revision, boards[0].evalboard_serial_number });
    Assert.Equal(new[] { "XB77 -", ". 1.0", "XB77 - Rev. 1.0" },
                 new[] { boards[1].evalboard_part_number, boards[1].evalboard_revision, boards[1].evalboard_serial_number });
    Assert.Equal(2, boards.Length);
  }
}
