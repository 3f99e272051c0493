/*
 * Shows a splash screen while a background thread prepares the program. That thread picks the
 * licence data folder, loads the packed course database, restores the last course selection from
 * settings, and checks the licence. The static instance lets the thread reach the window's
 * dispatcher. The splash stays up at least five seconds; then the main window or the activation
 * window opens on the UI thread and the splash is hidden. Any failure while loading shows a
 * message and shuts the application down.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using System.Windows.Shapes;
using System.Diagnostics;
using System.Threading;
using SchoolSlider.Properties;
using SchoolSlider.DataModel;
using System.IO;
using Xceed.Wpf.Toolkit.Zoombox;
using Xceed.Wpf.Toolkit;

namespace SchoolSlider
{
    /// <summary>
    /// Interaction logic for SplashWindow.xaml
    /// </summary>
    public partial class SplashWindow : Window
    {
        private const string COURSE_SPLASH_NAME = "courseSplash.png";

        /// <summary>
        /// The vendor's public key blob that checkLicence verifies activation keys under; the
        /// activation window checks under the same one.
        /// </summary>
        public const string LICENCE_KEY_BLOB = "LICENCE_KEY_BLOB_PLACEHOLDER";

        /// <summary>
        /// Set by the constructor. initThreadFun is static and uses it to post work to the UI
        /// thread, so a later instance would replace it.
        /// </summary>
        static SplashWindow instance;
        public SplashWindow()
        {
            InitializeComponent();
            instance = this;

            string appPath = AppDomain.CurrentDomain.BaseDirectory;
            string splashFile = appPath + COURSE_SPLASH_NAME;
            // An optional course splash image in the program folder replaces the grid background;
            // without it the background from the XAML stays.
            if ( File.Exists(splashFile))
            {
                ImageBrush ib = new ImageBrush();
                ib.ImageSource = new BitmapImage(new Uri(splashFile, UriKind.RelativeOrAbsolute));
                mainGrid.Background = ib;
            }


            Loaded += SplashWindow_Loaded;
        }

        private void SplashWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Loading runs off the UI thread so the splash can render while it waits.
            Thread th = new Thread( initThreadFun );
            th.Start();
        }
        
        static void initThreadFun()
        {

            DateTime startTime = DateTime.Now;

            try
            {
                string appPath = AppDomain.CurrentDomain.BaseDirectory;

                string liceDataName = "SchoolSlider";

                try
                {
                    // app.info is a relative path, so it is resolved against the current working
                    // directory, not the program folder. Any read error keeps the default name.
                    if (System.IO.File.Exists("app.info"))
                    {
                        string info = System.IO.File.ReadAllText("app.info");
                        liceDataName = info.Trim();
                    }
                }
                catch (Exception )
                {

                }

                // White space around the name, such as a final line break, is trimmed, and quotes
                // and hyphens are stripped, before the name becomes a folder name, so
                // "School-Slider" gives "...\SchoolSlider\".
                liceDataName = liceDataName.Replace("\"", "").Replace("'","").Replace("-", "");
                GlobalVars.licDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)+ "\\"+liceDataName+"\\";
                GlobalVars.tempVideoDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\" + liceDataName + "\\TempVideo\\";
                if (!Directory.Exists(GlobalVars.licDataFolder))
                {
                    Directory.CreateDirectory(GlobalVars.licDataFolder);
                }


                // An info.lyc file in the program folder moves the licence data folder there. The
                // folder under CommonApplicationData is still created first, and the temp video
                // folder does not move.
                if ( File.Exists(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "info.lyc"))) {
                    GlobalVars.licDataFolder = System.AppDomain.CurrentDomain.BaseDirectory;
                }


                string dbnewFile = "" ;
                // The database in the data folder is used first, and the copy in the program
                // folder is the fallback. If loading throws, the catch below ends the program.
                if (System.IO.File.Exists(GlobalVars.currentDataDBFolder + GlobalVars.packedDbName))
                {
                    dbnewFile = GlobalVars.currentDataDBFolder + GlobalVars.packedDbName;
                }
                else
                {
                    dbnewFile = AppDomain.CurrentDomain.BaseDirectory + "\\" + GlobalVars.packedDbName;
                }

                
                GlobalVars.mainPackedDb = DBClassPacked.loadPacked(dbnewFile);

                
                //загрузка всех индексов последних изменений
                  GlobalVars.mainPackedDb.genMap(GlobalVars.courseLastSelectionMap,null);

                //переписка предыдущего выбора индексов
                string currMapStr = Settings.Default.CourseIndexesMap;

                // The saved map string is applied over the freshly generated map only when it is
                // not empty.
                if (currMapStr != null && currMapStr.Length > 0)
                {
                    GlobalVars.mainPackedDb.loadMapSelection(currMapStr, GlobalVars.courseLastSelectionMap);
                }

                //загрузка последнего активного индекса курса
                int lastCurrCourseIndex = Settings.Default.CourseIndex;
                // A saved index outside the course array, such as -1 or an index from a larger
                // database, leaves the current course unchanged.
                if (lastCurrCourseIndex >= 0 && lastCurrCourseIndex < GlobalVars.mainPackedDb.courses.Length)
                {
                    GlobalVars.curPackedCourse = GlobalVars.mainPackedDb.courses[lastCurrCourseIndex];
                }

                string licKey = Settings.Default.SerialKey;

                bool isActivated = false;

                string keyString = LICENCE_KEY_BLOB;

                // Activation rests only on the result of checkLicence for the key blob.
                if (
                    Voyager.Utils.Utils.checkLicence(keyString)
                    )
                {
                    isActivated = true;
                }


                if (!isActivated)
                {
                    // For a copy that is not activated, a machine fingerprint and a hash of the
                    // database file in the data folder are stored in GlobalVars.
                    GlobalVars.pcUID = Security.FingerPrint.Value();
                    GlobalVars.dbUID = Security.FingerPrint.GetFileHash(GlobalVars.currentDataDBFolder + GlobalVars.packedDbName);
                }


                GlobalVars.activated = isActivated;


            }
            catch (Exception ex)
            {
                // The message box is shown from the worker thread. Shutdown is posted to the UI
                // thread, because Application may only be used from its own dispatcher thread.
                System.Windows.MessageBox.Show( "Файл базы данных не найден! Попробуйте переустановить программу!" + ex);

                instance.Dispatcher.BeginInvoke(new Action(() =>
                {
                    App.Current.Shutdown();
                }));

                return;
            }
            
            // Keeps the splash up for five seconds in all. If loading took 1.2 s, toWait is 3.8 s.
            // If it took more than 5 s, toWait is negative and no sleep happens.
            TimeSpan toWait = TimeSpan.FromSeconds(5) - (DateTime.Now - startTime);
            if (toWait.TotalMilliseconds > 0)
            {
                Thread.Sleep(toWait);
            }
            
            // Windows must be created on the UI thread, so the choice between them is posted to
            // the splash's dispatcher.
            instance.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (GlobalVars.activated)
                {
                    MainWindow w = new MainWindow();
                    w.Show();
                }
                else
                {
                    ActivateWindow aw = new ActivateWindow();
                    aw.Show();
                }
                
                // The splash is hidden, not closed, because Window_Closed shuts the whole
                // application down.
                instance.Hide();
            }));
            
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Opens the link's address with the system shell.
            Process.Start(e.Uri.ToString());
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Closing the splash ends the application.
            System.Windows.Application.Current.Shutdown();
        }

        private void Grid_TouchUp(object sender, System.Windows.Input.TouchEventArgs e)
        {

        }

        private void Grid_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Clicking anywhere on the grid opens the vendor website through the shell.
            Process.Start("www.vendor.example");
        }



    }


}
