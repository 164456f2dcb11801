/*
 * Two plain holders: one ties a DataRow and column name to a line-feed flag and an optional title
 * column, and the other pairs a column name with its earlier value.
 */
using System.Data;

namespace PridaRen.Pelsanex
{
    public class PolyGridCopyCell
    {
        /// <summary>
        /// Only this field stays writable after construction.
        /// </summary>
        public bool LineFeed;
        public readonly DataRow Dr;
        public readonly string Field;
        public readonly string? TitleColumn;

        public PolyGridCopyCell(bool linefeed, DataRow dr, string field, string? titleColumn)
        {
            LineFeed = linefeed;
            Dr = dr;
            Field = field;
            TitleColumn = titleColumn;
        }
    }

    internal class UndoRedo
    {
        public readonly string Field;
        public readonly object OldValue;

        public UndoRedo(string field, object oldValue)
        {
            Field = field;
            OldValue = oldValue;
        }
    }
}
