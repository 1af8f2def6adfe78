/*
 * Prints label bitmaps to GoDEX printers through a GodexPrinter wrapper. Each bitmap is scaled to
 * the printer's dots per millimetre, padded, optionally given a quarter turn, and then sent as a
 * text header followed by the raw image bytes. PrepareImage4Printing stores the final label size
 * in millimetres in _mmW and _mmH, and ConfigurePrinter reads those values, so an image must be
 * prepared before the printer is configured. Printers are discovered through PowerShell on Windows
 * and through lpstat elsewhere, keeping only online printers that match the filter text.
 */
using System.Diagnostics;
using System.Text;
using Avalonia;
using Avalonia.Media;
using System.Runtime.InteropServices;
using MultiTables.API;
using MultiTables.Converters;
using MultiTables.Models;
using Point = Avalonia.Point;

namespace MultiTables.Services;

public class PrinterService
{
    private static readonly string Directory =
        System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MultiTables");
    
    private readonly GodexPrinter _printer = new();
    public PrinterParamsDTO Settings = new();

    /// <summary>
    /// Label width and height in millimetres; PrepareImage4Printing writes them and
    /// ConfigurePrinter reads them.
    /// </summary>
    private int _mmW, _mmH;
    public List<string> AvailablePrinters => _availablePrinters;

    private List<string> _availablePrinters = new();
    public PrinterService()
    {
        RefreshPrinters();
    }

    /// <summary>
    /// Rebuilds the list in place, so code holding the AvailablePrinters reference sees the new
    /// contents. If the lookup command fails, the list ends up empty.
    /// </summary>
    public void RefreshPrinters()
    {
        AvailablePrinters.Clear();
        foreach (var printer in GetDriverPrinter("GoDEX"))
            if (printer != null)
                AvailablePrinters.Add(printer);
    }

    #region Win32 Interop


    [DllImport("gdi32.dll", CharSet = CharSet.Auto)]
    private static extern IntPtr CreateDC(
        string lpszDriver, string lpszDevice, string lpszOutput, IntPtr lpInitData);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(IntPtr hdc);

    [DllImport("gdi32.dll")]
    private static extern int GetDeviceCaps(IntPtr hdc, int nIndex);

    private const int LogPixelsX = 88;

    #endregion

    #region Dpi
    
    /// <summary>
    /// Reads the horizontal DPI from a printer device context and converts it to dots per
    /// millimetre: 203 DPI gives about 7.99 and 300 DPI gives about 11.81. When no context can be
    /// created, it assumes 8.
    /// </summary>
    private static double GetPrinterDotsPerMm(string printerName)
    {
        // gdi32 exists on Windows only; elsewhere the same 8 dots per mm default applies.
        if (!OperatingSystem.IsWindows())
            return 8.0;
        var hdc = CreateDC("WINSPOOL", printerName, null, IntPtr.Zero);

        if (hdc == IntPtr.Zero)
            return 8.0;

        try
        {
            var dpi = GetDeviceCaps(hdc, LogPixelsX);
            return dpi / 25.4;
        }
        finally
        {
            DeleteDC(hdc);
        }
    }

    #endregion
    
    #region Printing logic

