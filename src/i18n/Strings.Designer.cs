namespace MultiTables.i18n
{

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public class Strings
    {
        private static global::System.Resources.ResourceManager resourceMan;
        private static global::System.Globalization.CultureInfo resourceCulture;
        internal Strings() { }
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("MultiTables.i18n.Strings", typeof(Strings).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        public static string AboutDescription
        {
            get
            {
                return ResourceManager.GetString("AboutDescription", resourceCulture);
            }
        }
        public static string ElegirUrl
        {
            get
            {
                return ResourceManager.GetString("ElegirUrl", resourceCulture);
            }
        }
        public static string AboutProgram_WindowTitle
        {
            get
            {
                return ResourceManager.GetString("AboutProgram_WindowTitle", resourceCulture);
            }
        }
        public static string AddImage
        {
            get
            {
                return ResourceManager.GetString("AddImage", resourceCulture);
            }
        }
        public static string AddNewParam
        {
            get
            {
                return ResourceManager.GetString("AddNewParam", resourceCulture);
            }
        }
        public static string AddNewRow_ToolTip
        {
            get
            {
                return ResourceManager.GetString("AddNewRow_ToolTip", resourceCulture);
            }
        }
        public static string AllFiles
        {
            get
            {
                return ResourceManager.GetString("AllFiles", resourceCulture);
            }
        }
        public static string AppName
        {
            get
            {
                return ResourceManager.GetString("AppName", resourceCulture);
            }
        }
        public static string BorderRounding
        {
            get
            {
                return ResourceManager.GetString("BorderRounding", resourceCulture);
            }
        }
        public static string BorderShowHide_ToolTip
        {
            get
            {
                return ResourceManager.GetString("BorderShowHide_ToolTip", resourceCulture);
            }
        }
        public static string BorderThickness
        {
            get
            {
                return ResourceManager.GetString("BorderThickness", resourceCulture);
            }
        }
        public static string Calibrate_ToolTip
        {
            get
            {
                return ResourceManager.GetString("Calibrate_ToolTip", resourceCulture);
            }
        }
        public static string ChangeTheme_ToolTip
        {
            get
            {
                return ResourceManager.GetString("ChangeTheme_ToolTip", resourceCulture);
            }
        }
        public static string Click2Clipboard_ToolTip
        {
            get
            {
                return ResourceManager.GetString("Click2Clipboard_ToolTip", resourceCulture);
            }
        }
        public static string Click2Copy_ToolTip
        {
            get
            {
                return ResourceManager.GetString("Click2Copy_ToolTip", resourceCulture);
            }
        }
        public static string Click2NewCell
        {
            get
            {
                return ResourceManager.GetString("Click2NewCell", resourceCulture);
            }
        }
        public static string Click2SelectColumn
        {
            get
            {
                return ResourceManager.GetString("Click2SelectColumn", resourceCulture);
            }
        }
        public static string CloningItem_ToolTip
        {
            get
            {
                return ResourceManager.GetString("CloningItem_ToolTip", resourceCulture);
            }
        }
        public static string ContentPaddings
        {
            get
            {
                return ResourceManager.GetString("ContentPaddings", resourceCulture);
            }
        }
        public static string ContentPaddings_Header
        {
            get
            {
                return ResourceManager.GetString("ContentPaddings_Header", resourceCulture);
            }
        }
        public static string Copied
        {
            get
            {
                return ResourceManager.GetString("Copied", resourceCulture);
            }
        }
        public static string Copy
        {
            get
            {
                return ResourceManager.GetString("Copy", resourceCulture);
            }
        }
        public static string Copyright
        {
            get
            {
                return ResourceManager.GetString("Copyright", resourceCulture);
            }
        }
        public static string Cut
        {
            get
            {
                return ResourceManager.GetString("Cut", resourceCulture);
            }
        }
        public static string DeleteItem_ToolTip
        {
            get
            {
                return ResourceManager.GetString("DeleteItem_ToolTip", resourceCulture);
            }
        }
        public static string DeleteSelected
        {
            get
            {
                return ResourceManager.GetString("DeleteSelected", resourceCulture);
            }
        }
        public static string DeleteSelected_ToolTip
        {
            get
            {
                return ResourceManager.GetString("DeleteSelected_ToolTip", resourceCulture);
            }
        }
        public static string DeleteUnselected
        {
            get
            {
                return ResourceManager.GetString("DeleteUnselected", resourceCulture);
            }
        }
        public static string DeleteUnselected_ToolTip
        {
            get
            {
                return ResourceManager.GetString("DeleteUnselected_ToolTip", resourceCulture);
            }
        }
        public static string Duplicate_End
        {
            get
            {
                return ResourceManager.GetString("Duplicate_End", resourceCulture);
            }
        }
        public static string Duplicate_Message
        {
            get
            {
                return ResourceManager.GetString("Duplicate_Message", resourceCulture);
            }
        }
        public static string Duplicate_Nearby
        {
            get
            {
                return ResourceManager.GetString("Duplicate_Nearby", resourceCulture);
            }
        }
        public static string Duplicate_Title
        {
            get
            {
                return ResourceManager.GetString("Duplicate_Title", resourceCulture);
            }
        }
        public static string CylavioUrl
        {
            get
            {
                return ResourceManager.GetString("CylavioUrl", resourceCulture);
            }
        }
        public static string CylavioUrlContacts
        {
            get
            {
                return ResourceManager.GetString("CylavioUrlContacts", resourceCulture);
            }
        }
        public static string CylavioUrlGuide
        {
            get
            {
                return ResourceManager.GetString("CylavioUrlGuide", resourceCulture);
            }
        }
        public static string Error
        {
            get
            {
                return ResourceManager.GetString("Error", resourceCulture);
            }
        }
        public static string Excel_WindowTitle
        {
            get
            {
                return ResourceManager.GetString("Excel_WindowTitle", resourceCulture);
            }
        }
        public static string ExcelCell
        {
            get
            {
                return ResourceManager.GetString("ExcelCell", resourceCulture);
            }
        }
        public static string ExcelOpenFile
        {
            get
            {
                return ResourceManager.GetString("ExcelOpenFile", resourceCulture);
            }
        }
        public static string ExcelParam
        {
            get
            {
                return ResourceManager.GetString("ExcelParam", resourceCulture);
            }
        }
        public static string ExcelSheet
        {
            get
            {
                return ResourceManager.GetString("ExcelSheet", resourceCulture);
            }
        }
        public static string FileSelect
        {
            get
            {
                return ResourceManager.GetString("FileSelect", resourceCulture);
            }
        }
        public static string Fill
        {
            get
            {
                return ResourceManager.GetString("Fill", resourceCulture);
            }
        }
        public static string Fill_ToolTip
        {
            get
            {
                return ResourceManager.GetString("Fill_ToolTip", resourceCulture);
            }
        }
        public static string Font_ToolTip
        {
            get
            {
                return ResourceManager.GetString("Font_ToolTip", resourceCulture);
            }
        }
        public static string FontBold
        {
            get
            {
                return ResourceManager.GetString("FontBold", resourceCulture);
            }
        }
        public static string FontBold_ToolTip
        {
            get
            {
                return ResourceManager.GetString("FontBold_ToolTip", resourceCulture);
            }
        }
        public static string FontItalic
        {
            get
            {
                return ResourceManager.GetString("FontItalic", resourceCulture);
            }
        }
        public static string FontItalic_ToolTip
        {
            get
            {
                return ResourceManager.GetString("FontItalic_ToolTip", resourceCulture);
            }
        }
        public static string FontSize_ToolTip
        {
            get
            {
                return ResourceManager.GetString("FontSize_ToolTip", resourceCulture);
            }
        }
        public static string FontSizeDecrease_ToolTip
        {
            get
            {
                return ResourceManager.GetString("FontSizeDecrease_ToolTip", resourceCulture);
            }
        }
        public static string FontSizeIncrease_ToolTip
        {
            get
            {
                return ResourceManager.GetString("FontSizeIncrease_ToolTip", resourceCulture);
            }
        }
        public static string GapBetweenElements
        {
            get
            {
                return ResourceManager.GetString("GapBetweenElements", resourceCulture);
            }
        }
        public static string GapBetweenElements_ToolTip
        {
            get
            {
                return ResourceManager.GetString("GapBetweenElements_ToolTip", resourceCulture);
            }
        }
        public static string GenerateCode
        {
            get
            {
                return ResourceManager.GetString("GenerateCode", resourceCulture);
            }
        }
        public static string GenerateCode__ToolTip
        {
            get
            {
                return ResourceManager.GetString("GenerateCode__ToolTip", resourceCulture);
            }
        }
        public static string GenerateCode_Bar_ToolTip
        {
            get
            {
                return ResourceManager.GetString("GenerateCode_Bar_ToolTip", resourceCulture);
            }
        }
        public static string GenerateCode_DataMatrix_ToolTip
        {
            get
            {
                return ResourceManager.GetString("GenerateCode_DataMatrix_ToolTip", resourceCulture);
            }
        }
        public static string GoPrint
        {
            get
            {
                return ResourceManager.GetString("GoPrint", resourceCulture);
            }
        }
        public static string GoPrint_ToolTip
        {
            get
            {
                return ResourceManager.GetString("GoPrint_ToolTip", resourceCulture);
            }
        }
        public static string HeightOffset
        {
            get
            {
                return ResourceManager.GetString("HeightOffset", resourceCulture);
            }
        }
        public static string HeightOffset_ToolTip
        {
            get
            {
                return ResourceManager.GetString("HeightOffset_ToolTip", resourceCulture);
            }
        }
        public static string HotKey_Header
        {
            get
            {
                return ResourceManager.GetString("HotKey_Header", resourceCulture);
            }
        }
        public static string HotKey_WindowTitle
        {
            get
            {
                return ResourceManager.GetString("HotKey_WindowTitle", resourceCulture);
            }
        }
        public static string Images
        {
            get
            {
                return ResourceManager.GetString("Images", resourceCulture);
            }
        }
        public static string InsertIcon
        {
            get
            {
                return ResourceManager.GetString("InsertIcon", resourceCulture);
            }
        }
        public static string InvertSelection
        {
            get
            {
                return ResourceManager.GetString("InvertSelection", resourceCulture);
            }
        }
        public static string InvertSelection_ToolTip
        {
            get
            {
                return ResourceManager.GetString("InvertSelection_ToolTip", resourceCulture);
            }
        }
        public static string Klemme_ClearHint
        {
            get
            {
                return ResourceManager.GetString("Klemme_ClearHint", resourceCulture);
            }
        }
        public static string Klemme_Columns
        {
            get
            {
                return ResourceManager.GetString("Klemme_Columns", resourceCulture);
            }
        }
        public static string Klemme_Direction
        {
            get
            {
                return ResourceManager.GetString("Klemme_Direction", resourceCulture);
            }
        }
        public static string Klemme_Direction_Horizontal
        {
            get
            {
                return ResourceManager.GetString("Klemme_Direction_Horizontal", resourceCulture);
            }
        }
        public static string Klemme_Direction_Same
        {
            get
            {
                return ResourceManager.GetString("Klemme_Direction_Same", resourceCulture);
            }
        }
        public static string Klemme_Direction_SingleRow
        {
            get
            {
                return ResourceManager.GetString("Klemme_Direction_SingleRow", resourceCulture);
            }
        }
        public static string Klemme_Direction_Vertical
        {
            get
            {
                return ResourceManager.GetString("Klemme_Direction_Vertical", resourceCulture);
            }
        }
        public static string Klemme_FontSize
        {
            get
            {
                return ResourceManager.GetString("Klemme_FontSize", resourceCulture);
            }
        }
        public static string Klemme_Generate
        {
            get
            {
                return ResourceManager.GetString("Klemme_Generate", resourceCulture);
            }
        }
        public static string Klemme_Grid
        {
            get
            {
                return ResourceManager.GetString("Klemme_Grid", resourceCulture);
            }
        }
        public static string Klemme_Header
        {
            get
            {
                return ResourceManager.GetString("Klemme_Header", resourceCulture);
            }
        }
        public static string Klemme_IsBold
        {
            get
            {
                return ResourceManager.GetString("Klemme_IsBold", resourceCulture);
            }
        }
        public static string Klemme_Mirror
        {
            get
            {
                return ResourceManager.GetString("Klemme_Mirror", resourceCulture);
            }
        }
        public static string Klemme_Mirror_Both
        {
            get
            {
                return ResourceManager.GetString("Klemme_Mirror_Both", resourceCulture);
            }
        }
        public static string Klemme_Mirror_Horizontal
        {
            get
            {
                return ResourceManager.GetString("Klemme_Mirror_Horizontal", resourceCulture);
            }
        }
        public static string Klemme_Mirror_None
        {
            get
            {
                return ResourceManager.GetString("Klemme_Mirror_None", resourceCulture);
            }
        }
        public static string Klemme_Mirror_Vertical
        {
            get
            {
                return ResourceManager.GetString("Klemme_Mirror_Vertical", resourceCulture);
            }
        }
        public static string Klemme_NumberPadding
        {
            get
            {
                return ResourceManager.GetString("Klemme_NumberPadding", resourceCulture);
            }
        }
        public static string Klemme_NumberPadding_ToolTip
        {
            get
            {
                return ResourceManager.GetString("Klemme_NumberPadding_ToolTip", resourceCulture);
            }
        }
        public static string Klemme_Prefix
        {
            get
            {
                return ResourceManager.GetString("Klemme_Prefix", resourceCulture);
            }
        }
        public static string Klemme_Reset
        {
            get
            {
                return ResourceManager.GetString("Klemme_Reset", resourceCulture);
            }
        }
        public static string Klemme_Rotate
        {
            get
            {
                return ResourceManager.GetString("Klemme_Rotate", resourceCulture);
            }
        }
        public static string Klemme_Rotate_0
        {
            get
            {
                return ResourceManager.GetString("Klemme_Rotate_0", resourceCulture);
            }
        }
        public static string Klemme_Rotate_180
        {
            get
            {
                return ResourceManager.GetString("Klemme_Rotate_180", resourceCulture);
            }
        }
        public static string Klemme_Rotate_270
        {
            get
            {
                return ResourceManager.GetString("Klemme_Rotate_270", resourceCulture);
            }
        }
        public static string Klemme_Rotate_90
        {
            get
            {
                return ResourceManager.GetString("Klemme_Rotate_90", resourceCulture);
            }
        }
        public static string Klemme_Rows
        {
            get
            {
                return ResourceManager.GetString("Klemme_Rows", resourceCulture);
            }
        }
        public static string Klemme_StartNumber
        {
            get
            {
                return ResourceManager.GetString("Klemme_StartNumber", resourceCulture);
            }
        }
        public static string Klemme_Step
        {
            get
            {
                return ResourceManager.GetString("Klemme_Step", resourceCulture);
            }
        }
        public static string Klemme_Suffix
        {
            get
            {
                return ResourceManager.GetString("Klemme_Suffix", resourceCulture);
            }
        }
        public static string Klemme_Summary
        {
            get
            {
                return ResourceManager.GetString("Klemme_Summary", resourceCulture);
            }
        }
        public static string Klemme_Summary_Repeats
        {
            get
            {
                return ResourceManager.GetString("Klemme_Summary_Repeats", resourceCulture);
            }
        }
        public static string LeftTab_Graphic
        {
            get
            {
                return ResourceManager.GetString("LeftTab_Graphic", resourceCulture);
            }
        }
        public static string LeftTab_Graphic_ToolTip
        {
            get
            {
                return ResourceManager.GetString("LeftTab_Graphic_ToolTip", resourceCulture);
            }
        }
        public static string LeftTab_KlemmeGenerator
        {
            get
            {
                return ResourceManager.GetString("LeftTab_KlemmeGenerator", resourceCulture);
            }
        }
        public static string LeftTab_KlemmeGenerator_ToolTip
        {
            get
            {
                return ResourceManager.GetString("LeftTab_KlemmeGenerator_ToolTip", resourceCulture);
            }
        }
        public static string LeftTab_WorkExcel
        {
            get
            {
                return ResourceManager.GetString("LeftTab_WorkExcel", resourceCulture);
            }
        }
        public static string LeftTab_WorkExcel_ToolTip
        {
            get
            {
                return ResourceManager.GetString("LeftTab_WorkExcel_ToolTip", resourceCulture);
            }
        }
        public static string Length
        {
            get
            {
                return ResourceManager.GetString("Length", resourceCulture);
            }
        }
        public static string ManualSelectionMode
        {
            get
            {
                return ResourceManager.GetString("ManualSelectionMode", resourceCulture);
            }
        }
        public static string ManualSelectionMode_ToolTip
        {
            get
            {
                return ResourceManager.GetString("ManualSelectionMode_ToolTip", resourceCulture);
            }
        }
        public static string Media
        {
            get
            {
                return ResourceManager.GetString("Media", resourceCulture);
            }
        }
        public static string Menu2Print
        {
            get
            {
                return ResourceManager.GetString("Menu2Print", resourceCulture);
            }
        }
        public static string MenuAbout
        {
            get
            {
                return ResourceManager.GetString("MenuAbout", resourceCulture);
            }
        }
        public static string MenuEdit
        {
            get
            {
                return ResourceManager.GetString("MenuEdit", resourceCulture);
            }
        }
        public static string MenuFile
        {
            get
            {
                return ResourceManager.GetString("MenuFile", resourceCulture);
            }
        }
        public static string MenuHelp
        {
            get
            {
                return ResourceManager.GetString("MenuHelp", resourceCulture);
            }
        }
        public static string MenuHotKeys
        {
            get
            {
                return ResourceManager.GetString("MenuHotKeys", resourceCulture);
            }
        }
        public static string MenuInformation
        {
            get
            {
                return ResourceManager.GetString("MenuInformation", resourceCulture);
            }
        }
        public static string MenuNewProject
        {
            get
            {
                return ResourceManager.GetString("MenuNewProject", resourceCulture);
            }
        }
        public static string MenuOpenProject
        {
            get
            {
                return ResourceManager.GetString("MenuOpenProject", resourceCulture);
            }
        }
        public static string MenuRedo
        {
            get
            {
                return ResourceManager.GetString("MenuRedo", resourceCulture);
            }
        }
        public static string MenuSave
        {
            get
            {
                return ResourceManager.GetString("MenuSave", resourceCulture);
            }
        }
        public static string MenuSaveAs
        {
            get
            {
                return ResourceManager.GetString("MenuSaveAs", resourceCulture);
            }
        }
        public static string MenuUndo
        {
            get
            {
                return ResourceManager.GetString("MenuUndo", resourceCulture);
            }
        }
        public static string MenuUpdates
        {
            get
            {
                return ResourceManager.GetString("MenuUpdates", resourceCulture);
            }
        }
        public static string MenuUserGuide
        {
            get
            {
                return ResourceManager.GetString("MenuUserGuide", resourceCulture);
            }
        }
        public static string MultiSelection_Format
        {
            get
            {
                return ResourceManager.GetString("MultiSelection_Format", resourceCulture);
            }
        }
        public static string NewElement
        {
            get
            {
                return ResourceManager.GetString("NewElement", resourceCulture);
            }
        }
        public static string NewElement_Description
        {
            get
            {
                return ResourceManager.GetString("NewElement_Description", resourceCulture);
            }
        }
        public static string NewElement_ToolTip
        {
            get
            {
                return ResourceManager.GetString("NewElement_ToolTip", resourceCulture);
            }
        }
        public static string NewProject
        {
            get
            {
                return ResourceManager.GetString("NewProject", resourceCulture);
            }
        }
        public static string NewProject_Description
        {
            get
            {
                return ResourceManager.GetString("NewProject_Description", resourceCulture);
            }
        }
        public static string NewProject_ToolTip
        {
            get
            {
                return ResourceManager.GetString("NewProject_ToolTip", resourceCulture);
            }
        }
        public static string NumberOfCount
        {
            get
            {
                return ResourceManager.GetString("NumberOfCount", resourceCulture);
            }
        }
        public static string OffsetSize
        {
            get
            {
                return ResourceManager.GetString("OffsetSize", resourceCulture);
            }
        }
        public static string OffsetStep_1mm
        {
            get
            {
                return ResourceManager.GetString("OffsetStep_1mm", resourceCulture);
            }
        }
        public static string OpenProject
        {
            get
            {
                return ResourceManager.GetString("OpenProject", resourceCulture);
            }
        }
        public static string OpenProject_Sub
        {
            get
            {
                return ResourceManager.GetString("OpenProject_Sub", resourceCulture);
            }
        }
        public static string OpenProject_ToolTip
        {
            get
            {
                return ResourceManager.GetString("OpenProject_ToolTip", resourceCulture);
            }
        }
        public static string OrientationChange_ToolTip
        {
            get
            {
                return ResourceManager.GetString("OrientationChange_ToolTip", resourceCulture);
            }
        }
        public static string PaperType_0
        {
            get
            {
                return ResourceManager.GetString("PaperType_0", resourceCulture);
            }
        }
        public static string PaperType_1
        {
            get
            {
                return ResourceManager.GetString("PaperType_1", resourceCulture);
            }
        }
        public static string ParamDel_ToolTip
        {
            get
            {
                return ResourceManager.GetString("ParamDel_ToolTip", resourceCulture);
            }
        }
        public static string Paste
        {
            get
            {
                return ResourceManager.GetString("Paste", resourceCulture);
            }
        }
        public static string Prepare2Printing
        {
            get
            {
                return ResourceManager.GetString("Prepare2Printing", resourceCulture);
            }
        }
        public static string PrintBrightness
        {
            get
            {
                return ResourceManager.GetString("PrintBrightness", resourceCulture);
            }
        }
        public static string PrintCount_Label
        {
            get
            {
                return ResourceManager.GetString("PrintCount_Label", resourceCulture);
            }
        }
        public static string Printer
        {
            get
            {
                return ResourceManager.GetString("Printer", resourceCulture);
            }
        }
        public static string PrintSpeed
        {
            get
            {
                return ResourceManager.GetString("PrintSpeed", resourceCulture);
            }
        }
        public static string PrintTotalLength_Label
        {
            get
            {
                return ResourceManager.GetString("PrintTotalLength_Label", resourceCulture);
            }
        }
        public static string Project
        {
            get
            {
                return ResourceManager.GetString("Project", resourceCulture);
            }
        }
        public static string Save_Description
        {
            get
            {
                return ResourceManager.GetString("Save_Description", resourceCulture);
            }
        }
        public static string Save_ToolTip
        {
            get
            {
                return ResourceManager.GetString("Save_ToolTip", resourceCulture);
            }
        }
        public static string SaveConfirmation_Cancel
        {
            get
            {
                return ResourceManager.GetString("SaveConfirmation_Cancel", resourceCulture);
            }
        }
        public static string SaveConfirmation_Message
        {
            get
            {
                return ResourceManager.GetString("SaveConfirmation_Message", resourceCulture);
            }
        }
        public static string SaveConfirmation_No
        {
            get
            {
                return ResourceManager.GetString("SaveConfirmation_No", resourceCulture);
            }
        }
        public static string SaveConfirmation_Title
        {
            get
            {
                return ResourceManager.GetString("SaveConfirmation_Title", resourceCulture);
            }
        }
        public static string SaveConfirmation_Yes
        {
            get
            {
                return ResourceManager.GetString("SaveConfirmation_Yes", resourceCulture);
            }
        }
        public static string SaveProject
        {
            get
            {
                return ResourceManager.GetString("SaveProject", resourceCulture);
            }
        }
        public static string Search4Printers
        {
            get
            {
                return ResourceManager.GetString("Search4Printers", resourceCulture);
            }
        }
        public static string SectionLength
        {
            get
            {
                return ResourceManager.GetString("SectionLength", resourceCulture);
            }
        }
        public static string SectionOffset
        {
            get
            {
                return ResourceManager.GetString("SectionOffset", resourceCulture);
            }
        }
        public static string SectionPrint
        {
            get
            {
                return ResourceManager.GetString("SectionPrint", resourceCulture);
            }
        }
        public static string SelectAll
        {
            get
            {
                return ResourceManager.GetString("SelectAll", resourceCulture);
            }
        }
        public static string Hotkey_ToggleSelection
        {
            get
            {
                return ResourceManager.GetString("Hotkey_ToggleSelection", resourceCulture);
            }
        }
        public static string Hotkey_RangeSelection
        {
            get
            {
                return ResourceManager.GetString("Hotkey_RangeSelection", resourceCulture);
            }
        }
        public static string SelectAll_ToolTip
        {
            get
            {
                return ResourceManager.GetString("SelectAll_ToolTip", resourceCulture);
            }
        }
        public static string SelectCell_Placeholder
        {
            get
            {
                return ResourceManager.GetString("SelectCell_Placeholder", resourceCulture);
            }
        }
        public static string Selected
        {
            get
            {
                return ResourceManager.GetString("Selected", resourceCulture);
            }
        }
        public static string SelectImage
        {
            get
            {
                return ResourceManager.GetString("SelectImage", resourceCulture);
            }
        }
        public static string SelectItem_ToolTip
        {
            get
            {
                return ResourceManager.GetString("SelectItem_ToolTip", resourceCulture);
            }
        }
        public static string StackCount_Label
        {
            get
            {
                return ResourceManager.GetString("StackCount_Label", resourceCulture);
            }
        }
        public static string TabExcel
        {
            get
            {
                return ResourceManager.GetString("TabExcel", resourceCulture);
            }
        }
        public static string TabGraphic
        {
            get
            {
                return ResourceManager.GetString("TabGraphic", resourceCulture);
            }
        }
        public static string TabKlemme
        {
            get
            {
                return ResourceManager.GetString("TabKlemme", resourceCulture);
            }
        }
        public static string TapeType
        {
            get
            {
                return ResourceManager.GetString("TapeType", resourceCulture);
            }
        }
        public static string TapeWidth
        {
            get
            {
                return ResourceManager.GetString("TapeWidth", resourceCulture);
            }
        }
        public static string TextAlignCenter_ToolTip
        {
            get
            {
                return ResourceManager.GetString("TextAlignCenter_ToolTip", resourceCulture);
            }
        }
        public static string TextAlignLeft_ToolTip
        {
            get
            {
                return ResourceManager.GetString("TextAlignLeft_ToolTip", resourceCulture);
            }
        }
        public static string TextAlignRight_ToolTip
        {
            get
            {
                return ResourceManager.GetString("TextAlignRight_ToolTip", resourceCulture);
            }
        }
        public static string TextRotate_ToolTip
        {
            get
            {
                return ResourceManager.GetString("TextRotate_ToolTip", resourceCulture);
            }
        }
        public static string TotalLength_Label
        {
            get
            {
                return ResourceManager.GetString("TotalLength_Label", resourceCulture);
            }
        }
        public static string TotalLengthElements
        {
            get
            {
                return ResourceManager.GetString("TotalLengthElements", resourceCulture);
            }
        }
        public static string TotalLengthElements_ToolTip
        {
            get
            {
                return ResourceManager.GetString("TotalLengthElements_ToolTip", resourceCulture);
            }
        }
        public static string Update_WindowTitle
        {
            get
            {
                return ResourceManager.GetString("Update_WindowTitle", resourceCulture);
            }
        }
        public static string UpdateAfter
        {
            get
            {
                return ResourceManager.GetString("UpdateAfter", resourceCulture);
            }
        }
        public static string UpdateCheck
        {
            get
            {
                return ResourceManager.GetString("UpdateCheck", resourceCulture);
            }
        }
        public static string UpdateCheck_ToolTip
        {
            get
            {
                return ResourceManager.GetString("UpdateCheck_ToolTip", resourceCulture);
            }
        }
        public static string UpdateChecking
        {
            get
            {
                return ResourceManager.GetString("UpdateChecking", resourceCulture);
            }
        }
        public static string UpdateDownloading
        {
            get
            {
                return ResourceManager.GetString("UpdateDownloading", resourceCulture);
            }
        }
        public static string UpdateInstall
        {
            get
            {
                return ResourceManager.GetString("UpdateInstall", resourceCulture);
            }
        }
        public static string UpdateInstall_ToolTip
        {
            get
            {
                return ResourceManager.GetString("UpdateInstall_ToolTip", resourceCulture);
            }
        }
        public static string UpdateStatusMessage_Connecting
        {
            get
            {
                return ResourceManager.GetString("UpdateStatusMessage_Connecting", resourceCulture);
            }
        }
        public static string UpdateStatusMessage_ConnectionError
        {
            get
            {
                return ResourceManager.GetString("UpdateStatusMessage_ConnectionError", resourceCulture);
            }
        }
        public static string UpdateStatusMessage_Downloading
        {
            get
            {
                return ResourceManager.GetString("UpdateStatusMessage_Downloading", resourceCulture);
            }
        }
        public static string UpdateStatusMessage_DownloadingError
        {
            get
            {
                return ResourceManager.GetString("UpdateStatusMessage_DownloadingError", resourceCulture);
            }
        }
        public static string UpdateStatusMessage_Error
        {
            get
            {
                return ResourceManager.GetString("UpdateStatusMessage_Error", resourceCulture);
            }
        }
        public static string UpdateStatusMessage_FileNotFound
        {
            get
            {
                return ResourceManager.GetString("UpdateStatusMessage_FileNotFound", resourceCulture);
            }
        }
        public static string UpdateStatusMessage_Installing
        {
            get
            {
                return ResourceManager.GetString("UpdateStatusMessage_Installing", resourceCulture);
            }
        }
        public static string UpdateStatusMessage_LastAlready
        {
            get
            {
                return ResourceManager.GetString("UpdateStatusMessage_LastAlready", resourceCulture);
            }
        }
        public static string UpdateStatusMessage_Ready
        {
            get
            {
                return ResourceManager.GetString("UpdateStatusMessage_Ready", resourceCulture);
            }
        }
        public static string UpdateStatusMessage_Starting
        {
            get
            {
                return ResourceManager.GetString("UpdateStatusMessage_Starting", resourceCulture);
            }
        }
        public static string UpdateStatusMessage_UpdateReady
        {
            get
            {
                return ResourceManager.GetString("UpdateStatusMessage_UpdateReady", resourceCulture);
            }
        }
        public static string UseFirstAsTemplate
        {
            get
            {
                return ResourceManager.GetString("UseFirstAsTemplate", resourceCulture);
            }
        }
        public static string Version
        {
            get
            {
                return ResourceManager.GetString("Version", resourceCulture);
            }
        }
        public static string Version_Default
        {
            get
            {
                return ResourceManager.GetString("Version_Default", resourceCulture);
            }
        }
        public static string VerticalAlign_ToolTip
        {
            get
            {
                return ResourceManager.GetString("VerticalAlign_ToolTip", resourceCulture);
            }
        }
        public static string VisitWebsite
        {
            get
            {
                return ResourceManager.GetString("VisitWebsite", resourceCulture);
            }
        }
        public static string WidthOffset
        {
            get
            {
                return ResourceManager.GetString("WidthOffset", resourceCulture);
            }
        }
        public static string WidthOffset_ToolTip
        {
            get
            {
                return ResourceManager.GetString("WidthOffset_ToolTip", resourceCulture);
            }
        }
        public static string WorkWithExcel
        {
            get
            {
                return ResourceManager.GetString("WorkWithExcel", resourceCulture);
            }
        }
        public static string WorkWithTemplate
        {
            get
            {
                return ResourceManager.GetString("WorkWithTemplate", resourceCulture);
            }
        }
        public static string Zoom_ToolTip
        {
            get
            {
                return ResourceManager.GetString("Zoom_ToolTip", resourceCulture);
            }
        }
        public static string ZoomIn_ToolTip
        {
            get
            {
                return ResourceManager.GetString("ZoomIn_ToolTip", resourceCulture);
            }
        }
        public static string ZoomOut_ToolTip
        {
            get
            {
                return ResourceManager.GetString("ZoomOut_ToolTip", resourceCulture);
            }
        }
        public static string ZoomReset_ToolTip
        {
            get
            {
                return ResourceManager.GetString("ZoomReset_ToolTip", resourceCulture);
            }
        }
    }
}
