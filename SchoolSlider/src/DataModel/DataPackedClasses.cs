/*
 * Defines the package model and the code that reads it back. DBClassPacked is the header that
 * StorePacked writes first. loadPacked reads only that header and rebuilds the parent links the
 * serializer does not store. CryptoDataProvider.getSlide uses the slidesInfo of
 * GlobalVars.mainPackedDb to seek to one encrypted image block in the package file and decrypt it.
 * The map-selection methods walk the packed course tree in preorder to save and restore one
 * integer per node as a semicolon-separated string.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Windows;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Voyager.Utils;
using System.Runtime.Serialization;

namespace SchoolSlider.DataModel
{
    /// <summary>
    /// Node of the packed course tree: convertTree gives course nodes slideIdx -1 and a slides
    /// collection, and slide leaves a slideIdx of zero or more and null slides.
    /// </summary>
    [Serializable]
    public class CoursItemPacked 
    {
        public string title { get; set; }
        public string description { get; set; }
        public byte[] thumb { get; set; }
        public int slidesCount { get; set; }
        public int slideIdx { get; set; }
        [OptionalField]
        public InterItem inter;
        public ObservableCollection<CoursItemPacked> slides { get; set; }

        /// <summary>
        /// Not stored; setupOwner sets it after loading so getLevel can walk upward.
        /// </summary>
        [NonSerialized]
        public CoursItemPacked owner;

        /// <summary>
        /// Counts steps up the owner chain: a root course is level 0, and a slide inside a
        /// sub-course of a root is level 2.
        /// </summary>
        public int getLevel()
        {
            CoursItemPacked node = this.owner;
            int level = 0;
            while (node != null)
            {
                node = node.owner;
                level++;
            }
            return level;
        }
    }

    /// <summary>
    /// Flat per-slide record; slideIdx equals its position in DBClassPacked.slides.
    /// </summary>
    [Serializable]
    public class SlidePacked
    {
        public string title { get; set; }
        public string description { get; set; }
        public byte[] thumb { get; set; }
        public int slideIdx { get; set; }
    }
    /// <summary>
    /// Where slide slideIdx's encrypted image lies in the package: position is an absolute byte
    /// offset from the file start and size is the encrypted length.
    /// </summary>
    [Serializable]
    public class SlideIndexInfo
    {
        public int slideIdx;
        public long position;
        public long size;
    }
    public class CryptoDataProvider
    {
        static System.Security.Cryptography.AesManaged aes = null;
        static System.Security.Cryptography.ICryptoTransform encryptor, decryptor;

        /// <summary>
        /// Opens the package by its fixed name in the data folder. This must be the file
        /// mainPackedDb was loaded from, since the offsets come from that header. slideIdx indexes
        /// slidesInfo directly, so it must be below its length. FileShare.Read lets other readers
        /// open the file at the same time.
        /// </summary>
        public static byte[] getSlide(int slideIdx)
        {
            string dbpath = GlobalVars.currentDataDBFolder + GlobalVars.packedDbName;
            FileStream fs = File.Open(dbpath, FileMode.Open, FileAccess.Read, FileShare.Read);
            BinaryReader binReader = new BinaryReader(fs);

            long position = GlobalVars.mainPackedDb.slidesInfo[slideIdx].position;
            long size = GlobalVars.mainPackedDb.slidesInfo[slideIdx].size;

            fs.Seek(position, System.IO.SeekOrigin.Begin);
            byte[] encbinSlideData = binReader.ReadBytes((int)size);
            fs.Close();

            MemoryStream ms = new MemoryStream(encbinSlideData);
            // Must use the same curGUID that StorePacked encrypted with.
            byte[] binSlideData = Cryptology.DecryptStream(ms, GlobalVars.curGUID);
            return binSlideData;
        }

        /// <summary>
        /// Writes data to a file named aaa plus the index in the data folder, such as aaa7 for
        /// slide 7, replacing any earlier file of that name.
        /// </summary>
        public void saveSlide(byte[] data, int slideIdx)
        {
            string lpath = GlobalVars.currentDataFolder + "/aaa" + slideIdx;
            using (var file = File.Create(lpath, 65536, FileOptions.None))
            {
                file.Write(data, 0, data.Length);
            }
        }


        /// <summary>
        /// Creates the cipher objects once. Key and IV come from a single PBKDF2 derivation over
        /// curGUID and the salt text: the first 32 bytes become the 256-bit key and the next 16 the
        /// 128-bit IV.
        /// </summary>
        static void checkAES()
        {
            if (aes == null)
            {
                aes = new System.Security.Cryptography.AesManaged();
                var cipher = new System.Security.Cryptography.RijndaelManaged
                {
                    KeySize = 256,
                    BlockSize = 128
                };
                var pdb = new System.Security.Cryptography.Rfc2898DeriveBytes(GlobalVars.curGUID, System.Text.Encoding.ASCII.GetBytes( "SALT_PLACEHOLDER" ));

                cipher.Key = pdb.GetBytes(cipher.KeySize / 8);
                cipher.IV = pdb.GetBytes(cipher.BlockSize / 8);

                encryptor = cipher.CreateEncryptor();
                decryptor = cipher.CreateDecryptor();
            }

        }

        public void deleteSlide(int slideIdx)
        {
        }
    }

    /// <summary>
    /// Header of a package; courses is the tree, while slides and slidesInfo are parallel arrays
    /// indexed by slideIdx.
    /// </summary>
    [Serializable]
    public class DBClassPacked
    {
        public CoursItemPacked[] courses { get; set; }

        public SlidePacked[] slides;

        public SlideIndexInfo[] slidesInfo;

        /// <summary>
        /// Reads only the length-prefixed string at the file start, so the encrypted blocks after
        /// it are not loaded here; owners are rebuilt because they are not stored.
        /// </summary>
        public static DBClassPacked loadPacked(string fileName)
        {
            string serString;
            using (FileStream fs = File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                BinaryReader binReader = new BinaryReader(fs);
                serString = binReader.ReadString();
            }

            DBClassPacked res = (DBClassPacked)Voyager.Utils.Utils.Deserialize(serString, typeof(DBClassPacked));

            foreach (CoursItemPacked item in res.courses)
            {
                setupOwner(item);
            }

            return res;
        }

        /// <summary>
        /// Consumes the entry at idx for item, then entries for each child in order, and returns
        /// the index of the last entry used so the caller resumes after it. The key before '=' is
        /// never checked; entries are matched purely by position.
        /// </summary>
        public int _loadMapSelection(String[] ss, Dictionary<CoursItemPacked, int> map, int idx, CoursItemPacked item)
        {
            String s = ss[idx];
            int value = int.Parse(s.Split('=')[1]);

            map[item] = value;
            if (item.slides != null)
            {
                foreach (CoursItemPacked cr in item.slides)
                {
                    idx = _loadMapSelection(ss, map, idx + 1, cr);
                }
            }
            return idx;
        }

        /// <summary>
        /// Parses a string from saveMapSelection: the first entry's value becomes rootCourseIdx,
        /// then the tree is walked in the same preorder used when saving. If the string is too
        /// short, holds a non-number or lacks '=', the map is reset to only the top-level courses
        /// at 0, and rootCourseIdx keeps any value already set. Extra trailing entries are ignored.
        /// </summary>
        public void loadMapSelection(string s, Dictionary<CoursItemPacked, int> map)
        {
            try
            {
                String[] ss = s.Split(';');
                int idx = 0;
                String ss0 = ss[idx];
                int value = int.Parse(ss0.Split('=')[1]);

                GlobalVars.rootCourseIdx = value;
                for (int i = 0; i < courses.Length; i++)
                {
                    idx = _loadMapSelection(ss, map, idx + 1, courses[i]);
                }
            }
            catch (Exception)
            {
                map.Clear();
                for (int i = 0; i < courses.Length; i++)
                {
                    map.Add(courses[i], 0);
                }
            }
        }

        /// <summary>
        /// Writes item as key=value; followed by its children. Keys gain two decimal digits per
        /// level: the first root is 100, its child 2 is 10002, and that child's first child is
        /// 1000200. Nodes missing from map are written with 0.
        /// </summary>
        public string _saveMapSelection(Dictionary<CoursItemPacked, int> map, int baseIdx, int level, int index, CoursItemPacked item)
        {
            string s = "";
            int curIdx = baseIdx + index;
            int value = 0;
            if (map.ContainsKey(item))
            {
                value = map[item];
            }

            s = curIdx + "=" + value + ";";
            if (item.slides != null)
            {
                for (int slideIdx = 0; slideIdx < item.slides.Count; slideIdx++)
                {
                    s += _saveMapSelection(map, curIdx * 100, level + 1, slideIdx, item.slides[slideIdx]);
                }
            }
            return s;
        }
        public string saveMapSelection(Dictionary<CoursItemPacked, int> map, int curIdx)
        {
            string s = "";
            // The leading 0= entry carries curIdx, which loadMapSelection restores into
            // rootCourseIdx.
            s = 0 + "=" + curIdx + ";";
            for (int i = 0; i < courses.Length; i++)
            {
                s += _saveMapSelection(map, 100, 1, i, courses[i]);
            }
            return s;
        }

        /// <summary>
        /// With null, adds every root and all its descendants; otherwise only item's descendants.
        /// Every node gets 0, and Dictionary.Add throws if a node is already present, so the map
        /// must not yet hold any of them.
        /// </summary>
        public void genMap(Dictionary<CoursItemPacked, int> map, CoursItemPacked item)
        {
            if (item == null)
            {
                foreach (CoursItemPacked c in courses)
                {
                    map.Add(c, 0);
                    genMap(map, c);
                }
            }
            else
            {
                if (item.slides != null)
                {
                    foreach (CoursItemPacked c in item.slides)
                    {
                        map.Add(c, 0);
                        genMap(map, c);
                    }
                }
            }
        }

        /// <summary>
        /// Sets each child node's owner to its parent, depth-first.
        /// </summary>
        private static void setupOwner(CoursItemPacked c)
        {
            if (c.slides != null)
            {
                foreach (var s in c.slides)
                {
                    var ss = (s as CoursItemPacked);
                    if (ss != null)
                    {
                        ss.owner = c;
                        setupOwner(ss);
                    }
                }
            }
        }
    }
}
