/*
 * Printer-setting enums for port, halftone mode, font style flags, weight, paper mode, rotation
 * and image format, each with fixed int values so they can be passed as plain integers.
 */
namespace MultiTables.API {
    // ===========================================================
    // ENUM & CONSTANTS
    // ===========================================================

    public enum PortType : int {
        /// <summary>
        /// LPT2 takes code 5, after the four COM ports, so the numeric order does not follow the
        /// kind of port.
        /// </summary>
        LPT1 = 0x00,
        COM1 = 0x01,
        COM2 = 0x02,
        COM3 = 0x03,
        COM4 = 0x04,
        LPT2 = 0x05,
        USB = 0x06
    }

    public enum HalftoneMode : int {
        None = 0,
        ClusterDithering = 1,
        DispersedDithering = 2,
        DiffisionDithering = 3
    }

    /// <summary>
    /// Italic, underline, strikeout and inverse each use OFF = 0 and ON = 1, so a flag maps
    /// directly to 0 or 1.
    /// </summary>
    public enum Italic_State : int {
        OFF = 0,
        ON = 1
    }

    public enum Underline_State : int {
        OFF = 0,
        ON = 1
    }

    public enum Strikeout_State : int {
        OFF = 0,
        ON = 1
    }

    public enum Inverse_State : int {
        OFF = 0,
        ON = 1
    }

    /// <summary>
    /// Each value is the weight number itself, so FW_700_BOLD is 700.
    /// </summary>
    public enum FontWeight : int {
        FW_100_THIN = 100,
        FW_200_EXTRALIGHT = 200,
        FW_300_LIGHT = 300,
        FW_400_NORMAL = 400,
        FW_500_MEDIUM = 500,
        FW_600_FW_SEMIBOLD = 600,
        FW_700_BOLD = 700,
        FW_800_EXTRABOLD = 800,
        FW_900_HEAVY = 900
    }

    public enum PaperMode : int {
        GapLabel = 0,
        PlainPaperLabel = 1
    }

    /// <summary>
    /// Values are the angle in degrees, so (int)RotateMode.Angle_90 gives 90.
    /// </summary>
    public enum RotateMode : int {
        Angle_0 = 0,
        Angle_90 = 90,
        Angle_180 = 180,
        Angle_270 = 270,
    }

    public enum Image_Type : int {
        BMP = 0,
        PCX = 1
    }
}
