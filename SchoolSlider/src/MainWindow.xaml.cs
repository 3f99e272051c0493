using System;
using System.Windows;
using System.Windows.Input;
using SchoolSlider.DataModel;

namespace SchoolSlider
{
    /// <summary>
    /// The course browser: lists the courses, or the items of the open course, and opens a slide
    /// in the slideshow.
    /// </summary>
    public partial class MainWindow : Window
    {
        public static MainWindow instance;

        public MainWindow()
        {
            InitializeComponent();
            instance = this;
            showLevel();
        }

        /// <summary>
        /// Shows the window again with its list brought up to date, since the slideshow moves the
        /// selection.
        /// </summary>
        public void _Show()
        {
            showLevel();
            Show();
        }

        /// <summary>
        /// At the top (no open course) the items are the courses, with rootCourseIdx selected;
        /// inside a course they are its slides, with its entry in courseLastSelectionMap selected
        /// (its first item when the map does not hold it).
        /// </summary>
        void showLevel()
        {
            CoursItemPacked course = GlobalVars.curPackedCourse;
            if (course == null)
            {
                listItems.ItemsSource = GlobalVars.mainPackedDb.courses;
                listItems.SelectedIndex = GlobalVars.rootCourseIdx;
            }
            else
            {
                listItems.ItemsSource = course.slides;
                listItems.SelectedIndex = GlobalVars.courseLastSelectionMap.TryGetValue(course, out int index) ? index : 0;
            }
            buttonBack.IsEnabled = course != null;
            listItems.Focus();
        }

        private void listItems_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // A new ItemsSource clears the selection first; that is not a choice to store.
            if (listItems.SelectedIndex < 0)
                return;
            if (GlobalVars.curPackedCourse == null)
                GlobalVars.rootCourseIdx = listItems.SelectedIndex;
            else
                GlobalVars.courseLastSelectionMap[GlobalVars.curPackedCourse] = listItems.SelectedIndex;
        }

        /// <summary>
        /// A course (slideIdx &lt; 0) is opened in the list; a slide opens the slideshow.
        /// </summary>
        void openSelected()
        {
            CoursItemPacked item = listItems.SelectedItem as CoursItemPacked;
            if (item == null)
                return;
            if (item.slideIdx < 0)
            {
                GlobalVars.curPackedCourse = item;
                showLevel();
            }
            else
            {
                GlobalVars.courseLastSelectionMap[GlobalVars.curPackedCourse] = listItems.SelectedIndex;
                App.saveSettings();
                new SlideshowWindow().Show();
                Hide();
            }
        }

        private void listItems_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            openSelected();
        }

        private void listItems_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
                openSelected();
        }

        private void buttonBack_Click(object sender, RoutedEventArgs e)
        {
            GlobalVars.curPackedCourse = GlobalVars.curPackedCourse.owner;
            showLevel();
        }

        /// <summary>
        /// Closing the browser ends the application; the splash is only hidden.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            App.saveSettings();
            Application.Current.Shutdown();
        }
    }
}
