/*
 * Plain records for a saved project. The root holds layout flags, asset lists, stacks of elements
 * and spreadsheet links. There are also records for one section and for one stack. Every member is
 * a settable auto-property, and each list starts empty rather than null, so a new instance can be
 * filled in or serialized without null checks.
 */
using System.Collections.Generic;

namespace MultiTables.Models
{
    public class ProjectDTO
    {
        /// <summary>
        /// A new instance carries version 2 unless a loader overwrites it.
        /// </summary>
        public int Version { get; set; } = 2;

        public bool IsVertical { get; set; }
        public double Height { get; set; }
        public bool IsCombinedWidth { get; set; }
        public double CombinedWidth { get; set; }
        public bool IsShowBorder { get; set; }
        /// <summary>
        /// The border thickness defaults to 5 when it is not set.
        /// </summary>
        public int BorderThick { get; set; } = 5;
        public int BorderRadius { get; set; }
        
        public List<AssetDTO> Images { get; set; } = new List<AssetDTO>();
        public List<AssetDTO> Strings { get; set; } = new List<AssetDTO>();
        
        public List<StackElementsDTO> Stacks { get; set; } = new List<StackElementsDTO>();
        public List<LinkExcelDTO> StackLinks { get; set; } = new List<LinkExcelDTO>();
    }

    public class SectionDTO
    {
        public double WidthRatio { get; set; }
        
        public string? Text { get; set; }
        public string? ImageId { get; set; }
        public string? SvgId { get; set; }
        public string? FontFamilyId { get; set; }
        
        public double FontSize { get; set; }
        public bool IsBold { get; set; }
        public bool IsItalic { get; set; }
        public bool IsCode { get; set; }
        
        /// <summary>
        /// The nullable code type and alignment fields let a missing value stay distinct from the
        /// enum's default member.
        /// </summary>
        public MultiTables.Enums.MatrixCodeType? CodeType { get; set; }
        
        public Avalonia.Media.TextAlignment? HorizontalTextAlignment { get; set; }
        public Avalonia.Layout.VerticalAlignment? VerticalAlign { get; set; }

        public int RotateAngle { get; set; }
        
        public bool IsSvg { get; set; }
        public double ImagePaddingValue { get; set; }
    }

    public class StackElementsDTO
    {
        public List<ElementDTO> Elements { get; set; } = new List<ElementDTO>();
        public double Width { get; set; }
    }
}
