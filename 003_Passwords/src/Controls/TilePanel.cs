/*
 * A WPF panel that lays its children out as tiles of TileWidth by TileHeight, filling each column
 * from top to bottom before moving right, with at most five columns. MeasureOverride works out how
 * many columns fit in the offered width and asks for enough height for the resulting rows.
 * ArrangeOverride works out the column count again from the final size. When every child fits in
 * one column's height, it uses a single column that spans the full width. TileWidth and TileHeight
 * default to 200 and 26 and drive both passes.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Passwords.Controls
{
    public class TilePanel : Panel
    {
        private const int MAX_TILES = 5;

        public static readonly DependencyProperty TileWidthProperty = DependencyProperty.Register("TileWidth", typeof(double), typeof(TilePanel), new UIPropertyMetadata(200D));
        public static readonly DependencyProperty TileHeightProperty = DependencyProperty.Register("TileHeight", typeof(double), typeof(TilePanel), new UIPropertyMetadata(26D));

        static TilePanel()
        {
            // Makes WPF look up the default theme style under the TilePanel type rather than the
            // Panel type.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(TilePanel), new FrameworkPropertyMetadata(typeof(TilePanel)));
        }

        public double TileWidth
        {
            get { return (double)GetValue(TileWidthProperty); }
            set { SetValue(TileWidthProperty, value); }
        }

        public double TileHeight
        {
            get { return (double)GetValue(TileHeightProperty); }
            set { SetValue(TileHeightProperty, value); }
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            int count = this.Children.Count;

            // Force at least one column, even if there's no children, so that we get a proper sizing.
            int column = Math.Max(1, (int)(availableSize.Width / this.TileWidth));
            // Max 5 columns.
            if (column > MAX_TILES)
                column = MAX_TILES;
            // Ceiling division: 7 children in 3 columns gives (7+2)/3 = 3 rows, and 0 children
            // gives 0 rows and a desired height of 0.
            int rows = (count + column - 1) / column;

            double desiredHeight = this.TileHeight * rows;
            double width = availableSize.Width;
            // A parent that scrolls can offer infinite width, and reporting that would be invalid,
            // so the width of the tile columns decides instead.
            if (Double.IsInfinity(width))
                width = 0;

            // Asks for at least the whole available width, so the panel stretches rather than
            // shrinking to its tiles.
            double desiredWidth = Math.Max(this.TileWidth * column, width);
            return new Size(desiredWidth, desiredHeight);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            int count = this.Children.Count;
            int rowsOnPage = (int)(finalSize.Height / this.TileHeight);
            // If the rows that fit on the page hold every child, one column is enough. For
            // example, a height of 130 with TileHeight 26 fits 5 rows, so 4 children get a single
            // column.
            int columnsOnPage = (rowsOnPage >= count) ? 1 : Math.Max(1, (int)(finalSize.Width / this.TileWidth));
            if (columnsOnPage > MAX_TILES)
                columnsOnPage = MAX_TILES;
            int rows = (count + columnsOnPage - 1) / columnsOnPage;
            int column = 0;
            double tileWidth = this.TileWidth;
            double tileHeight = this.TileHeight;
            double y = 0;
            double maxY = finalSize.Height;

            if (columnsOnPage == 1)
            {
                // A lone column takes the full final width instead of TileWidth.
                tileWidth = finalSize.Width;
            }

            foreach (UIElement child in this.Children)
            {
                Rect rect = new Rect(column * tileWidth, y, tileWidth, tileHeight);
                child.Arrange(rect);
                y = y + tileHeight;
                // Moves to the next column when another tile would no longer fit below maxY, so
                // the layout is column-major.
                if ((y + tileHeight) > maxY)
                {
                    column++;
                    y = 0;
                }
            }

            double desiredHeight = tileHeight * rows;
            double desiredWidth = Math.Max(this.TileWidth * columnsOnPage, finalSize.Width);
            return new Size(desiredWidth, desiredHeight);
        }
    }
}
