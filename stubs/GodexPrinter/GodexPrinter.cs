// Stand-in for the GoDEX printer SDK's GodexPrinter wrapper: no label printer exists here, so each
// page sent between Command.Start and Command.End is written to a file named after the printer in
// the folder MULTITABLES_PRINTER_DIR names (the temp folder when unset). The commands and
// settings it receives are written as text lines before the page's bytes.
using System.Text;

namespace MultiTables.API;

public class GodexPrinter
{
    public GodexPrinterCommand Command { get; }
    public GodexPrinterConfig Config { get; }
    internal string? PrinterName;
    internal readonly List<byte> Received = new();

    public GodexPrinter()
    {
        Command = new GodexPrinterCommand(this);
        Config = new GodexPrinterConfig(this);
    }

    public void Open(string printerName) => PrinterName = printerName;

    public void Close() => PrinterName = null;

    internal void Write(string line) => Received.AddRange(Encoding.ASCII.GetBytes(line + "\n"));

    /// <summary>Writes what was received as one page and starts the next one empty.</summary>
    internal void WritePage()
    {
        var folder = Environment.GetEnvironmentVariable("MULTITABLES_PRINTER_DIR") ?? Path.GetTempPath();
        Directory.CreateDirectory(folder);
        var name = string.Concat((PrinterName ?? "printer").Select(c => char.IsLetterOrDigit(c) ? c : '_'));
        var index = Directory.GetFiles(folder, name + "-page*.prn").Length + 1;
        File.WriteAllBytes(Path.Combine(folder, $"{name}-page{index}.prn"), Received.ToArray());
        Received.Clear();
    }
}

public class GodexPrinterCommand(GodexPrinter printer)
{
    public void Start() => printer.Write("^L");
    public void End()
    {
        printer.Write("E");
        printer.WritePage();
    }
    public void Send(string command) => printer.Write(command);
    public void SendByte(byte[] data) => printer.Received.AddRange(data);
    public void AutoSensing() => printer.Write("~S,SENSOR");
    public void CancelError() => printer.Write("~S,CANCEL");
}

public class GodexPrinterConfig(GodexPrinter printer)
{
    public void LabelMode(PaperMode mode, int labelHeight, int gap) => printer.Write($"^Q{labelHeight},{(mode == PaperMode.GapLabel ? gap : 0)}");
    public void LabelWidth(int width) => printer.Write($"^W{width}");
    public void Dark(int darkness) => printer.Write($"^H{darkness}");
    public void Speed(int speed) => printer.Write($"^S{speed}");
    public void PageNo(int pages) => printer.Write($"^P{pages}");
    public void CopyNo(int copies) => printer.Write($"^C{copies}");
    public void TearOff(int offset) => printer.Write($"^E{offset}");
}
