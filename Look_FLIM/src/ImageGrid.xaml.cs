/*
 * Lays out any number of ImageDisplayControl children in a near-square grid inside imageGrid and
 * keeps them in step with each other. Settings such as cursor size, scroll offsets and
 * fit-to-window are pushed to the children present when they are set. The mouse handlers hooked up
 * in Add copy one child's mouse position onto the others. Rearrange recomputes rows and columns
 * when a child is added, fit-to-window changes or the grid is resized, and every loop casts each
 * child to ImageDisplayControl.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace Look_FLIM
{
    /// <summary>
    /// Interaction logic for ImageGrid.xaml
    /// </summary>
    public partial class ImageGrid : UserControl
    {
        int nCursorSize;
        public int CursorSize
        {
            get
            {
                return nCursorSize;
            }
            set
            {
                nCursorSize = value;
                // Only the children present now receive the value; Add does not apply the stored
                // size to controls added later.
                foreach (ImageDisplayControl idc in imageGrid.Children)
                {
                    idc.CursorSize = nCursorSize;
                }
            }
        }

        public ImageDisplayControl FirstChild
        {
            get
            {
                // Returns null when the grid is empty, so callers must check before using the
                // result.
                if (imageGrid.Children == null || imageGrid.Children.Count == 0)
                    return null;
                return (ImageDisplayControl)imageGrid.Children[0];
            }
        }

        /// <summary>
        /// Write-only and not stored: the value goes to the current children only, and later
        /// children keep their own offset.
        /// </summary>
        public double VerticalOffset
        {
            set
            {
                foreach (ImageDisplayControl idc in imageGrid.Children)
                {
                    idc.VerticalOffset = value;
                }
            }
        }

        public double HorizontalOffset
        {
            set
            {
                foreach (ImageDisplayControl idc in imageGrid.Children)
                {
                    idc.HorizontalOffset = value;
                }
            }
        }

        bool bFitToWindow = false;
        public bool FitToWindow
        {
            get
            {
                return bFitToWindow;
            }
            set
            {
                bFitToWindow = value;
                foreach (ImageDisplayControl idc in imageGrid.Children)
                    idc.FitToWindow = bFitToWindow;
                // Layout is recomputed after the children change their fit mode.
                Rearrange();
            }
        }

        public ImageGrid()
        {
            InitializeComponent();
        }

        public int Add(ImageDisplayControl idc)
        {
            // These subscriptions let a move in one image drive the cursor shown in all the
            // others.
            idc.ImageMouseMove += Image_MouseMove;
            idc.ImageMouseLeave += Image_MouseLeave;

            // The returned index is the child's position in Children, which is also its order in
            // the row-by-row cell fill done by Rearrange.
            int index = imageGrid.Children.Add(idc);
            Rearrange();

            return index;
        }

        public int Count
        {
            get
            {
                if (imageGrid.Children == null)
                    return 0;
                else
                    return imageGrid.Children.Count;
            }
        }

        public void Clear()
        {
            // Row and column definitions are not reset here; they stay until the next Rearrange.
            imageGrid.Children.Clear();
        }

        private void Rearrange()
        {
            double nr = 1;
            double nc = 1;
            int childrenCount = imageGrid.Children.Count;

            if (childrenCount > 1)
            {
                // Side length of a square cell if the area were split evenly. For 800x600 with 5
                // children, size is the square root of 96000, about 309.8; height is smaller, so
                // nr = Round(1.94) = 2 and nc = Ceiling(2.5) = 3.
                double size = Math.Sqrt(imageGrid.ActualWidth * imageGrid.ActualHeight / childrenCount);

                // The shorter side is rounded and the other count is taken as a ceiling, so nr
                // times nc is always at least childrenCount.
                if (imageGrid.ActualHeight < imageGrid.ActualWidth)
                {
                    nr = Math.Round(imageGrid.ActualHeight / size);
                    // Before the first layout pass, ActualWidth and ActualHeight can be zero,
                    // which makes size zero and the division NaN or tiny. Clamping to 1 keeps at
                    // least one row or column; NaN fails every comparison, hence the negation.
                    if (!(nr >= 1))
                        nr = 1;
                    nc = Math.Ceiling(childrenCount / nr);
                }
                else
                {
                    nc = Math.Round(imageGrid.ActualWidth / size);
                    if (!(nc >= 1))
                        nc = 1;
                    nr = Math.Ceiling(childrenCount / nc);
                }
            }

            imageGrid.ColumnDefinitions.Clear();
            // nc and nr hold whole numbers, so comparing the int counter against them adds exactly
            // that many definitions.
            for (int i = 0; i < nc; i++)
                imageGrid.ColumnDefinitions.Add(new ColumnDefinition());

            imageGrid.RowDefinitions.Clear();
            for (int i = 0; i < nr; i++)
                imageGrid.RowDefinitions.Add(new RowDefinition());

            int column = 0;
            int row = 0;
            // Cells are filled left to right, then top to bottom, in Children order.
            foreach (ImageDisplayControl idc in imageGrid.Children)
            {
                Grid.SetColumn(idc, column);
                Grid.SetRow(idc, row);
                column++;
                if (column >= nc)
                {
                    column = 0;
                    row++;
                }
            }
        }

        public void Redraw()
        {
            foreach (ImageDisplayControl idc in imageGrid.Children)
            {
                idc.Redraw();
                idc.DrawHistogram();
            }
        }

        private void Image_MouseMove(object sender, MouseEventArgs e)
        {
            ImageDisplayControl idcSender = sender as ImageDisplayControl;
            // With no cursor position on the sender, the other images are left unchanged.
            if (idcSender.CursorPosition == null)
                return;
            foreach (ImageDisplayControl idc in imageGrid.Children)
            {
                if (idc != idcSender)
                {
                    // When either the sender or the target is a phasor plot, the target's cursor
                    // is hidden and its position cleared instead of copied.
                    if ((idcSender.ImageType == ImageTools.ImageType.PhasorPlot) || (idc.ImageType == ImageTools.ImageType.PhasorPlot))
                    {
                        idc.MousePosition = null;
                        idc.CursorVisible = false;
                    }
                    else
                    {
                        idc.MousePosition = idcSender.MousePosition;
                        idc.CursorVisible = true;
                    }
                }
            }
        }

        private void Image_MouseLeave(object sender, MouseEventArgs e)
        {
            foreach (ImageDisplayControl idc in imageGrid.Children)
            {
                // The control that raised the event is left as it is; only the others are cleared.
                if (idc != sender as ImageDisplayControl)
                {
                    idc.MouseInImage = false;
                    idc.CursorVisible = false;
                    idc.MousePosition = null;
                }
            }
        }

        /// <summary>
        /// The row and column counts depend on the aspect ratio, so every resize triggers a new
        /// layout.
        /// </summary>
        private void imageGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            Rearrange();
        }
    }
}
