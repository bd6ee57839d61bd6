/*
 * A slider whose value follows the mouse while the left button is held, mapping horizontal
 * position linearly from 0 to Maximum.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace ValnoRia
{
    internal class DragSlider : Slider
    {
        protected override void OnPreviewMouseMove(MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                Point pt = e.GetPosition(this);
                Value = (pt.X / ActualWidth) * Maximum;
            }
        }
    }
}