    private Bitmap PrepareImage4Printing(Bitmap bitmap, double dotsPerMm, int? heightInMm = null)
    {
        var pixelWidth = bitmap.PixelSize.Width;
        var pixelHeight = bitmap.PixelSize.Height;
        var isRotate = Settings.Rotate != 0;

        // Source pixels are scaled by dotsPerMm / 13, so at 8 dots per mm a 650-pixel-wide image
        // becomes 400 dots. Both sizes are kept at 1 dot or more.
        var scale = dotsPerMm / ImageGeneratorService.RenderScale;

        var printWidth = (int)Math.Round(pixelWidth * scale);
        var printHeight = (int)Math.Round(pixelHeight * scale);

        if (printWidth < 1) printWidth = 1;
        if (printHeight < 1) printHeight = 1;

        var canvasWidth = printWidth;
        // When a height in mm is given, the canvas takes that height in dots, truncated. For
        // example, 30 mm at 8 dots per mm gives 240, and adding the 4 below gives 244.
        var canvasHeight = heightInMm is null ? printHeight : (int)((int)heightInMm * dotsPerMm);

        canvasHeight += 4; // Небольшое смещение для печати, примерно +0.5мм

        var newBitmap = new RenderTargetBitmap(new PixelSize(canvasWidth, canvasHeight));
        using (var ctx = newBitmap.CreateDrawingContext())
        {
            ctx.PushRenderOptions(ImageGeneratorService.SharedRenderOptions);
            ctx.FillRectangle(Brushes.White, new Rect(0, 0, canvasWidth, canvasHeight));

            var offset = 0d;
            var offsetY = 2d;
            // Without a height, the image sits 2 dots below the top. With a height, it is centred
            // in the requested space, so a 200-dot image in a 240-dot height is drawn at y = 2 +
            // 20 = 22.
            if (heightInMm != null)
                offsetY = 2d + ((canvasHeight - 4) - printHeight) / 2d;
            ctx.PushTransform(Matrix.CreateTranslation(offset, offsetY));

            ctx.DrawImage(bitmap, new Rect(0, 0, printWidth, printHeight));
        }

        Bitmap result = newBitmap;


        var w = canvasWidth;
        var h = canvasHeight;
         
        // Any non-zero Rotate value gives the same quarter turn, and the canvas dimensions are
        // swapped.
        if (isRotate)
        {
            w = canvasHeight;
            h = canvasWidth;

            var rotated = new RenderTargetBitmap(new PixelSize(w, h));
            using (var ctx = rotated.CreateDrawingContext())
            {
                ctx.PushRenderOptions(ImageGeneratorService.SharedRenderOptions);
                ctx.FillRectangle(Brushes.White, new Rect(0, 0, w, h));

                // The three pushed transforms compose so that the image centre moves to the
                // origin, is rotated by -π/2, and is then placed at the centre of the swapped
                // canvas, which keeps the whole label inside it.
                ctx.PushTransform(Matrix.CreateTranslation(w / 2.0, h / 2.0));
                ctx.PushTransform(Matrix.CreateRotation(-Math.PI / 2));
                ctx.PushTransform(Matrix.CreateTranslation(-canvasWidth / 2.0, -canvasHeight / 2.0));
                ctx.DrawImage(newBitmap, new Rect(0, 0, canvasWidth, canvasHeight));
            }

            result = rotated;
            newBitmap.Dispose();
        }


        // The label size comes from the final, possibly rotated, canvas. For example, 400 by 244
        // dots at 8 dots per mm gives 50 mm by 30 mm, because Math.Round rounds 30.5 to the even
        // number 30.
        _mmW = (int)Math.Round(w / dotsPerMm);
        _mmH = (int)Math.Round(h / dotsPerMm);

        if (_mmW < 1) _mmW = 1;
        if (_mmH < 1) _mmH = 1;

        return result;
    }

    private void Go2Print(string printerName, Bitmap label)
    {
        // Configuration uses the _mmW and _mmH values left by the preparation of this bitmap.
        ConfigurePrinter(printerName);
        try
        {
            _printer.Command.Start();

            var (data, w, h) = BitmapConverter.Convert(label);

            // The header carries the width offset and the width and height reported by
            // BitmapConverter. It is joined with the image bytes so that both go out in a single
            // send.
            var header = $"Q{Settings.WidthOffset},0,{w},{h}\n";
            var headerBytes = Encoding.ASCII.GetBytes(header);

            var fullData = new byte[headerBytes.Length + data.Length];

            Buffer.BlockCopy(headerBytes, 0, fullData, 0, headerBytes.Length);
            Buffer.BlockCopy(data, 0, fullData, headerBytes.Length, data.Length);

            _printer.Command.SendByte(fullData);

            _printer.Command.End();
        }
        finally
        {
            // The connection is closed whether or not sending throws.
            _printer.Close();
        }
    }

