/*
 * Holds the editable course tree and turns it into two outputs: an XML file through save and load,
 * and an encrypted package through StorePacked. StorePacked walks every top-level course with
 * convertTree. convertTree mirrors the tree into CoursItemPacked nodes and gathers the slides in
 * depth-first order, with their full-size image paths and index entries in parallel lists.
 * StorePacked then writes the serialized header, a reserved gap and the encrypted images, and
 * rewrites the header once the image offsets are known. load restores parent links and makes
 * thumbnail paths relative. All paths come from GlobalVars, so lastDBPath must be set before
 * either direction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Voyager.Utils;
using System.IO;
using System.Runtime.Serialization;
using System.Windows.Controls;

namespace SchoolSlider.DataModel
{
    /// <summary>
    /// Root of the editor's model; courses holds the top-level CoursItem nodes, whose slides
    /// collections mix nested CoursItem and Slide entries.
    /// </summary>
    public class DBClass
    {
        public ObservableCollection<CoursItem> courses { get; set; }
        public String courseSplash;

        public DBClass()
        {
            // A fresh instance, such as load creates when no file exists, has an empty course list
            // rather than null.
            courses = new ObservableCollection<CoursItem>();
        }

        #region Serialization - deserialization

        /// <summary>
        /// Returns false when the save failed; the file is then left as it was.
        /// </summary>
        public bool save()
        {
            // Writes to GlobalVars.lastDBPath, the same path from which GlobalVars derives the
            // thumbnail and image folders.
            return SerializeHelper<DBClass>.saveElement(this, GlobalVars.lastDBPath);
        }

        /// <summary>
        /// Recursively copies course into a CoursItemPacked added to toList, with ownerCourse as
        /// its parent. Nested courses recurse into the new node's slides. Each Slide adds a
        /// SlidePacked to slides, a full-image path to fullImages and a SlideIndexInfo to
        /// slidesInfo, all three in the same order. It also adds a CoursItemPacked leaf carrying
        /// the slide's thumbnail, index and interactive part. Thumbnail names are relative and are
        /// joined to currentThumbFolder; full images use the same name under currentImagesFolder.
        /// </summary>
        void convertTree(CoursItemPacked ownerCourse, CoursItem course, ObservableCollection<CoursItemPacked> toList, DBClassPacked res, List<SlidePacked> slides, List<string> fullImages, List<SlideIndexInfo> slidesInfo)
        {
            // slideIdx -1 marks a course node; slide leaves get their index into the packed slide
            // list.
            CoursItemPacked p = new CoursItemPacked
            {
                title = course.title,
                slidesCount = course.slidesCount,
                slideIdx = -1,
                owner = ownerCourse
            };
            // Course nodes always get a slides collection, even when empty; slide leaves keep
            // null, which the recursive walks in DBClassPacked test for.
            p.slides = new ObservableCollection<CoursItemPacked>();
            // A missing or unreadable course icon only shows a message and leaves thumb null; the
            // course is still packed.
            try
            {
                if (course.thumb != null)
                {
                    p.thumb = System.IO.File.ReadAllBytes(GlobalVars.currentThumbFolder + course.thumb);
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("Не найдена иконка курса:" + course.title + "." + e);
            }
            // Added before its children are visited, so the packed tree keeps the original order:
            // a course, then its contents.
            toList.Add(p);
            foreach (var c in course.slides)
            {
                CoursItem ci = c as CoursItem;
                Slide s = c as Slide;
                if (ci != null)
                {
                    convertTree(p, ci, p.slides, res, slides, fullImages, slidesInfo);
                }
                if (s != null)
                {
                    // slides
                    try
                    {
                        SlidePacked slidePacked = new SlidePacked
                        {
                            title = s.title,
                            description = s.description
                        };
                        slidePacked.thumb = System.IO.File.ReadAllBytes(GlobalVars.currentThumbFolder + s.thumb);
                        // Taking the count before Add gives a running zero-based index across the
                        // whole tree: if the first course holds two slides they get 0 and 1, and
                        // the next slide found in the walk gets 2.
                        slidePacked.slideIdx = slides.Count;

                        string path = GlobalVars.currentImagesFolder + s.thumb;
                        // StorePacked reads fullImages[i] for slidesInfo[i], so these lists must
                        // grow together, one entry per slide.
                        fullImages.Add(path);

                        slides.Add(slidePacked);

                        slidesInfo.Add(new SlideIndexInfo { slideIdx = slidePacked.slideIdx });
                        if (s.inter != null)
                        {
                            // Both answer images, thumbnail and full size, are read into the
                            // answer objects themselves, so the inter assigned to the packed slide
                            // below carries them.
                            foreach (InterAnswer a in s.inter.answers)
                            {
                                try
                                {
                                    a.thumbBin = System.IO.File.ReadAllBytes(GlobalVars.currentThumbFolder + a.thumb);
                                    a.fullImgBin = System.IO.File.ReadAllBytes(GlobalVars.currentImagesFolder + a.thumb);
                                }
                                catch (Exception e)
                                {
                                    MessageBox.Show(
                                        "Ошибка при создании интерактива. Слайд: " + s.title +
                                        ". Картинка:" + GlobalVars.currentThumbFolder + a.thumb + " == "
                                        + GlobalVars.currentImagesFolder + a.thumb
                                    );
                                    // The error is rethrown after the message, so the outer catch
                                    // also shows its message and packing stops.
                                    throw e;
                                }
                            }
                        }

                        // The leaf shown in the course tree; its slideIdx links it to the
                        // SlidePacked entry and to the encrypted image block.
                        var packedSlide = new CoursItemPacked
                        {
                            slideIdx = slidePacked.slideIdx,

                            title = s.title,
                            description = s.description,
                            thumb = System.IO.File.ReadAllBytes(GlobalVars.currentThumbFolder + s.thumb)

                        };
                        packedSlide.inter = s.inter;

                        p.slides.Add(packedSlide);
                    }
                    catch (Exception e)
                    {
                        // Any failure while packing a slide, including a missing thumbnail, aborts
                        // the whole StorePacked call after this message.
                        MessageBox.Show(
                            "Ошибка при создании курса. Слайд: " + s.title +
                            ". Картинка:" + GlobalVars.currentThumbFolder + s.thumb + " == "
                        );
                        throw e;
                    }
                    
                }
            }
        }
        /// <summary>
        /// Builds the packed form, writes it to fname, then copies it into the data folder under a
        /// dated name and returns the copy's path. Layout: a BinaryWriter length-prefixed string
        /// holding the serialized DBClassPacked, then 65536 reserved bytes, then one encrypted
        /// block per slide in slide-index order. The header is written twice: first to learn where
        /// the images start, then again with each block's position and size filled in.
        /// </summary>
        public string StorePacked(string fname)
        {
            DBClassPacked res = new DBClassPacked();

            List<SlidePacked> slides = new List<SlidePacked>();
            List<string> fullImages = new List<string>();

            ObservableCollection<CoursItemPacked> courses = new ObservableCollection<CoursItemPacked>();
            List<SlideIndexInfo> slidesInfo = new List<SlideIndexInfo>();

            // Serialization
            foreach (CoursItem course in this.courses)
            {
                // courses here is the local packed list, not the model's property; every root is
                // passed with a null owner.
                convertTree(null, course, courses, res, slides, fullImages, slidesInfo);
            }

            res.courses = courses.ToArray();
            res.slides = slides.ToArray();
            res.slidesInfo = slidesInfo.ToArray();

            FileStream fs = null;
            try
            {
                // FileMode.Create truncates any existing file at fname.
                fs = File.Open(fname, FileMode.Create, FileAccess.ReadWrite);
                BinaryWriter binWriter = new BinaryWriter(fs);

                string serString = Voyager.Utils.Utils.Serialize(res);
                binWriter.Write(serString);


                // The gap lets the second header be written over the first without reaching the
                // image data. That header is longer once real positions and sizes replace zeros,
                // and it may grow by up to 65536 bytes.
                byte[] reserve = new byte[65536];
                fs.Write(reserve, 0, reserve.Length);

                long position = fs.Position;
                {
                    // Длина файла без последние записи
                    long firstImagePosition = position;

                    // Encrypting BIG DB
                    for (int i = 0; i < res.slidesInfo.Length; i++)
                    {
                        // Each full image is encrypted with curGUID, and position records the
                        // absolute file offset where its block begins, so getSlide can seek
                        // straight to it. Example: if images start at 70000 and the first block is
                        // 5000 bytes, the second block's position is 75000.
                        byte[] bin = File.ReadAllBytes(fullImages[i]);
                        MemoryStream ms = new MemoryStream(bin);
                        bin = Cryptology.EncryptStream(ms, GlobalVars.curGUID);
                        res.slidesInfo[i].position = position;
                        res.slidesInfo[i].size = bin.Length;
                        position += bin.Length;

                        fs.Write(bin, 0, bin.Length);
                    }

                    // writing meta info correct
                    fs.Close();
                    // Reopened with FileMode.Open so the image blocks just written are kept while
                    // the header at offset 0 is overwritten.
                    fs = File.Open(fname, FileMode.Open, FileAccess.ReadWrite);
                    binWriter = new BinaryWriter(fs);

                    fs.Seek(0, System.IO.SeekOrigin.Begin);
                    // Serialized again now that slidesInfo holds the real offsets and sizes.
                    serString = Voyager.Utils.Utils.Serialize(res);
                    binWriter.Write(serString);


                    // A header ending at or past firstImagePosition would have overwritten the
                    // first encrypted block, so the method throws instead of returning that
                    // package.
                    position = fs.Position;
                    if (position >= firstImagePosition)
                        throw new Exception("Somthing wrong with the generation DB! Please call Oleg!");

                    fs.Close();

                    // The package name is the DB file name, an underscore and the current date in
                    // the current culture's short format with dots and slashes turned into
                    // underscores, ending in .enc.
                    String packedFileName = System.IO.Path.GetFileNameWithoutExtension(GlobalVars.lastDBPath) + "_" + DateTime.Now.Date.ToString("d").Replace(".", "_").Replace("/", "_") + ".enc";
                    // latestPackedDB and the return value both name the dated copy, not fname.
                    GlobalVars.latestPackedDB = GlobalVars.currentDataDBFolder + packedFileName;

                    GlobalVars.lastreleaseVersion++;
                    // overwrite is true, so a second package built on the same day replaces the
                    // first.
                    System.IO.File.Copy(fname, GlobalVars.currentDataDBFolder + packedFileName, true);
                    return GlobalVars.currentDataDBFolder + packedFileName;
                }

            }
            finally
            {
                // A failure on the way must not leave the output file open and locked.
                if (fs != null)
                    fs.Close();
            }
        }

        /// <summary>
        /// A missing file gives an empty model, while a file that does not deserialize throws from
        /// loadData.
        /// </summary>
        public static DBClass load(string fname)
        {
            DBClass db = SerializeHelper<DBClass>.loadElement(fname);
            if (db == null)
            {
                db = new DBClass();
            }
            // Restores each nested course's owner link to its parent course.
            foreach(CoursItem c in db.courses)  
            {
                setupOwner(c);
            }
            // !!!! thumb replace !!!

            string broken_thumb_path = "F:\\Work\\ArgosViewer\\project\\SchoolEditor\\bin\\Debug\\..\\..\\..\\..\\data\\thumbs\\";

            // Reduces thumbnail names to paths relative to the thumbnail folder by stripping the
            // current thumbnail folder and a fixed absolute folder, since convertTree prefixes
            // currentThumbFolder again. This runs only for top-level courses that have a
            // thumbnail, and only for their direct Slide children.
            for (int i = 0; i < db.courses.Count; i++)
            {
                if (db.courses[i].thumb != null)
                {
                    db.courses[i].thumb = db.courses[i].thumb.Replace(GlobalVars.currentThumbFolder, "");
                    db.courses[i].thumb = db.courses[i].thumb.Replace(broken_thumb_path, "");
                    
                    for (int slide_i = 0; slide_i < db.courses[i].slides.Count; slide_i++)
                    {
                        var c = (db.courses[i].slides[slide_i] as Slide);
                        if (c != null && c.thumb != null)
                        {
                            c.thumb = c.thumb.Replace(GlobalVars.currentThumbFolder, "");
                            c.thumb = c.thumb.Replace(broken_thumb_path, "");
                        }
                    }
                }
            }

            return db;
        }

        /// <summary>
        /// Depth-first; Slide entries are skipped and only CoursItem children get an owner.
        /// </summary>
        static void setupOwner(CoursItem c)
        {
            foreach (var s in c.slides)
            {
                var ss = (s as CoursItem);
                if (ss != null)
                {
                    ss.owner = c;
                    setupOwner(ss);
                }
            }
        }
        #endregion
    }
}
