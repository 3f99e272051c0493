/*
 * Saves the current course selection to user settings, shows unhandled exceptions in a message
 * box, and disconnects the keyboard listener when the app exits.
 */
using System;
using System.Windows;
using SchoolSlider.DataModel;

namespace SchoolSlider {
    /// <summary>
    /// Логика взаимодействия для App.xaml
    /// </summary>
    public partial class App : Application {
        public static void saveSettings() {
            try {
                // The string stored in settings is built by saveMapSelection from the
                // last-selection map and the root course index.
                String idxMap = GlobalVars.mainPackedDb.saveMapSelection(GlobalVars.courseLastSelectionMap, GlobalVars.rootCourseIdx);
                SchoolSlider.Properties.Settings.Default.CourseIndexesMap = idxMap;
                // If the current course is not in the courses array, IndexOf returns -1, and that
                // value is saved.
                int idx = Array.IndexOf(GlobalVars.mainPackedDb.courses, GlobalVars.curPackedCourse);
                SchoolSlider.Properties.Settings.Default.CourseIndex = idx;
                // Any exception in these steps is shown in a message box rather than thrown.
                SchoolSlider.Properties.Settings.Default.Save();
            } catch (System.Exception ex) {
                MessageBox.Show("Ошибка:" + ex + "\n" + ex);
            }
        }

        public App() {
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        }

        protected override void OnExit(ExitEventArgs e) {
            base.OnExit(e);
            GlobalVars.keyboardDeviceListener.Disconnect();
        }

        void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e) {
            MessageBox.Show("Ошибка:" + e + "\n" + e.ExceptionObject);
        }
    }
}
