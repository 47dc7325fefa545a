/*
 * Holds a three-part version number: major, minor and release as integers.
 */
namespace Common.Models
{
	public class Version
	{
		public int MajorVersion { get; set; }
		public int MinorVersion { get; set; }
		public int ReleaseVersion { get; set; }
	}
}
