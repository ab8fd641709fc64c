namespace MIRONO.Infrastructure.Interfaces
{
    /// <summary>
    /// A row and column pair, as the EO boards map an analyte's wells onto their LED grid.
    /// </summary>
    public class XfePoint2D : IXfePoint2D
    {
        public XfePoint2D(int row, int column)
        {
            Row = row;
            Column = column;
        }

        public int Row { get; private set; }

        public int Column { get; private set; }
    }
}
