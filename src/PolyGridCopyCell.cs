/*
 * Groups a data row, field name, title column and line-feed flag; only the flag can change after
 * construction.
 */
using System.Data;

public class PolyGridCopyCell
{
	public bool LineFeed;
	public readonly DataRow Dr;
	public readonly string Field;
	public readonly string TitleColumn;

	public PolyGridCopyCell(bool linefeed, DataRow dr, string field, string titleColumn)
	{
		LineFeed = linefeed;
		Dr = dr;
		Field = field;
		TitleColumn = titleColumn;
	}
}
