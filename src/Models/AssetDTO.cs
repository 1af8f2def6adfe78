/*
 * Pairs a string Id with string Data; both default to empty.
 */
namespace MultiTables.Models

{
	public class AssetDTO
	{
		public string Id { get; set; } = "";
		public string Data { get; set; } = "";
	}
}