    /// <summary>
    /// size is an optional label height in millimetres, and the image is centred within it.
    /// </summary>
    public void Print(Bitmap bitmap, string printerName, int? size = null)
    {
        var dotsPerMm = GetPrinterDotsPerMm(printerName);

        using var prepared = PrepareImage4Printing(bitmap, dotsPerMm, size);

        Go2Print(printerName, prepared);
    }

    /// <summary>
    /// All labels go through one open connection that is configured from the first bitmap's size.
    /// Later bitmaps are scaled the same way but do not reconfigure the printer. An empty list
    /// throws at bitmaps[0] before the printer is opened.
    /// </summary>
    public void PrintMultiple(List<Bitmap> bitmaps, string printerName)
    {
        var dotsPerMm = GetPrinterDotsPerMm(printerName);

        using var firstLabel = PrepareImage4Printing(bitmaps[0], dotsPerMm);
        ConfigurePrinter(printerName);

        try
        {
            SendLabel(firstLabel);

            for (var i = 1; i < bitmaps.Count; i++)
            {
                using var label = PrepareImage4Printing(bitmaps[i], dotsPerMm);
                SendLabel(label);
            }
        }
        finally
        {
            _printer.Close();
        }
    }

    public void AutoCalibrate(string printerName)
    {
        _printer.Open(printerName);
        _printer.Command.AutoSensing();
        _printer.Close();
    }

    private void ConfigurePrinter(string printerName)
    {
        _printer.Open(printerName);
        _printer.Command.CancelError();
        // A null gap, darkness, speed or copy count is sent as its type's default value.
        _printer.Config.LabelMode((PaperMode)Settings.PaperMode, _mmH, Settings.Gap.GetValueOrDefault());
        _printer.Config.LabelWidth(_mmW);
        _printer.Config.Dark(Settings.Darkness.GetValueOrDefault());
        _printer.Config.Speed(Settings.Speed.GetValueOrDefault());
        _printer.Config.PageNo(Settings.PageNo);
        _printer.Config.CopyNo(Settings.Copies.GetValueOrDefault());
        _printer.Config.TearOff(Settings.PaperMode == 0 ? 12 : 20);
        _printer.Command.Send("^LR0");
        _printer.Command.Send("~Q" + CalculateInitialPosition(Settings.HeightOffset));
    }

    /// <summary>
    /// Expects an open, configured printer, and frames one label between Start and End using the
    /// same header layout as Go2Print.
    /// </summary>
    private void SendLabel(Bitmap label)
    {
        _printer.Command.Start();

        (var data, int w, int h) = BitmapConverter.Convert(label);

        var header = $"Q{Settings.WidthOffset},0,{w},{h}\n";
        var headerBytes = Encoding.ASCII.GetBytes(header);

        var fullData = new byte[headerBytes.Length + data.Length];
        Buffer.BlockCopy(headerBytes, 0, fullData, 0, headerBytes.Length);
        Buffer.BlockCopy(data, 0, fullData, headerBytes.Length, data.Length);
        _printer.Command.SendByte(fullData);
        _printer.Command.End();
    }

    public void Feed(string printerName)
    {
        _printer.Open(printerName);
        _printer.Command.Send("~S,FEED");
        _printer.Close();
    }

    public void ShowTest(string printerName)
    {
        _printer.Open(printerName);
        _printer.Command.Send("~V");
        _printer.Close();
    }

    #endregion

    #region Имя принтера

    private static string[] GetDriverPrinter(string? filterName = "GoDEX")
    {
        return RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? GetPrintersWindows(filterName)
            : GetPrintersUnix(filterName);
    }

