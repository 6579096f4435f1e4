namespace TORVITRO
{
	/// <summary>
	/// The cell of a grid view: first column and row, and how many of each it spans
	/// </summary>
	public class GGGridPosition
	{
		public int Column { get; }
		public int Row { get; }
		public int ColumnSpan { get; }
		public int RowSpan { get; }

		public GGGridPosition(int column, int row, int columnSpan, int rowSpan)
		{
			Column = column;
			Row = row;
			ColumnSpan = columnSpan;
			RowSpan = rowSpan;
		}
	}
}
