// Stand-in for the hardware sensor library LibreHardwareMonitorLib: only the members that
// HardwareTempPoller uses. It opens no driver and finds no hardware, so every reading stays empty.
namespace LibreHardwareMonitor.Hardware;

public enum SensorType
{
    Temperature,
    Load,
    Power,
    SmallData,
}

public enum HardwareType
{
    Cpu,
    GpuNvidia,
    GpuAmd,
    GpuIntel,
    Motherboard,
    Memory,
    Storage,
    Battery,
}

public interface IVisitor
{
    void VisitComputer(IComputer computer);
    void VisitHardware(IHardware hardware);
    void VisitSensor(ISensor sensor);
    void VisitParameter(IParameter parameter);
}

public interface IParameter
{
}

public interface ISensor
{
    string Name { get; }
    SensorType SensorType { get; }
    float? Value { get; }
}

public interface IHardware
{
    HardwareType HardwareType { get; }
    string Name { get; }
    ISensor[] Sensors { get; }
    IHardware[] SubHardware { get; }
    void Update();
    void Accept(IVisitor visitor);
}

public interface IComputer
{
    void Traverse(IVisitor visitor);
}

public class Computer : IComputer
{
    private readonly List<IHardware> _hardware = new();

    public bool IsCpuEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    public bool IsMotherboardEnabled { get; set; }
    public bool IsStorageEnabled { get; set; }
    public bool IsMemoryEnabled { get; set; }
    public bool IsBatteryEnabled { get; set; }
    public bool IsControllerEnabled { get; set; }
    public bool IsNetworkEnabled { get; set; }
    public bool IsPsuEnabled { get; set; }

    /// <summary>The hardware found when opened: none in this stand-in.</summary>
    public IEnumerable<IHardware> Hardware => _hardware;

    public void Open()
    {
    }

    public void Close() => _hardware.Clear();

    public void Accept(IVisitor visitor) => visitor.VisitComputer(this);

    public void Traverse(IVisitor visitor)
    {
        foreach (var hardware in _hardware)
            hardware.Accept(visitor);
    }
}
