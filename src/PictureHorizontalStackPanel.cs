/*
 * Lays children out in one horizontal row where every child gets the same width. That width is
 * measured once from the first child and then reused for all of them.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace PhotoBeamer {

    public class PictureHorizontalStackPanel : Panel {
        /// <summary>
        /// Static, so every instance of this panel shares one cached size; the first child is
        /// re-measured only while a dimension is still zero.
        /// </summary>
        static Size m_ChildDesiredSize;
        static Rect m_WorkerRect;

        protected override Size MeasureOverride(Size availableSize) {
            if (m_ChildDesiredSize.Width == 0 || m_ChildDesiredSize.Height == 0) {
                if (this.Children.Count > 0) {
                    UIElement child = this.Children[0];
                    Size size = new Size(availableSize.Width, double.PositiveInfinity);
                    child.Measure(size);
                    m_ChildDesiredSize = child.DesiredSize;
                }
            }

            // The row is child width times child count, e.g. 4 children 120 wide give 480 wide,
            // and as tall as one child.
            return new Size(m_ChildDesiredSize.Width * this.Children.Count, m_ChildDesiredSize.Height);
        }

        protected override Size ArrangeOverride(Size finalSize) {
            m_WorkerRect.X = 0;
            m_WorkerRect.Y = 0;
            m_WorkerRect.Width = m_ChildDesiredSize.Width;
            m_WorkerRect.Height = finalSize.Height;
            foreach (UIElement child in this.Children) {
                child.Arrange(m_WorkerRect);
                // Each child starts where the previous one ended: 0, 120, 240 for a width of 120.
                m_WorkerRect.X += m_ChildDesiredSize.Width;
            }

            return base.ArrangeOverride(finalSize);
        }
    }
}
