/*
 * Maps a package path to another path; MapPath always returns null.
 */
namespace Api;

/// <summary>
///     Ánh xạ đường dẫn gói sang một đường dẫn khác; hiện không ánh xạ gì.
/// </summary>
internal static class PathMapper
{
	public static string MapPath(string path)
	{
		return null;
	}
}
