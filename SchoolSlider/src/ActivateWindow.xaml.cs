using System;
using System.Windows;
using SchoolSlider.DataModel;
using SchoolSlider.Properties;
using Security;
using Voyager.Utils;

namespace SchoolSlider
{
    /// <summary>
    /// Shows this computer's and this database's ids for the vendor and takes the activation key
    /// the vendor issues for them.
    /// </summary>
    public partial class ActivateWindow : Window
    {
        public ActivateWindow()
        {
            InitializeComponent();
            textPcUID.Text = GlobalVars.pcUID;
            textDbUID.Text = GlobalVars.dbUID;
        }

        /// <summary>
        /// Stores the key, writes info.lyc and checks it under the same key blob as the splash.
        /// </summary>
        private void buttonActivate_Click(object sender, RoutedEventArgs e)
        {
            string key = textKey.Text.Trim();
            Settings.Default.SerialKey = key;
            Settings.Default.Save();
            SerializeHelper<LycInfo>.saveElement(new LycInfo { pcUID = GlobalVars.pcUID, dbUID = GlobalVars.dbUID, key = key }, GlobalVars.licDataFolder + "info.lyc");

            if (Utils.checkLicence(SplashWindow.LICENCE_KEY_BLOB))
            {
                GlobalVars.activated = true;
                new MainWindow().Show();
                Close();
            }
            else
            {
                string reason = "Ключ активации неверен.";
                if (GlobalVars.lycErrorReason == Utils.LYC_NO_FILE)
                    reason = "Не удалось сохранить файл лицензии.";
                else if (GlobalVars.lycErrorReason == Utils.LYC_OTHER_PC_OR_DB)
                    reason = "Ключ выдан для другого компьютера или другой базы данных.";
                MessageBox.Show("Активация не удалась: " + reason);
            }
        }

        /// <summary>
        /// Closing without activation ends the application; the splash is only hidden.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            if (!GlobalVars.activated)
                Application.Current.Shutdown();
        }
    }
}
