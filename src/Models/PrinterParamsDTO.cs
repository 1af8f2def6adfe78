/*
 * Groups integer printer settings with starting defaults; Darkness, Speed, Copies and Gap are
 * nullable, so each can hold no value.
 */
namespace MultiTables.Models
{
	public class PrinterParamsDTO
	{
		public int? Darkness { get; set; } = 15;
		public int PosX { get; set; }
		public int PosY { get; set; }
		public int HeightOffset { get; set; }
		public int WidthOffset { get; set; }
		public int? Speed { get; set; } = 2;
		public int PageNo { get; set; } = 1;
		public int? Copies { get; set; } = 1;
		public int PaperMode { get; set; } = 1;
		public int? Gap { get; set; } = 0;
		public int Rotate { get; set; } = 90;
	}
}
