/*
 * Collects helpers used around the model: string round-trips through DataContractSerializer for
 * the package header, image decoding for WPF bindings, extraction of a decrypted slide to a
 * temporary file, a visual-tree search and the licence check. SerializeHelper persists any type to
 * files or byte arrays, and DBClass.save, DBClass.load and checkLicence use it.
 * PathToBitmapConverter lets bindings accept a relative thumbnail name, raw image bytes or null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.IO;
using System.Runtime.Serialization;
using System.Windows.Media.Imaging;
using System.Windows.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Media;
using System.Security.Cryptography;
using System.Text;
using SchoolSlider.DataModel;
using Security;

namespace Voyager.Utils
{
    #region aux
    /// <summary>
    /// Both methods have empty bodies, so anything passed to them is discarded.
    /// </summary>
    public class D
    {
        public static void e(Exception e)
        {
        }
        public static void d(String s)
        {
        }
    }
    #endregion

    public static class Utils
    {
        /// <summary>
        /// Reasons checkLicence gives in GlobalVars.lycErrorReason.
        /// </summary>
        public const int LYC_NO_FILE = 1;
        public const int LYC_KEY_NOT_VALID = 2;
        public const int LYC_OTHER_PC_OR_DB = 3;

        /// <summary>
        /// Uses a serializer for obj's runtime type and returns the XML as UTF-8 text; Deserialize
        /// must be given that same type to read it back.
        /// </summary>
        public static string Serialize(object obj)
        {
            DataContractSerializer serializer = new DataContractSerializer(obj.GetType());
            using (MemoryStream stream = new MemoryStream())
            {
                serializer.WriteObject(stream, obj);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        public static object Deserialize(string s, Type type)
        {
            DataContractSerializer serializer = new DataContractSerializer(type);
            using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(s)))
            {
                return serializer.ReadObject(stream);
            }
        }

        /// <summary>
        /// The image is decoded at once, so bytes that are no image throw here.
        /// </summary>
        public static BitmapImage imageFromBytes(byte[] data)
        {
            BitmapImage image = new BitmapImage();
            using (MemoryStream stream = new MemoryStream(data))
            {
                image.BeginInit();
                // OnLoad reads the pixels during EndInit, which is what allows the stream to be
                // disposed right after.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
            }
            return image;
        }

        /// <summary>
        /// The whole file is read into memory first, so the image keeps no handle on the file.
        /// </summary>
        public static BitmapImage loadImage(string path)
        {
            return imageFromBytes(File.ReadAllBytes(path));
        }

        /// <summary>
        /// Decrypts the slide into the temporary video folder and returns the file's full path.
        /// </summary>
        public static string getVideoFile(int slideIdx)
        {
            // The file path is the folder plus the bare index, with no separator or extension, so
            // tempVideoDataFolder must end with a separator; each call overwrites that slide's
            // file.
            Directory.CreateDirectory(GlobalVars.tempVideoDataFolder);
            string path = GlobalVars.tempVideoDataFolder + slideIdx;
            File.WriteAllBytes(path, CryptoDataProvider.getSlide(slideIdx));
            return path;
        }

        /// <summary>
        /// The first element of type T in the visual tree below parent, depth first; null if none.
        /// </summary>
        public static T GetObjectsByClass<T>(this DependencyObject parent) where T : DependencyObject
        {
            // A child is tested before its own subtree, and a child's whole subtree before the
            // next sibling.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                T found = (child as T) ?? child.GetObjectsByClass<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Accepts the licence file licDataFolder + "info.lyc" only when its key is the vendor's RSA
        /// signature, under the public key blob keyBlob (Base64), of its pcUID and dbUID, and
        /// those are this computer's and this database's. Any failure refuses.
        /// </summary>
        public static bool checkLicence(string keyBlob)
        {
            try
            {
                LycInfo info = SerializeHelper<LycInfo>.loadElement(GlobalVars.licDataFolder + "info.lyc");
                if (info == null)
                {
                    GlobalVars.lycErrorReason = LYC_NO_FILE;
                    return false;
                }
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    rsa.ImportCspBlob(Convert.FromBase64String(keyBlob));
                    // The signed message is the two identifiers joined with nothing between them,
                    // as UTF-8, checked with SHA-256.
                    byte[] signed = Encoding.UTF8.GetBytes(info.pcUID + info.dbUID);
                    if (!rsa.VerifyData(signed, "SHA256", Convert.FromBase64String(info.key)))
                    {
                        GlobalVars.lycErrorReason = LYC_KEY_NOT_VALID;
                        return false;
                    }
                }
                // Identity is checked only after the signature, so a licence whose key fails
                // verification reports LYC_KEY_NOT_VALID even on another computer. dbUID must
                // equal the hash of the file named by packedDbName in the data folder.
                if (info.pcUID != FingerPrint.Value() || info.dbUID != FingerPrint.GetFileHash(GlobalVars.currentDataDBFolder + GlobalVars.packedDbName))
                {
                    GlobalVars.lycErrorReason = LYC_OTHER_PC_OR_DB;
                    return false;
                }
                // Set only on success; a failed check leaves any earlier value in place.
                GlobalVars.lycInfo = info;
                GlobalVars.lycErrorReason = 0;
                return true;
            }
            catch (Exception e)
            {
                // Bad Base64, a malformed key blob or licence file, and any other exception are
                // all reported as an invalid key.
                D.e(e);
                GlobalVars.lycErrorReason = LYC_KEY_NOT_VALID;
                return false;
            }
        }
    }

    public class PathToBitmapConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A string is a thumbnail name relative to currentThumbFolder; a file that cannot be
            // read throws out of Convert.
            String path = value as String;
            if (path != null)
            {
                return Utils.loadImage(GlobalVars.currentThumbFolder + path);
            }

            byte[] bin = value as byte[];
            if (bin != null)
            {
                return Utils.imageFromBytes(bin);
            }

            // null shows the built-in folder image; if that resource fails to load, or value is of
            // any other type, the result is null.
            if (value == null)
            {
                try
                {
                    return new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/SchoolSlider;component/Images/folder.png"));
                }
                catch (Exception)
                {
                }
            }

            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Wraps one DataContractSerializer for DataType; each static helper creates a fresh instance
    /// per call.
    /// </summary>
    public class SerializeHelper<DataType>
    {
        private const string TargetFolderName = "ProjectData";
        DataContractSerializer _mySerializer;

        public SerializeHelper()
        {
            this._mySerializer = new DataContractSerializer(typeof(DataType));
        }

        /// <summary>
        /// Exceptions go to D.e, whose body is empty. A failed save returns null, or false for a
        /// file; the file is written only once the data has been serialized, so a failed
        /// serialization leaves it as it was.
        /// </summary>
        public byte[] saveData(DataType sourceData)
        {
            byte[] result = null;
            try
            {
                using (MemoryStream stream = new MemoryStream())
                {
                    _mySerializer.WriteObject(stream, sourceData);
                    result = stream.ToArray();
                }
            }
            catch (Exception e)
            {
                D.e(e);
            }
            return result;
        }

        public bool saveData(DataType sourceData, String targetFileName)
        {
            String fileName = targetFileName;
            try
            {
                using (MemoryStream stream = new MemoryStream())
                {
                    _mySerializer.WriteObject(stream, sourceData);
                    File.WriteAllBytes(fileName, stream.ToArray());
                }
                return true;
            }
            catch (Exception e)
            {
                D.e(e);
                return false;
            }
        }

        /// <summary>
        /// A missing file gives default(DataType), which is null for classes. An existing file that
        /// does not deserialize throws, since nothing here catches it.
        /// </summary>
        public DataType loadData(String sourceName)
        {
            DataType result = default(DataType);

            String fileName = sourceName;
            if (File.Exists(fileName))
            {
                using (FileStream stream = File.OpenRead(fileName))
                {
                    result = (DataType)_mySerializer.ReadObject(stream);
                }
            }

            return result;
        }


        #region MyRegion
        /// <summary>
        /// Unlike the file overload there is no missing-data case: null data throws from the
        /// MemoryStream constructor.
        /// </summary>
        public DataType loadData(byte[] data)
        {
            DataType result = default(DataType);

            using (MemoryStream stream = new MemoryStream(data))
            {
                result = (DataType)_mySerializer.ReadObject(stream);
            }

            return result;
        }

        public static DataType loadElement(string fileName)
        {
            DataType res;
            SerializeHelper<DataType> helper = new SerializeHelper<DataType>();

            res = helper.loadData(fileName);

            return res;
        }

        public static DataType loadElement(byte[] data)
        {
            DataType res;
            SerializeHelper<DataType> helper = new SerializeHelper<DataType>();

            res = helper.loadData(data);
            return res;
        }

        public static byte[] saveElement(DataType list)
        {
            SerializeHelper<DataType> helper = new SerializeHelper<DataType>();
            return helper.saveData(list);
        }
        public static bool saveElement(DataType list, string fileName)
        {
            SerializeHelper<DataType> helper = new SerializeHelper<DataType>();
            return helper.saveData(list, fileName);
        }
        #endregion

        /// <summary>
        /// A missing file gives an empty list rather than null.
        /// </summary>
        public static List<DataType> loadList(string fileName)
        {
            List<DataType> res;
            SerializeHelper<List<DataType>> helper = new SerializeHelper<List<DataType>>();

            res = helper.loadData(fileName);
            if (res == null)
            {
                res = new List<DataType>();
            }
            return res;
        }


        /// <summary>
        /// Follows the same rule as saveData: returns false when writing fails.
        /// </summary>
        public static bool saveList(List<DataType> list, string fileName)
        {
            SerializeHelper<List<DataType>> helper = new SerializeHelper<List<DataType>>();
            return helper.saveData(list, fileName);
        }
    }
}
