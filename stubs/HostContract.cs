// Stand-in for the plug-in contract of the host program that loads this plug-in. The host is not
// available here, so this file holds only the members that src/ uses.
namespace DortaTor.IXNEBEX.EvaluationBoards.Communication
{
  public interface IEvaluationBoardCommunication
  {
    EvalBoardReference[] AttachedBoards(string[] DevicePaths);
    string FriendlyName { get; }
    string Version { get; }
  }

  public abstract class EvalBoardReference
  {
    public string DevicePath { get; set; }
    public string evalboard_part_number;
    public string evalboard_revision;
    public string evalboard_serial_number;

    public abstract void Open();
    public abstract void Close();
    public abstract void SPI_Write(int ClientPID, ISPI_Settings settings, byte[] data);
    public abstract byte[] SPI_Read(ISPI_Settings settings, int Length);
    public abstract void GPIO_Set(int bit_states);
    public abstract void GPIO_SetDirection(int bit_states);
    public abstract void EEProm_Write(byte address, byte data);
    public abstract short EEProm_Read(byte address);
    public abstract void BlinkLED();
    public abstract string ConnectionDescription { get; }
  }

  public interface ISPI_Settings
  {
    int ChipSelect { get; }
    /// <summary> In Hz </summary>
    int ClockFrequency { get; }
    SPI_Settings.IdleStates ClockPolarity { get; }
    SPI_Settings.TransmitClocks TransmitClock { get; }
    SPI_Settings.InputSamplingTimes InputSamplingTime { get; }
    bool CSHighAtCompletion { get; }
    SPI_Settings.WireCounts WireCount { get; }
  }

  /// <summary> The SPI settings that the host hands to a board </summary>
  public class SPI_Settings : ISPI_Settings
  {
    public enum IdleStates { CPOL0, CPOL1 }
    public enum TransmitClocks { RisingEdge, FallingEdge }
    public enum InputSamplingTimes { CenterOfTCLK, EndOfTCLK }
    public enum WireCounts { TwoWire, FourWire }

    public int ChipSelect { get; set; }
    public int ClockFrequency { get; set; }
    public IdleStates ClockPolarity { get; set; }
    public TransmitClocks TransmitClock { get; set; }
    public InputSamplingTimes InputSamplingTime { get; set; }
    public bool CSHighAtCompletion { get; set; }
    public WireCounts WireCount { get; set; }
  }
}
