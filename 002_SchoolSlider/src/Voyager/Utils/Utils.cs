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
using SchoolSlider.DataModel;

namespace Voyager.Utils
{
    #region aux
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

    /// <summary>
    /// A string maps to a file in the thumbs folder, byte[] to an in-memory image, and null to the
    /// folder icon. Any other type yields null.
    /// </summary>
    public class PathToBitmapConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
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

            if (value == null)
            {
                try
                {
                    // Items with no thumbnail show this icon. A failure to load it falls through
                    // to null.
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

    public class SerializeHelper<DataType>
    {
        private const string TargetFolderName = "ProjectData";
        DataContractSerializer _mySerializer;

        public SerializeHelper()
        {
            this._mySerializer = new DataContractSerializer(typeof(DataType));
        }

        /// <summary>
        /// Exceptions go to D.e, whose body is empty. A failed save returns null, or writes nothing
        /// further, with no report.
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

        public void saveData(DataType sourceData, String targetFileName)
        {
            String fileName = targetFileName;
            try
            {
                using (FileStream stream = File.Create(fileName))
                {
                    _mySerializer.WriteObject(stream, sourceData);
                }
            }
            catch (Exception e)
            {
                D.e(e);
            }
        }

        /// <summary>
        /// A missing file returns default, which is null for classes; DBClass.load relies on this.
        /// Deserialization errors are not caught here.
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
        public static void saveElement(DataType list, string fileName)
        {
            SerializeHelper<DataType> helper = new SerializeHelper<DataType>();
            helper.saveData(list, fileName);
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


        public static void saveList(List<DataType> list, string fileName)
        {
            SerializeHelper<List<DataType>> helper = new SerializeHelper<List<DataType>>();
            helper.saveData(list, fileName);
        }
    }
}
