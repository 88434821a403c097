using System.Windows;
using System.Windows.Controls;

namespace PhotoBeamer
{
    public class AlbumHorizontalStackPanel : Panel
    {
        /// <summary>
        /// These fields are static, so the first child size measured is shared by every instance
        /// and is never measured again once set.
        /// </summary>
        private static Size m_ChildDesiredSize;

        private static Rect m_WorkerRect;

        /// <summary>
        /// Template method override to return largest size in the Children collection.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            // A zero width or height means no size has been taken yet; with no children the size
            // stays zero and the panel asks for nothing.
            if (m_ChildDesiredSize.Width == 0 || m_ChildDesiredSize.Height == 0)
                // this class assumes that all images within the Children collection are the same size
                // so we retrieve the first child, measure and store on the first pass so each bounding box 
                // can match ( for rendering efficiency )       
                if (Children.Count > 0)
                {
                    var firstChild = Children[0];
                    // set size to infinite, as we dont want the layout to limit our height
                    var childSize = new Size(availableSize.Width, double.PositiveInfinity);

                    // measure the child to get it's "desired" size, note we do not wish the measured child to update
                    // any layout at this time, we only need to know it's DesiredSize
                    firstChild.Measure(childSize);

                    // store the measured child's desired size for each pass
                    m_ChildDesiredSize = firstChild.DesiredSize;
                }

            // Example: children 120 wide and 90 high, with 5 children, give a desired size of 600
            // by 90.
            return new Size(m_ChildDesiredSize.Width*Children.Count, m_ChildDesiredSize.Height);
        }

        /// <summary>
        /// Template method override to arrange child's in collection and align them on a grid.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize)
        {
            m_WorkerRect.X = 0;
            m_WorkerRect.Y = 0;
            m_WorkerRect.Width = m_ChildDesiredSize.Width;
            // Each child gets the stored width but the panel's full final height.
            m_WorkerRect.Height = finalSize.Height; // arrange proper height

            foreach (UIElement child in Children)
            {
                child.Arrange(m_WorkerRect);
                // Children are placed left to right with no gap, each one stored width after the
                // previous one.
                m_WorkerRect.X += m_ChildDesiredSize.Width;
            }

            return base.ArrangeOverride(finalSize);
        }
    }
}