    private static string[] GetPrintersWindows(string? filterName)
    {
        // The script prints one Name|Driver|online line per printer, where online is 1 or 0. Names
        // that differ only by a trailing copy suffix are folded into a single entry.
        var raw = RunCommandList(
            "powershell",
            [
                "-NoProfile",
                "-Command",
                """
                [Console]::OutputEncoding = [System.Text.Encoding]::UTF8;

                $printers = Get-CimInstance -ClassName Win32_Printer | ForEach-Object {
                    $isOffline = $_.WorkOffline -or ($_.PrinterStatus -eq 7)
                    $baseName  = $_.Name `
                        -replace '\s*\(копия\s*\d*\)\s*$', '' `
                        -replace '\s*\(Copy\s*\d*\)\s*$',  ''
                    [PSCustomObject]@{
                        Name       = $_.Name
                        BaseName   = $baseName.Trim()
                        DriverName = $_.DriverName
                        IsOnline   = (-not $isOffline)
                    }
                }

                # Сортируем: онлайн идёт первым.
                # Дедупликация по (BaseName + Driver) — побеждает онлайн-запись.
                $seen = @{}
                $printers | Sort-Object { if ($_.IsOnline) { 0 } else { 1 } } | ForEach-Object {
                    $key = "$($_.BaseName)|$($_.DriverName)"
                    if (-not $seen.ContainsKey($key)) {
                        $seen[$key] = $true
                        '{0}|{1}|{2}' -f $_.Name, $_.DriverName, $(if ($_.IsOnline) { 1 } else { 0 })
                    }
                }
                """
            ]);

        var result = new List<string>();
        foreach (var line in raw)
        {
            var parts = line.Split('|');
            // Lines without three fields are skipped. A printer is kept only if it is online and,
            // when a filter is given, its name or driver contains the filter text, ignoring case.
            if (parts.Length < 3) continue;

            var name = parts[0].Trim();
            var driver = parts[1].Trim();
            var isOnline = int.TryParse(parts[2].Trim(), out var v) && v == 1;

            if (!isOnline) continue;
            if (filterName != null
                && !name.Contains(filterName, StringComparison.OrdinalIgnoreCase)
                && !driver.Contains(filterName, StringComparison.OrdinalIgnoreCase))
                continue;

            result.Add(name);
        }

        return result.ToArray();
    }

    private static string[] GetPrintersUnix(string? filterName)
    {
        var raw = RunCommandList("lpstat", ["-p"]);

        var result = new List<string>();
        foreach (var line in raw)
        {
            if (!line.StartsWith("printer ", StringComparison.OrdinalIgnoreCase)) continue;

            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 3) continue;

            var name = parts[1];
            // lpstat -p lines look like 'printer NAME is idle.  enabled since …' or 'printer NAME
            // now printing JOB'. The state is the word after 'is' without its full stop, or
            // otherwise the third word. The phrase 'now printing' anywhere in the line also counts
            // as online.
            var stateToken = parts[2].Equals("is", StringComparison.OrdinalIgnoreCase)
                ? (parts.Length > 3 ? parts[3].TrimEnd('.').ToLowerInvariant() : "")
                : parts[2].ToLowerInvariant();

            var isOnline = stateToken is "idle" or "printing"
                           || line.Contains("now printing", StringComparison.OrdinalIgnoreCase);

            if (!isOnline) continue;
            // Only the printer name is matched against the filter here, whereas the Windows path
            // also checks the driver.
            if (filterName != null && !name.Contains(filterName, StringComparison.OrdinalIgnoreCase)) continue;

            result.Add(name);
        }

        return result.ToArray();
    }

    private static List<string> RunCommandList(string cmd, string[] args)
    {
        var lines = new List<string>();
        try
        {
            var si = new ProcessStartInfo
            {
                FileName = cmd,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            // Each argument is added separately, so the whole script reaches PowerShell as a
            // single argument without manual quoting.
            foreach (var arg in args) si.ArgumentList.Add(arg);
            using var proc = Process.Start(si)!;
            // Output is read to the end and blank lines are dropped before waiting, and the wait
            // is capped at 10 seconds.
            while (proc.StandardOutput.ReadLine() is { } line)
                if (!string.IsNullOrWhiteSpace(line)) lines.Add(line);
            proc.WaitForExit(10_000);
        }
        catch
        {
        }

        // Any failure, such as a missing executable, is swallowed, and the lines read so far,
        // possibly none, are returned.
        return lines;
    }

    #endregion

    /// <summary>
    /// Adds a '+' to zero and positive offsets: 5 gives '+5', 0 gives '+0', and -3 stays '-3'.
    /// </summary>
    private string CalculateInitialPosition(int initPos)
    {
        if (initPos < 0)
            return initPos.ToString();
        return "+" + initPos;
    }
}
