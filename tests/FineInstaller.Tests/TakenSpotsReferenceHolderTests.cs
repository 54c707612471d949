/*
 * Tests TakenSpotsReferenceHolder as a 3-row by 4-column grid of flags indexed [row, column].
 */
using Xunit;
using ZalroTra.GuiTest.Controls;

namespace FineInstaller.Tests
{
    public class TakenSpotsReferenceHolderTests
    {
        [Fact]
        public void FillTakesOnlyTheOverlapAndResetFreesAll()
        {
            var spots = new TakenSpotsReferenceHolder(3, 4);

            // The fill starts at row 1, column 2 and reaches past the grid; only rows 1–2 and
            // columns 2–3 must become taken.
            spots.Fill(true, 1, 2, 5, 5);

            for (int row = 0; row < 3; row++)
            {
                for (int column = 0; column < 4; column++)
                {
                    Assert.Equal(row >= 1 && column >= 2, spots[row, column]);
                }
            }
            spots.Reset();
            Assert.False(spots[2, 3]);
        }

        [Fact]
        public void ColumnPastTheWidthWrapsToTheNextRow()
        {
            var spots = new TakenSpotsReferenceHolder(3, 4);

            // Column 4 is one past the last column, and it is expected to land on row 1, column 0.
            spots[0, 4] = true;

            Assert.True(spots[1, 0]);
        }
    }
}
