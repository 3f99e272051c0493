/*
 * Describes one question: a rectangle position, the index of its answer, its own index, a
 * thumbnail, and a colour that is also offered as a brush.
 */
using System.Windows;
using System.Windows.Media;


namespace SchoolSlider.DataModel
{
    public class InterQuestion
    {
        public Rect position { get; set; }

        public int answer { get; set; }

        public int idx { get; set; }

        public Color color { get; set; }

        /// <summary>
        /// Each read builds a new SolidColorBrush from the current color, so a colour change shows
        /// on the next read.
        /// </summary>
        public Brush brush
        {
            get
            {
                return new SolidColorBrush(color);
            }

        }

        public string thumb { get; set; }
    }
}
