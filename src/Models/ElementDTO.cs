/*
 * Carries an element's height values and sections; Sections starts empty, SectionsCount may be
 * null.
 */
namespace MultiTables.Models
{
	public class ElementDTO
    {
        public double HeightRatio { get; set; }
        public double Height { get; set; }
        public List<SectionDTO> Sections { get; set; } = new List<SectionDTO>();
        public int? SectionsCount { get; set; }
	}
}
