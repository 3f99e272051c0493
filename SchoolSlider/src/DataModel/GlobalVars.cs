/*
 * Keeps process-wide state shared by the model code: the open model and package, the current
 * selection, the licence result and the key used for slide images. The folder properties are
 * recomputed on every read from lastDBPath, so setting that path moves the data, thumbnail and
 * image folders together. Until it names an existing file, they fall back to the application's
 * base directory.
 */
using Security;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Xml.Serialization;
using Voyager.Utils;

namespace SchoolSlider.DataModel
{
    public class GlobalVars
    {
        #region SHARED_WITH_PLAYER
        public const string Salt = "SALT_PLACEHOLDER";
        public static string packedDbName = "packed_db.enc";

        public static String licDataFolder;
        public static String tempVideoDataFolder;

        public static String lastDBPath;

        /// <summary>
        /// With an existing database file at lastDBPath this is that file's folder plus a
        /// backslash. File.Exists is false for null or a missing file, so the fallback is the
        /// application base directory.
        /// </summary>
        public static String currentDataDBFolder
        {
            get
            {
                if (File.Exists(lastDBPath))
                {
                    string folName = System.IO.Path.GetDirectoryName(lastDBPath);
                    return folName + "\\";
                }
                string default_result = AppDomain.CurrentDomain.BaseDirectory;

                return default_result;
            }
        }
        public static String currentDataFolder
        {
            get
            {
                return currentDataDBFolder;
            }
        }
        /// <summary>
        /// For a database in folder D this is D\thumbs\; callers append relative thumbnail names to
        /// it.
        /// </summary>
        public static String currentThumbFolder
        {
            get
            {
                if (File.Exists(lastDBPath))
                {
                    string folName = System.IO.Path.GetDirectoryName(lastDBPath);
                    return folName + "\\thumbs\\";
                }
                return currentDataDBFolder + "thumbs\\";
            }
        }
        public static String currentImagesFolder
        {
            get
            {
                if (File.Exists(lastDBPath))
                {
                    string folName = System.IO.Path.GetDirectoryName(lastDBPath);
                    return folName + "\\images\\";
                }
                return currentDataDBFolder + "images\\";
            }
        }

        public static DBClass mainDb;

        public static DBClassPacked mainPackedDb;

        public static CoursItem curCourse;
        public static Slide curSlide;

        public static CoursItemPacked curPackedCourse;

        public static int curSlideIndex;
        /// <summary>
        /// Keys are packed nodes compared by reference, since CoursItemPacked does not override
        /// equality.
        /// </summary>
        public static Dictionary<CoursItemPacked, int> courseLastSelectionMap = new Dictionary<CoursItemPacked, int>();
        public static List<CoursItemPacked> curCourseSlides;
        public static int rootCourseIdx;

        public static string pcUID;
        public static string dbUID;
        public static string curGUID = "00000000000000000000000000000000";
        /// <summary>
        /// Computed once from curGUID's initial value with dashes removed; assigning curGUID later
        /// does not update it.
        /// </summary>
        public static byte[] curGUIDBin = Security.FingerPrint.StringToByteArray(curGUID.Replace("-", ""));

        public static Boolean activated;

        public static int lastreleaseVersion;
        public static string latestPackedDB;


        #endregion
        #region EDITOR_SPEC
        public static LycInfo lycInfo;
        public static KeyboardDeviceListener keyboardDeviceListener = new KeyboardDeviceListener();
        /// <summary>
        /// 0 before any check and after a successful checkLicence, otherwise one of the Utils LYC_
        /// codes.
        /// </summary>
        public static int lycErrorReason = 0;
        #endregion
    }
}
