namespace ZalroTra.GuiTest.Controls
{
    using System.Collections;
    using System.Drawing;

    /// <summary>
    /// Row-major grid of taken/free flags, one bit per cell.
    /// </summary>
    internal sealed class TakenSpotsReferenceHolder
    {
        private readonly BitArray spotsTaken;

        public TakenSpotsReferenceHolder(int rows, int columns)
        {
            this.Height = rows;
            this.Width = columns;
            // rows * columns bits, e.g. 3 rows by 4 columns gives 12 bits.
            this.spotsTaken = new BitArray(rows * columns);
        }

        public int Height { get; }

        public int Width { get; }

        /// <summary>
        /// Returns a specified location's state
        /// </summary>
        /// <param name="i">The row</param>
        /// <param name="j">The column</param>
        /// <value>
        /// True if a location is taken, false if a location is free.
        /// </value>
        public bool this[int i, int j]
        {
            // No bounds check of its own: a column index beyond Width wraps into the next row,
            // e.g. [0,4] on a 4-wide grid is cell [1,0]; only the total BitArray length is
            // checked.
            get => this.spotsTaken[(i * this.Width) + j];
            set => this.spotsTaken[(i * this.Width) + j] = value;
        }

        /// <summary>
        /// Fills the area with the given value
        /// </summary>
        /// <param name="value">if set to <c>true</c> the locations are considered taken.</param>
        /// <param name="row">The top row.</param>
        /// <param name="column">The leftmost column.</param>
        /// <param name="width">The width of the area.</param>
        /// <param name="height">The height of the area.</param>
        public void Fill(bool value, int row, int column, int width, int height)
        {
            // Clipping to the grid means an area partly or wholly outside the grid fills only its
            // overlap, and nothing when there is none.
            var zone = new Rectangle(0, 0, this.Width, this.Height);
            // Rectangle takes x then y, so column comes before row here.
            var intersect = new Rectangle(column, row, width, height);
            zone.Intersect(intersect);
            for (var i = zone.Top; i < zone.Bottom; ++i)
            {
                for (var j = zone.Left; j < zone.Right; ++j)
                {
                    this[i, j] = value;
                }
            }
        }

        /// <summary>
        /// Marks all locations as available.
        /// </summary>
        public void Reset()
        {
            this.spotsTaken.SetAll(false);
        }
    }
}
